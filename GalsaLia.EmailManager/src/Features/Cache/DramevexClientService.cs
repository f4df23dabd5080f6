/*
 * Looks up clients in the API in two ways: by email address, and as a list of recent clients. Each
 * result goes into the inherited cache, the first under a key per address and the second under one
 * fixed key. A cancellation token is passed only to the server calls, and the forceServerFetch
 * flags skip only the cache reads. Recent clients are tagged with the Recent type description
 * before they are cached, so cached copies keep that tag. Email lookups are not tagged.
 */
using GalsaLia.EmailManager.Common.Api;
using GalsaLia.EmailManager.Common.Enums;
using System.Threading;
using System.Threading.Tasks;
using IxsaLia.Core.Extensions;

namespace GalsaLia.EmailManager.Features.Cache
{
    public class DramevexClientService : BaseService
    {
        #region Constants and Fields

        private const string EmailClientsCacheKeyPrefix = "DramevexClients-";
        private const string RecentClientsCacheKey = "DramevexRecentClients";

        private readonly ApiAccess _apiAccess;

        #endregion

        #region Constructors

        public DramevexClientService(int memoryCacheTtlInMinutes, ApiAccess apiAccess) : base(memoryCacheTtlInMinutes)
        {
            _apiAccess = apiAccess;
        }

        #endregion

        #region Public Methods

        public async Task<DramevexClient[]> GetEmails(string email, CancellationToken cancellationToken, bool forceServerFetch = false)
        {
            // A null or empty address returns a new empty array, without touching either the cache
            // or the server.
            if (string.IsNullOrEmpty(email))
            {
                return new DramevexClient[] { };
            }

            var clients = forceServerFetch ? null : GetFromCache<DramevexClient[]>(EmailClientsCacheKeyPrefix + email);

            if (clients != null)
            {
                return clients;
            }

            // If the server call throws, for example after cancellation, AddToCache is not reached
            // and nothing is cached for this address.
            clients = await GetEmailsFromServer(email, cancellationToken);
            AddToCache(clients, EmailClientsCacheKeyPrefix + email);

            return clients;
        }

        public async Task<DramevexClient[]> GetRecents(CancellationToken cancellationToken, bool forceServerFetch = false)
        {
            var clients = forceServerFetch ? null : GetFromCache<DramevexClient[]>(RecentClientsCacheKey);

            if (clients != null)
            {
                return clients;
            }

            // Nothing is cached when this fetch throws, so the next call tries the server again.
            clients = await GetRecentsFromServer(cancellationToken);
            AddToCache(clients, RecentClientsCacheKey);

            return clients;
        }

        #endregion

        #region Private Methods

        private async Task<DramevexClient[]> GetEmailsFromServer(string email, CancellationToken cancellationToken)
        {
            return await _apiAccess.GetDramevexEmailClientsAsync(email, cancellationToken);
        }

        private async Task<DramevexClient[]> GetRecentsFromServer(CancellationToken cancellationToken)
        {
            var recents = await _apiAccess.GetDramevexRecentClientsAsync(cancellationToken);

            // The Type is set before the caller caches the array, so later cache hits return the
            // already tagged clients.
            foreach (var recent in recents)
            {
                recent.Type = DramevexClientType.Recent.GetDescription();
            }

            return recents;
        }

        #endregion
    }
}
