/*
 * Holds a firm's integer id and its name.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    public class Firm
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
