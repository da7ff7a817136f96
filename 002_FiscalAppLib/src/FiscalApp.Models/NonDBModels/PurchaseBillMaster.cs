/*
 * Holds VendorId as a static property, so one value is shared process-wide rather than per object.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class PurchaseBillMaster
    {
        public static int VendorId { get; set; }
    }
}
