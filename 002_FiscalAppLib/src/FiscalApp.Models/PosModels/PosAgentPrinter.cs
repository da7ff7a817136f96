/*
 * Holds one printer known to the agent: its id, name, connection type and address.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentPrinter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public PosPrinterConnection ConnectionType { get; set; }
        public string Address { get; set; }
    }
}
