/*
 * Picks a quantity to return from one invoice detail line.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReturnPick
    {
        public int DetailId { get; set; }
        public decimal Qty { get; set; }
    }
}
