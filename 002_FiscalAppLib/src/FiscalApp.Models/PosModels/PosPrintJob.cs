/*
 * One print job: the printer, terminal or station it belongs to, its print type and template, and
 * the record it prints, named by RefType and RefId with an optional kitchen round. Status and
 * Attempts are plain ints. ErrorText, CreatedAt and PrintedAt record the outcome, and the last
 * four fields are optional names and text.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPrintJob
    {
        public long Id { get; set; }
        public int BranchId { get; set; }
        public int PrinterId { get; set; }
        public int? TerminalId { get; set; }
        public int? StationId { get; set; }
        public PosPrintType PrintType { get; set; }
        public int? TemplateId { get; set; }
        public string RefType { get; set; }
        public int RefId { get; set; }
        public int? KotRound { get; set; }
        public int Copies { get; set; }
        public bool OpenDrawer { get; set; }
        public int Status { get; set; }
        public int Attempts { get; set; }
        public string? ErrorText { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PrintedAt { get; set; }
        public string? PrinterName { get; set; }
        public string? StationName { get; set; }
        public string? TerminalName { get; set; }
        public string? RefText { get; set; }
    }
}
