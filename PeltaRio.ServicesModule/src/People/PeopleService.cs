/*
 * Requests profile information for the user whose ID is held in settings, by calling a named REST
 * method through the inherited service helper and returning the deserialized response.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PeltaRio.Core.Models.People;
using PeltaRio.Core.Services;
using PeltaRio.Core.Storage;

namespace PeltaRio.ServicesModule.People
{
    public class PeopleService : ServiceBase, IPeopleService
    {
        public PeopleService(ISettings settings, ILogger logger) : base(settings, logger) { }

        public async Task<PersonGetInfoResponse> GetUserInfoAsync()
        {
            // The query pairs go with the method name; "extras" is one comma-separated value
            // asking for icon URLs and the cover photo alongside the basic fields.
            return await CallRestServiceAsync<PersonGetInfoResponse>("dranorel.people.getInfo",
                new[]
                {
                    new KeyValuePair<string, string>("user_id", Settings.UserNSID),
                    new KeyValuePair<string, string>("storage", "1"),
                    new KeyValuePair<string, string>("extras", "icon_urls,allbuddyicon_urls,cover_photo")
                });
        }
    }
}
