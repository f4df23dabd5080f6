/*
 * Carries two flags for filter lookups: whether to bypass the cache and whether to request
 * document filters.
 */
namespace GalsaLia.EmailManager.Features.Cache
{
    public struct FilterServiceOptions
    {
        public bool BustCache;
        public bool DocumentFilters;
    }
}
