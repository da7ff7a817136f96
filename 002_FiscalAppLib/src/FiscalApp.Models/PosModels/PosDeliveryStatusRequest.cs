/*
 * Sets one order's delivery status.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDeliveryStatusRequest
    {
        public int OrderId { get; set; }
        public PosDeliveryStatus Status { get; set; }
    }
}
