/*
 * New details for renewing a document: number, optional issue and expiry dates, issuer and notes.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentRenewRequest
    {
        public string DocumentNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? IssueDate { get; set; }
        public string IssuedBy { get; set; }
        public string Notes { get; set; }
    }
}
