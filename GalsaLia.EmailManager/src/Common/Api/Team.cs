/*
 * Holds a team's optional id and its name.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// Team
    /// </summary>
    public class Team
    {
        public int? Id { get; set; }

        public string Name { get; set; }
    }
}
