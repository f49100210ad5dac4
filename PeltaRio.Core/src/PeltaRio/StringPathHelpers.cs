namespace PeltaRio
{
    using System;
    using System.IO;
    using PeltaRio.Core;
    
    public static class StringPathHelpers
    {
        
        /// <summary>
        /// Both sides get a trailing separator, so "C:\Photos" does not contain "C:\Photo" but does
        /// contain "C:\Photos\2014". The match ignores case.
        /// </summary>
        public static bool ContainsPath(this string fullPath, string partialPath)
        {

            fullPath = fullPath.EnsureBS();
            partialPath = partialPath.EnsureBS();

            return fullPath.ToLower().StartsWith(partialPath.ToLower());
        }

        
        /// <summary>
        /// Null partialPath returns false, but a null fullPath throws.
        /// </summary>
        public static bool EqualsPath(this string fullPath, string partialPath)
        {

            if (partialPath == null)
            {
                return false;
            }

            fullPath = fullPath.EnsureBS();
            partialPath = partialPath.EnsureBS();

            return fullPath.ToLower() == partialPath.ToLower();
        }

        /// <summary>
        /// Ignores case only; either argument being null throws.
        /// </summary>
        public static bool EqualsDriveSerialNumber(this string serialNumber1, string serialNumber2)
        {

            return serialNumber1.ToLower() == serialNumber2.ToLower();

        }

        /// <summary>
        /// The leading dot is optional, so "jpg", ".JPG" and "jpeg" all match.
        /// </summary>
        public static bool IsJPEG(this string extension)
        {
            extension = extension.TrimStart(new[] { '.' }).ToLower();
            return extension.ToLower() == "jpg" || extension.ToLower() == "jpeg";

        }

        /// <summary>
        /// Adds a single separator (a backslash on Windows) only when one is missing; "C:\" stays as
        /// it is.
        /// </summary>
        public static string EnsureBS(this string fullPath)
        {
            if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                return fullPath = fullPath + Path.DirectorySeparatorChar;

            }

            return fullPath;

        }

        public static string TrimEndingBS(this string path)
        {
            return path.TrimEnd(new[] { Path.DirectorySeparatorChar });
        }

        /// <summary>
        /// Compares after removing separators at both ends and ignoring case, so "\Photos\" equals
        /// "photos". Null on either side returns false.
        /// </summary>
        public static bool EqualsDirectoryName(this string thisDirName, string thisCompareName)
        {

            if (thisCompareName == null || thisDirName == null)
            {
                return false;
            }

            thisDirName = thisDirName.TrimStart(new[] { Path.DirectorySeparatorChar }).TrimEnd(new[] { Path.DirectorySeparatorChar }).ToLower();
            thisCompareName = thisCompareName.TrimStart(new[] { Path.DirectorySeparatorChar }).TrimEnd(new[] { Path.DirectorySeparatorChar }).ToLower();


            return thisDirName == thisCompareName;

        }

        /// <summary>
        /// takes a given path and converts it to a path that's suitable for use in a Like SQL query. Specifically, it ensures a trailing slash, and appends "%". 
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public static string LikeablePath(this string fullPath)
        {
            // With the trailing separator, "C:\Pics" becomes "C:\Pics\%", which matches contents
            // but not the sibling "C:\Pics2".
            return string.Format("{0}%", fullPath.EnsureBS());
        }

        /// <summary>
        /// Compares the folders that hold two files, ignoring case; invalid paths are caught and
        /// return false.
        /// </summary>
        public static bool ParentDirMatch(this string fullFilePath1, string fullFilePath2)
        {

            if (fullFilePath2 == null)
            {
                return false;
            }


            try
            {

                var path1 = new FileInfo(fullFilePath1);
                var path2 = new FileInfo(fullFilePath2);

                // A path with no parent, such as a drive root, gives a null Directory; the catch
                // below turns that into false.
                return path1.Directory.FullName.ToLower() == path2.Directory.FullName.ToLower();

            }
            catch (Exception)
            {

                return false;
            }
            
            

        }
    }
}
