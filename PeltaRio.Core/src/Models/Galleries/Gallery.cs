/*
 * Gallery response shapes whose property names match the payload keys as written. Title and
 * Description each wrap their text in _content, and counts and dates are kept as strings while
 * iconfarm is an int. These Title and Description types are separate from same-named types in
 * other model namespaces, so code importing both must qualify them.
 */
namespace PeltaRio.Core.Models.Galleries
{
    public class Title
    {
        public string _content { get; set; }
    }

    public class Description
    {
        public string _content { get; set; }
    }

    public class Gallery
    {
        public string id { get; set; }
        public string url { get; set; }
        public string owner { get; set; }
        public string username { get; set; }
        public string iconserver { get; set; }
        public int iconfarm { get; set; }
        public string primary_photo_id { get; set; }
        public string date_create { get; set; }
        public string date_update { get; set; }
        public string count_photos { get; set; }
        public string count_videos { get; set; }
        public string count_views { get; set; }
        public string count_comments { get; set; }
        public Title title { get; set; }
        public Description description { get; set; }
    }

    public class Galleries
    {
    }
}
