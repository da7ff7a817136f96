/*
 * Reports whether one print job succeeded, with an optional error text.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentJobResult
    {
        public string? Error { get; set; }
        public long JobId { get; set; }
        public bool Success { get; set; }
    }
}
