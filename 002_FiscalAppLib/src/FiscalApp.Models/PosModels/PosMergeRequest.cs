/*
 * Pairs a source order id with a target order id.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMergeRequest
    {
        public int OrderId { get; set; }
        public int TargetOrderId { get; set; }
    }
}
