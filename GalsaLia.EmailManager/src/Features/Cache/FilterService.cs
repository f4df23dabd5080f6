/*
 * Caches document filter arrays per team, using the base class's cache with the lifetime given to
 * its constructor. GetAllForDocuments builds a team-specific key, returns a cached array when one
 * is found, and otherwise fetches through ApiAccess and stores the result under that same key.
 * Requests for different teams never share an entry.
 */
using System.Threading.Tasks;
using GalsaLia.EmailManager.Common.Api;

namespace GalsaLia.EmailManager.Features.Cache
{
    /// <summary>
    /// Caches document filters per team.
    /// </summary>
    public class FilterService : BaseService
    {
        #region Constants and Fields

        private const string AllDocumentFiltersCacheKey = "AllDocumentFilters";

        private readonly ApiAccess _apiAccess;

        #endregion

        #region Constructors

        public FilterService(int memoryCacheTtlInMinutes, ApiAccess apiAccess) :
            base(memoryCacheTtlInMinutes)
        {
            _apiAccess = apiAccess;
        }

        #endregion

        #region Public Methods

        public async Task<Filter[]> GetAllForDocuments(int? teamId, bool forceServerFetch = false)
        {
            // The team id is appended to the key. For example, team 12 uses
            // "AllDocumentFilters12", and no team uses the bare key.
            var teamKeySuffix = !teamId.HasValue ? string.Empty : teamId.ToString();

            // A forced fetch skips only this read; the write below still replaces the entry, so
            // later unforced calls for the same team see the fresh filters.
            var filters = forceServerFetch ? null : GetFromCache<Filter[]>(AllDocumentFiltersCacheKey + teamKeySuffix);

            if (filters != null)
            {
                return filters;
            }

            filters = await GetAllForDocumentsFromServer(teamId);
            AddToCache(filters, AllDocumentFiltersCacheKey + teamKeySuffix);

            return filters;
        }

        #endregion

        #region Private Methods

        private async Task<Filter[]> GetAllForDocumentsFromServer(int? teamId)
        {
            return await _apiAccess.GetFiltersAsync(teamId);
        }

        #endregion
    }
}
