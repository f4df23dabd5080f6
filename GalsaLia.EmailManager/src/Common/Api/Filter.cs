namespace GalsaLia.EmailManager.Common.Api
{
    /// <summary>
    /// Filters form a tree through ParentId; a null ParentId marks a filter with no parent.
    /// </summary>
    public class Filter
    {
        /// <summary>
        /// Get or Set Filter Id
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Get or Set Filter ParentId
        /// </summary>
        public int? ParentId { get; set; }

        /// <summary>
        /// Get or Set Filter Name
        /// </summary>
        public string Name { get; set; }

    }
}
