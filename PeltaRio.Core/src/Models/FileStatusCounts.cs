/*
 * Pairs a file status string with a count of files.
 */
namespace PeltaRio.Core.Models
{
    public class FileStatusCounts
    {
        public string FileStatus { get; set; }
        public int FileCount { get; set; }
       

    }
    }
