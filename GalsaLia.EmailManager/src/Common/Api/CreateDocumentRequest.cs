/*
 * Holds the fields of a document to be created, including optional statuses, its size, and arrays
 * of the client, team and filter ids it links to.
 */
namespace GalsaLia.EmailManager.Common.Api
{
    public class CreateDocumentRequest
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Both status ids are nullable, so a request can leave either status unset.
        /// </summary>
        public int? FileStatusId { get; set; }
        public int? DocumentStatusId { get; set; }
        public long Size { get; set; }
        public int[] ClientIds { get; set; }
        public int[] TeamIds { get; set; }
        public int[] FilterIds { get; set; }
    }
}
