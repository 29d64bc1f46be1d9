/*
 * One piece-hash-file entry in a bulk publish. It holds the ids, the hash of hashes, the file's
 * name, folder and URI, and the piece and content sizes. Published, ErrorCode and ErrorMessage
 * record this entry's own outcome, separate from the batch result.
 */
using System;

namespace Ms.Jalrenor.Do.Partner.Types
{
    public class PhfBulkItem
    {
        public string CatalogId { get; set; }
        public string CustomerId { get; set; }
        public string FileId { get; set; }
        public string HashOfHashes { get; set; }
        public string PhfUri { get; set; }
        public ulong PhfLength { get; set; }
        public string PhfFileName { get; set; }
        public string PhfOutputFolder { get; set; }

        public uint PieceSize { get; set; }
        public ulong ContentLength { get; set; }

        public DateTime CreatedDate { get; set; }
        public bool Published { get; set; }
        public SimplePublisherErrorCodes ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string Options { get; set; }
    }
}
