using System;
using System.IO;
using PeltaRio.Core.Models;

namespace PeltaRio.Core.Files
{
    /// <summary>
    /// Interface for handling all types of file and string hashing.
    /// </summary>
    public interface IHasher : IDisposable
    {
        /// <summary>
        /// Calculates a GUIDv5 checksum from the passed in string.
        /// </summary>
        /// <param name="value">String to hash.</param>
        /// <returns>GUID checksum of the passed in string.</returns>
        Guid CalculateChecksum(string value);

        /// <summary>
        /// Calculates a partial file checksum for the passed in file.
        /// </summary>
        /// <param name="file">File to calculate the checksum for.</param>
        /// <param name="stream">Option stream to use to calcilate the checksum.  This is useful if a inner stream is being passed in, such as in a zip file.  If this is provided, then the file stream will not be opened.</param>
        /// <param name="appendFileSize">Indicates that we should append the file size along with the checksum.  This is used for JPEG files where we are only calculating the checksum for the first 128k and the last 128k of the file.</param>
        void CalculateChecksum(UploadrFile file, Stream stream = null, bool appendFileSize = false);

        /// <summary>
        /// Calculates the partial file checksum for JPEG files.
        /// </summary>
        /// <param name="file">File to calculate the checksum for.</param>
        /// <param name="stream">Option stream to use to calcilate the checksum.  This is useful if a inner stream is being passed in, such as in a zip file.  If this is provided, then the file stream will not be opened.</param>
        void CalculateChecksumJPEG(UploadrFile file, Stream stream = null, bool appendFileSize = false);

        /// <summary>
        /// Gets the min file size for a JPEG before the checksum calculation takes a portion.
        /// </summary>
        /// <returns></returns>
        long GetMinFileSize();
    }
}
