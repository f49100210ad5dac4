/*
 * One photo's numeric id plus two sample strings, named after the response fields.
 */
namespace PeltaRio.Core.Models.CheckSums
{
    public class Photo
    {
        public long id
        {
            get; set;
        }

        public string full_file_sample
        {
            get; set;
        }
        public string raw_data_sample
        {
            get; set;
        }
    }
}
