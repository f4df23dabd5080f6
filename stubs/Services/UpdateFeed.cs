// Part of the server stand-in: the update and feature-flag JSON, keyed by track (version, url, runParams, IdentityEnabled),
// and the installer at the Beta track's url: the installer stand-in (stubs/Installer).
using System.IO;
using Newtonsoft.Json.Linq;

namespace Services;

public class UpdateFeed
{
    public UpdateFeed(ServiceHost host)
    {
        host.Map("GET", "/update/version.json", _ =>
        {
            var feed = (JObject)host.Data["update"].DeepClone();
            foreach (JProperty track in feed.Properties())
            {
                if (((string)track.Value["url"])?.StartsWith("/") == true)
                {
                    track.Value["url"] = host.BaseUrl + (string)track.Value["url"];
                }
            }

            return Response.Json(feed.ToString());
        });
        host.Map("GET", "/update/installer.exe", _ =>
            new Response { ContentType = "application/octet-stream", Body = File.ReadAllBytes(typeof(Installer.Program).Assembly.Location) });
    }
}
