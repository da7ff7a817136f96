/*
 * One submission to an ASP for a document given by RefType and RefTrId, with document number, the
 * ASP's UUID and status, raw response, first submission time and last update.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EInvoiceSubmissionRow
    {
        public long Id { get; set; }
        public string RefType { get; set; }
        public int RefTrId { get; set; }
        public string? DocumentNo { get; set; }
        public string? AspUuid { get; set; }
        public string? AspStatus { get; set; }
        public string? RawResponse { get; set; }
        public DateTime FirstSubmittedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
