/*
 * Carries a single flag telling a service call whether to bypass its cache.
 */
namespace GalsaLia.EmailManager.Features.Cache
{
    public struct ServiceOptions
    {
        public bool BustCache;
    }
}
