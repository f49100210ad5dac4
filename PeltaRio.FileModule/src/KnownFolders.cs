using System;
using System.IO;

namespace PeltaRio.FileModule
{
    /// <summary>
    /// Finds the known folders of the current user.
    /// </summary>
    public static class KnownFolders
    {
        /// <summary>
        /// The system's own folder where one is defined, otherwise the folder of that name in the
        /// user's profile. The folder may not exist.
        /// </summary>
        public static string GetDefaultPath(KnownFolder knownFolder)
        {
            switch (knownFolder)
            {
                case KnownFolder.Desktop:
                    return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case KnownFolder.Documents:
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                case KnownFolder.Favorites:
                    return Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                case KnownFolder.Music:
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                case KnownFolder.Pictures:
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                case KnownFolder.Videos:
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                default:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), knownFolder.ToString());
            }
        }
    }
}
