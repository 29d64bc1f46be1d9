/*
 * Bulk publish result: each item with its own status, the published and failed counts, and one
 * BulkPublisherErrorCodes value for the batch.
 */
using System.Collections.Generic;

namespace Ms.Jalrenor.Do.Partner.Types
{


    public class PartnerCatalogPublishBulkResponse
    {
        public List<PhfBulkItem> PhfBulkItems { get; set; }
        public int PublishedCount { get; set; }
        public int FailedCount { get; set; }
        public BulkPublisherErrorCodes ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
