/*
 * Returns the available document statuses from the API and caches the array under one fixed key.
 * Calls within the TTL are answered from memory. With forceServerFetch the cache read is skipped,
 * but the fresh array still replaces the cached one.
 */
using System.Threading.Tasks;
using GalsaLia.EmailManager.Common.Api;

namespace GalsaLia.EmailManager.Features.Cache
{
    public class StatusService : BaseService
    {
        #region Constructors

        public StatusService(int memoryCacheTtlInMinutes, ApiAccess apiAccess) :
            base(memoryCacheTtlInMinutes)
        {
            _apiAccess = apiAccess;
        }

        #endregion

        #region Public Methods

        public async Task<DocumentStatus[]> GetAvailableDocumentStatuses(bool forceServerFetch = false)
        {
            // A forced fetch skips only the cache read; the cached copy is still overwritten
            // below.
            var documentStatuses = forceServerFetch ? null : GetFromCache<DocumentStatus[]>(AllAvailableDocumentStatusesCacheKey);

            if (documentStatuses != null)
            {
                return documentStatuses;
            }

            // If this call throws, AddToCache is skipped and any earlier cached array stays in
            // place.
            documentStatuses = await _apiAccess.GetAvailableDocumentStatuses();
            AddToCache(documentStatuses, AllAvailableDocumentStatusesCacheKey);

            return documentStatuses;
        }

        #endregion

        #region Constants and Fields

        private const string AllAvailableDocumentStatusesCacheKey = "AllAvailableDocumentStatuses";

        private readonly ApiAccess _apiAccess;

        #endregion
    }
}
