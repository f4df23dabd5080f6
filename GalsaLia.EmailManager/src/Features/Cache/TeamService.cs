/*
 * Caches the full team array under one fixed key that all callers share. GetAll reads that entry
 * through the base class unless a server fetch is forced, and on a miss or a forced fetch calls
 * ApiAccess once and writes the result back.
 */
using System.Threading.Tasks;
using GalsaLia.EmailManager.Common.Api;

namespace GalsaLia.EmailManager.Features.Cache
{
    /// <summary>
    /// Caches all teams under a single key.
    /// </summary>
    public class TeamService : BaseService
    {
        #region Constructors

        public TeamService(int memoryCacheTtlInMinutes, ApiAccess apiAccess) : base(memoryCacheTtlInMinutes)
        {
            _apiAccess = apiAccess;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns cached teams when present, otherwise fetches from the server and caches the
        /// result.
        /// </summary>
        public async Task<Team[]> GetAll(bool forceServerFetch = false)
        {
            // A forced fetch skips only the read; the result still overwrites the shared entry, so
            // later unforced calls return the refreshed teams.
            var teams = forceServerFetch ? null : GetFromCache<Team[]>(AllTeamsCacheKey);

            if (teams != null)
            {
                return teams;
            }

            teams = await GetFromServer();
            AddToCache(teams, AllTeamsCacheKey);

            return teams;
        }

        #endregion

        #region Private Methods

        private async Task<Team[]> GetFromServer()
        {
            return await _apiAccess.GetTeamsAsync();
        }

        #endregion

        #region Constants and Fields

        private const string AllTeamsCacheKey = "AllTeams";

        private readonly ApiAccess _apiAccess;

        #endregion
    }
}
