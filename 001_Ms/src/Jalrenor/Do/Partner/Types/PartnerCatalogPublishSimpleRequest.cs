/*
 * Input for publishing one piece hash file: the customer id and key, catalog and file ids, hash of
 * hashes, piece size, content length, and the file's length, contents, URI and options.
 */
namespace Ms.Jalrenor.Do.Partner.Types
{
    public class PartnerCatalogPublishSimpleRequest
    {
        public string CustomerKey { get; set; }

        public string CustomerId { get; set; }

        public string CatalogId { get; set; }

        public string HashOfHashes { get; set; }

        public uint PieceSize { get; set; }

        public ulong ContentLength { get; set; }

        public string FileId { get; set; }

        public ulong PhfLength { get; set; }

        public string PhfContents { get; set; }

        public string PhfUri { get; set; }

        public string Options { get; set; }
    }
}
