/*
 * Pairs the sender's email address with a DramevexCreateRecord value.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    public class DramevexEmailProperties
    {
        public string SentByEmail { get; set; }
        public DramevexCreateRecord DramevexCreateRecord { get; set; }
    }
}
