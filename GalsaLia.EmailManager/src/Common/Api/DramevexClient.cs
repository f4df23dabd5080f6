/*
 * Holds one client record's id, codes, email and type text, plus an optional last location id.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    public class DramevexClient
    {
        public int ClientId { get; set; }
        public int? LastLocationId { get; set; }
        public string EntityName { get; set; }
        public string ClientCode { get; set; }
        public string Email { get; set; }
        public string Type { get; set; }

    }

}
