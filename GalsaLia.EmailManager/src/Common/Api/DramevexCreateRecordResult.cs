/*
 * Holds a created record's Guid, its integer record id and its name.
 */
using System;

namespace GalsaLia.EmailManager.Common.Api
{
    public class DramevexCreateRecordResult
    {
        public Guid Id { get; set; }
        public int RecordId { get; set; }
        public string RecordName { get; set; }
    }
}
