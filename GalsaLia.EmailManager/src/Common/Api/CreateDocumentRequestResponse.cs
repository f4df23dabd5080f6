namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// CreateDocumentRequestResponse
    /// </summary>
    public class CreateDocumentRequestResponse
    {
        /// <summary>Document ID</summary>
        public int Id { get; set; }

    }
}
