using System.Collections.Generic;
using System.IO;

namespace PeltaRio.Core.Misc
{
    /// <summary>
    /// Interface that handles the parsing of JPEg exifParser
    /// </summary>
    public interface IExifParser
    {
        /// <summary>
        /// Reads the Exif information from the JPEG.
        /// </summary>
        /// <param name="file">Path to file</param>
        /// <param name="tagsToRead">A list of tags to read from the file.  If null, all tags are read.</param>
        /// <returns>Dictionary of Exif info, or null if the file could not be opened, doesn't exist, or can't be parsed as a JPEG.</returns>
        Dictionary<int, string> ReadJpegExifTags(Stream file, List<int> tagsToRead = null);
    }
}
