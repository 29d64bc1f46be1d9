/*
 * Joins customer and file ids with an underscore, so "c1" and "f9" give "c1_f9".
 */
namespace Ms.Jalrenor.Do.Partner.Types
{
    public static class PartnerCatalogId
    {
        public static string GetCatalogId(string customerId, string fileId)
        {
            return string.Format("{0}_{1}", customerId, fileId);
        }
    }
}
