namespace FiscalApp.Models.DocumentModels
{
    public class DocumentExpiryRow
    {
        public int AlertDays { get; set; }
        public string? BranchName { get; set; }
        public int DaysLeft { get; set; }
        public string? DocumentNo { get; set; }
        public string DocumentTypeName { get; set; }
        public string? DocumentTypeRegionalName { get; set; }
        public DateTime ExpiryDate { get; set; }
        // an expiry date of the HR file (passport, ID, labour card, contract) rather than a document record
        public bool FromHrFile => RecordId == null;
        public string? OwnerCode { get; set; }
        public int? OwnerId { get; set; }
        public string OwnerName { get; set; }
        public DocumentOwnerType OwnerType { get; set; }
        public int? RecordId { get; set; }
    }
}
