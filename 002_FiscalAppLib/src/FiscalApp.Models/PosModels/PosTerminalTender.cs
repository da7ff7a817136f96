/*
 * Pairs a tender id with an account id for a terminal.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosTerminalTender
    {
        public int AccId { get; set; }
        public int TenderId { get; set; }
    }
}
