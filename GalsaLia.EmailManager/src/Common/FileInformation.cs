/*
 * Plain data holder for one stored file's metadata: ids, owner, name, size in bytes, a sha1
 * string, timestamps, full path and a client id that may be null.
 */
using System;

namespace GalsaLia.EmailManager.Common
{
    class FileInformation
    {
        public int fileTypeId { get; set; }
        public string authToken { get; set; }
        public int fileId { get; set; }
        public int userId { get; set; }
        public string fileName { get; set; }
        public long size { get; set; }
        public string description { get; set; }
        public string sha1 { get; set; }
        public DateTime createdDate { get; set; }
        public DateTime updatedDate { get; set; }
        public string fullPath { get; set; }
        public int? clientId { get; set; }
    }
}
