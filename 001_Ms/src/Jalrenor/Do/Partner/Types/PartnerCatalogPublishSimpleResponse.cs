/*
 * Result of one simple publish: the catalog id, a SimplePublisherErrorCodes value and a message.
 */
namespace Ms.Jalrenor.Do.Partner.Types
{
    public class PartnerCatalogPublishSimpleResponse
    {
        public string CatalogId { get; set; }
        public SimplePublisherErrorCodes ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
