/*
 * Carries a batch of location points; the list starts empty, not null.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanLocationPingRequest
    {
        public List<VanLocationPoint> Points { get; set; } = new();
    }
}
