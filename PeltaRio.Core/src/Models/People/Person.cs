/*
 * Profile response shapes, with one small class per nested object and most of them wrapping a
 * single _content value. Person ties them together with ids, icon and cover fields, storage use,
 * names, contact and link fields, and photo counts.
 */
namespace PeltaRio.Core.Models.People
{
    public class CoverphotoUrl
    {
        public string h { get; set; }
        public string l { get; set; }
        public string s { get; set; }
        public string t { get; set; }
    }

  
    public class Used
    {
        public string _content { get; set; }
    }

    /// <summary>
    /// Total's _content is a long while Used keeps its _content as a string, so usage and total
    /// need different handling before they can be compared.
    /// </summary>
    public class Total
    {
        public long _content { get; set; }
    }

    public class Storage
    {
        public Used used { get; set; }
        public Total total { get; set; }
    }

    public class Username
    {
        public string _content { get; set; }
    }

    public class Realname
    {
        public string _content { get; set; }
    }

    public class Email
    {
        public string _content { get; set; }
    }

    public class MboxSha1sum
    {
        public string _content { get; set; }
    }

    public class Location
    {
        public string _content { get; set; }
    }

    /// <summary>
    /// This type is distinct from the Description types in the Galleries and PhotoSets namespaces,
    /// so code importing more than one must qualify the name.
    /// </summary>
    public class Description
    {
        public string _content { get; set; }
    }

    public class Iconurls
    {
        public string medium { get; set; }
    }

    public class Cover
    {
    }

    public class Photosurl
    {
        public string _content { get; set; }
    }

    public class Profileurl
    {
        public string _content { get; set; }
    }

    public class Mobileurl
    {
        public string _content { get; set; }
    }

    public class Firstdatetaken
    {
        public string _content { get; set; }
    }

    public class Firstdate
    {
        public string _content { get; set; }
    }

    /// <summary>
    /// Count holds an int, while Views and the two date wrappers hold strings.
    /// </summary>
    public class Count
    {
        public int _content { get; set; }
    }

    public class Views
    {
        public string _content { get; set; }
    }

    public class Photos
    {
        public Firstdatetaken firstdatetaken { get; set; }
        public Firstdate firstdate { get; set; }
        public Count count { get; set; }
        public Views views { get; set; }
    }

    public class Person
    {
        public string id { get; set; }
        public string nsid { get; set; }
        /// <summary>
        /// These flags are ints. IsTrue and IsFalse from IntExtensions read them as booleans, with
        /// any nonzero value counting as true.
        /// </summary>
        public int ispro { get; set; }
        public int can_buy_pro { get; set; }
        public string iconserver { get; set; }
        public int iconfarm { get; set; }
        /// <summary>
        /// Typed as object, so any value shape is accepted here.
        /// </summary>
        public object path_alias { get; set; }
        public string has_stats { get; set; }
        public string coverphoto_server { get; set; }
        public int coverphoto_farm { get; set; }
        public int is_ad_free { get; set; }
        public Iconurls iconurls { get; set; }
        public CoverphotoUrl coverphoto_url { get; set; }
        public Storage storage { get; set; }
        public Username username { get; set; }
        public Realname realname { get; set; }
        public Email email { get; set; }
        public MboxSha1sum mbox_sha1sum { get; set; }
        public Location location { get; set; }
        public Description description { get; set; }
        public Photosurl photosurl { get; set; }
        public Profileurl profileurl { get; set; }
        public Mobileurl mobileurl { get; set; }
        public Photos photos { get; set; }
        public Cover cover { get; set; }
    }

   

}
