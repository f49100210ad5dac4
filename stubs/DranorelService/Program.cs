// Stand-in for the Dranorel photo service, which cannot be reached from here. It answers what the
// PeltaRio client sends: sign-in, the REST methods the client calls and uploads, keeping photos,
// tickets and albums in memory and computing every answer from them. It prints one line per call.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace DranorelService
{
    public class Program
    {
        /// <summary>
        /// Settings from the command line, e.g. --UserName alice --FullName "Alice A" --Nsid 1@N00
        /// --Pro true --Quota 1000000 --ConsumerSecret secret; --urls sets the address.
        /// </summary>
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var service = new PhotoService(builder.Configuration);

            app.MapGet("/services/oauth/request_token", service.RequestToken);
            app.MapGet("/services/oauth/authorize", service.Authorize);
            app.MapGet("/services/oauth/access_token", service.AccessToken);
            app.MapMethods("/services/rest", new[] { "GET", "POST" }, service.Rest);
            app.MapPost("/services/upload", service.Upload);
            app.Run();
        }
    }
}
