namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// A status a document can be given; the one named Final is used when filing.
    /// </summary>
    public class DocumentStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
