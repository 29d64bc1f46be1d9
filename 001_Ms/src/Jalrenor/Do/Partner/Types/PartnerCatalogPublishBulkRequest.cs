/*
 * Bulk publish input: the customer's id and key, plus the PhfBulkItem entries to publish.
 */
using System.Collections.Generic;

namespace Ms.Jalrenor.Do.Partner.Types
{
    public class PartnerCatalogPublishBulkRequest
    {
        public string CustomerId { get; set; }
        public string CustomerKey { get; set; }
        public List<PhfBulkItem> PhfBulkItems { get; set; }
    }
}
