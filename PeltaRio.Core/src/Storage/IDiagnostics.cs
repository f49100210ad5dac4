using System.Threading.Tasks;

namespace PeltaRio.Core.Storage
{
    /// <summary>
    /// Diagnostics interface...dumps the entire Uploader information into a file and zips it up for analysis.
    /// </summary>
    public interface IDiagnostics
    {
        /// <summary>
        /// Compresses the database along with a message.
        /// </summary>
        /// <param name="compressDBName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        Task<string> CompressDatabaseAndMessage(string compressDBName, string message);
    }
}
