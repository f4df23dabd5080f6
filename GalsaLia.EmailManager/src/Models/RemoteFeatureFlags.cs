/*
 * Property bag for a version, a URL, run parameters and an identity flag.
 */
namespace GalsaLia.EmailManager.Models
{
    public class RemoteFeatureFlags
    {
        public string version { get; set; }

        public string url { get; set; }

        public string runParams { get; set; }

        public bool IdentityEnabled { get; set; }
    }
}
