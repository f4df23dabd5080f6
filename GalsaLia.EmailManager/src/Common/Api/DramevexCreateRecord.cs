namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// The record to create in the hub for a filed message. A null LocationId takes the hub's
    /// default location; FilePath is the local .msg file uploaded once the record exists.
    /// </summary>
    public class DramevexCreateRecord
    {
        public int? SubLocationId { get; set; }
        public int? LocationId { get; set; }
        public string ContactCode { get; set; }
        public string ContactName { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public string FilePath { get; set; }
    }
}
