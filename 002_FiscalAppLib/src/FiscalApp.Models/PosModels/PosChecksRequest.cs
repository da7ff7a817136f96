/*
 * Assigns an order's lines to check numbers; Lines starts as an empty list.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosChecksRequest
    {
        public List<PosLineCheck> Lines { get; set; } = new();
        public int OrderId { get; set; }
    }
}
