/*
 * Holds a record location's integer id and its description text.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    public class DramevexRecordLocation
    {
        public int LocationId { get; set; }
        public string Description { get; set; }
    }

}
