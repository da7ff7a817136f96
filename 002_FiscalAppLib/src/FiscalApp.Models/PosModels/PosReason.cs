/*
 * A reason with main and optional regional text, typed by PosReasonType, with an active flag.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReason
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public PosReasonType ReasonType { get; set; }
        public string? RegionalText { get; set; }
        public string Text { get; set; }
    }
}
