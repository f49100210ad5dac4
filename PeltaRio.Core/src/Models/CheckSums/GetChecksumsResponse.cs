/*
 * Checksum response shape: a photos value and the stat status string.
 */
namespace PeltaRio.Core.Models.CheckSums
{
    public class GetChecksumsResponse
    {
        public Photos photos { get; set; }
        public string stat { get; set; }
    }
  
}
