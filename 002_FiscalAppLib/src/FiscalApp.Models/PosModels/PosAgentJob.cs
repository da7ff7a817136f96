/*
 * Holds one print job for an agent: its id, target printer, print type and title.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentJob
    {
        public long JobId { get; set; }
        public int PrinterId { get; set; }
        public PosPrintType PrintType { get; set; }
        public string Title { get; set; }
    }
}
