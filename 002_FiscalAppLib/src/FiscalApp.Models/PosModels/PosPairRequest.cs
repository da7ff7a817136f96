/*
 * Asks to pair a named device with a terminal by id.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPairRequest
    {
        public string DeviceName { get; set; }
        public int TerminalId { get; set; }
    }
}
