/*
 * Holds the result of checking one printer: an Ok flag and an error text.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentPrinterCheck
    {
        public string Error { get; set; }
        public bool Ok { get; set; }
        public int PrinterId { get; set; }
    }
}
