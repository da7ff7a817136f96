/*
 * For one print type, the template a terminal uses and how many copies it prints.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosTerminalPrint
    {
        public PosPrintType PrintType { get; set; }
        public int? TemplateId { get; set; }
        public int Copies { get; set; }
    }
}
