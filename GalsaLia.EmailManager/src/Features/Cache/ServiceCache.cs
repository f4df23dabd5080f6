/*
 * Holds one shared instance of each caching service in static fields. Each instance is built on
 * first access, and all of them use a single ApiAccess wrapping one HttpClient. The cache TTL is
 * read from the app settings whenever a service is constructed. ResetFilterCache discards chosen
 * instances so that the next access builds a fresh one. DisposeOfCaches keeps the instances and
 * only empties their caches.
 */
using System.Net.Http;
using IxsaLia.Core.Extensions;
using GalsaLia.EmailManager.Common.Api;
using static GalsaLia.EmailManager.Common.AppState;

namespace GalsaLia.EmailManager.Features.Cache
{
    public static class ServiceCache
    {
        #region Public Properties

        /// <summary>
        /// Each property creates its service on first read with the TTL in effect at that moment. A
        /// changed setting reaches only services built after a reset.
        /// </summary>
        public static FilterService FilterService => _filterService ?? (_filterService = new FilterService(GetTtl(), ApiAccess));

        public static ClientService ClientService => _clientService ?? (_clientService = new ClientService(GetTtl(), ApiAccess));

        public static DramevexClientService DramevexClientService => _dramevexClientService ?? (_dramevexClientService = new DramevexClientService(GetTtl(), ApiAccess));

        public static TeamService TeamService => _teamService ?? (_teamService = new TeamService(GetTtl(), ApiAccess));

        public static StatusService StatusService => _statusService ?? (_statusService = new StatusService(GetTtl(), ApiAccess));

        /// <summary>
        /// Created on first use and then handed to every service, so all API calls go through one
        /// HttpClient.
        /// </summary>
        public static ApiAccess ApiAccess => _apiAccess ?? (_apiAccess = new ApiAccess(new HttpClient()));

        #endregion

        #region Public Methods

        /// <summary>
        /// Nulling a service drops its cache, because the next access builds a new instance. The
        /// Dramevex and Status services are not covered.
        /// </summary>
        public static void ResetFilterCache<T>() where T : class
        {
            // The checks compare exact types, so passing any T other than these three changes
            // nothing.
            if (typeof(T) == typeof(FilterService))
            {
                _filterService = null;
            }

            if (typeof(T) == typeof(ClientService))
            {
                _clientService = null;
            }

            if (typeof(T) == typeof(TeamService))
            {
                _teamService = null;
            }
        }

        /// <summary>
        /// Unlike ResetFilterCache, the same instances stay in place and only their cache contents
        /// are dropped, so references callers already hold keep working.
        /// </summary>
        public static void DisposeOfCaches()
        {
            _filterService?.ClearCache();
            _clientService?.ClearCache();
            _teamService?.ClearCache();
        }

        private static int GetTtl()
        {
            // int.Parse throws a FormatException when the setting is not an integer. A value of
            // "10" makes cached entries expire ten minutes after they are stored.
            return int.Parse(Settings.AppSettings.Settings["memoryCacheTTLInMinutes"].Value);
        }

        #endregion

        #region Constants and Fields

        private static FilterService _filterService;
        private static ClientService _clientService;
        private static DramevexClientService _dramevexClientService;
        private static TeamService _teamService;
        private static StatusService _statusService;
        private static ApiAccess _apiAccess;

        #endregion
    }
}
