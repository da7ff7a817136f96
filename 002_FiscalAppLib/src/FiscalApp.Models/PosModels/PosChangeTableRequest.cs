/*
 * Asks to move one order to another table.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosChangeTableRequest
    {
        public int OrderId { get; set; }
        public int TableId { get; set; }
    }
}
