using System.IO;
using PeltaRio.Core.Misc;

namespace PeltaRio.Core.Services
{
    /// <summary>
    /// Interface for performing all JPEG actions such as reading EXIF, and checksumming.
    /// </summary>
    public interface IJPEGServices
    {
        /// <summary>
        /// Synchronously finds a section the JPEG header.
        /// </summary>
        /// <param name="stream">Stream</param>
        /// <returns>JPEGInfo.</returns>
        JPEGInfo FindJpegHeader(Stream stream);
    }
}
