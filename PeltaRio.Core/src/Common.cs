/*
 * Holds string constants for the states of files, tickets, scan queue items and folders, plus
 * static helpers that decide which files count as pictures and which folders a scan should walk
 * into. The picture extension list and the ignored folder list are built once, when the type is
 * first used, and every caller shares them. IsPicture and ShouldIncludeFolder only read that
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PeltaRio.Core
{
    public class Common
    {
        public class FileStates
        {
            public const string FromServer = "FromServer";
            public const string Ignored = "Ignored";
            public const string Error = "Error";
            public const string UploadError = "UploadError";
            public const string New = "New";
            public const string Ready = "Ready";            
            public const string PreviouslyUploaded = "Previously Uploaded";
            public const string PendingUpload = "Pending Upload";
            public const string ProcessingOnServer = "Processing on Server";
            public const string Uploaded = "Uploaded";
            public const string Done = "Completed";            
        }

        public class TicketStates
        {
            public const string New = "New";
            public const string Uploaded = "Uploaded";
            public const string Done = "Completed";
            /// <summary>
            /// Done and Completed hold the same text, so a stored "Completed" matches either
            /// constant.
            /// </summary>
            public const string Completed = "Completed";

            public const string Aborted = "Aborted";
        }

        public class ScanQueueStates
        {
            public const string Pending = "Pending";
            public const string ErrorFindingTree = "Error finding in tree";
            public const string CouldntFindParent = "Could not find parent";
            public const string CouldntFindParentDir = "Could not find parent directory";
            public const string Queued = "Queued";
            public const string Processed = "Processed";            
            public const string ProcessedAsPreviousBatch = "ProcessedAsPreviousBatch";
            public const string DoesNotExit = "DoesNotExist";
            public const string FileNoLongerExits = "FileNoLongerExits";
            public const string DeletedItemStillExists = "DeletedItemStillExists";
            public const string IgnoredItem = "IgnoredItem";

        }

        public class FolderStates
        {
            public const string New = "New";
            public const string Ready = "Ready";
            public const string Suspect = "Suspect";

        }

        public class TopLevelFolderStates
        {

            public const string New = "New";

        }

        private static string _consumerKey;

        public static string ConsumerKey
        {
            get
            {
                if (_consumerKey == null)
                {
                    // The field is filled on the first read and returned unchanged after that, so
                    // every caller sees the same string.
                    _consumerKey = "YOUR_API_KEY";
                }
                return _consumerKey;

            }
        }

        public static string ConsumerSecret
        {
            get
            {
                return "YOUR_API_SECRET";
            }
        }

        /// <summary>
        /// Extensions carry a leading dot and are lower case. GetPictureTypes hands out this same
        /// list object, so adding to it changes what IsPicture accepts.
        /// </summary>
        static List<string> _pictureTypes = new List<string>() { ".png", ".jpg", ".jpeg" };
        static List<string> _ignoredFolders = new List<string>() {
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Substring(0, 3) + "users").ToLower(), //as opposed to the Windows QuickLink
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).ToLower(),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLower().Replace(" (x86)", ""),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower(),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower(),
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Substring(0, 3) + "windows.old").ToLower()
        };



        public static List<string> GetPictureTypes()
        {
            return _pictureTypes;
        }

        public static bool IsPicture(string extension)
        {
            // Case is ignored but the dot is required: ".JPG" matches and "jpg" does not.
            return _pictureTypes.Exists(ext => ext.ToLower() == extension.ToLower());
        }


        public static bool ShouldIncludeFolder(string fullPath)
        {
            var dir = new DirectoryInfo(fullPath);

            if (!dir.Exists)
            {
                return false;
            }

            // Paths of three characters or fewer, such as a root like C:\, skip the hidden and
            // system checks, so a root with these attributes is still included.
            if (dir.Attributes.HasFlag(FileAttributes.Hidden) && dir.FullName.Length > 3)
            {
                return false;
            }
            if (dir.Attributes.HasFlag(FileAttributes.System) && dir.FullName.Length > 3)
            {
                return false;
            }

            // Names such as $Recycle.Bin are left out.
            if (dir.Name.StartsWith("$"))
            {
                return false;
            }
            // The match is exact, so subfolders of an ignored folder still pass. A trailing
            // separator also defeats it: c:\windows\ is not c:\windows.
            return !_ignoredFolders.Contains(fullPath.ToLower());
        }


    }


}
