/*
 * Serves the full client list from the API and keeps it in the inherited cache under one fixed
 * key. Repeat calls within the TTL are then answered without a server round trip. Setting
 * forceServerFetch skips the cache read, but the fresh result still overwrites the cached copy.
 */
using System.Threading.Tasks;
using GalsaLia.EmailManager.Common.Api;

namespace GalsaLia.EmailManager.Features.Cache
{
    public class ClientService : BaseService
    {
        #region Constructors

        public ClientService(int memoryCacheTtlInMinutes, ApiAccess apiAccess) : base(memoryCacheTtlInMinutes)
        {
            _apiAccess = apiAccess;
        }

        #endregion

        #region Public Methods

        public async Task<Client[]> GetAll(bool forceServerFetch = false)
        {
            // Forcing a fetch skips only the read. The entry is still replaced below, so later
            // unforced calls get the new list.
            var clients = forceServerFetch ? null : GetFromCache<Client[]>(AllClientsCacheKey);

            if (clients != null)
            {
                return clients;
            }

            clients = await GetFromServer();
            AddToCache(clients, AllClientsCacheKey);

            return clients;
        }

        #endregion

        #region Private Methods

        private async Task<Client[]> GetFromServer()
        {
            return await _apiAccess.GetClientsAsync();
        }

        #endregion

        #region Constants and Fields

        private const string AllClientsCacheKey = "AllClients";

        private readonly ApiAccess _apiAccess;

        #endregion
    }
}
