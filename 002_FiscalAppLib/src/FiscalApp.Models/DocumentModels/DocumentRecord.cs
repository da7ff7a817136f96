/*
 * A registered document: type, number, owner type and owner name with optional employee, fixed
 * asset and branch ids, issue and expiry dates, issuer, notes, alert days and status. OwnerType
 * also picks the reference type that the record's attached copies are filed under.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentRecord
    {
        public int? AlertDays { get; set; }
        // TblTransactionDocument.RefType of the record's attached copies
        public string AttachmentRefType => OwnerType switch
        {
            DocumentOwnerType.Employee => "EmployeeDocument",
            DocumentOwnerType.FixedAsset => "AssetDocument",
            DocumentOwnerType.Other => "OtherDocument",
            _ => "CompanyDocument",
        };
        public int? BranchId { get; set; }
        public string? DocumentNo { get; set; }
        public int DocumentTypeId { get; set; }
        public int? EmployeeId { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int? FixedAssetId { get; set; }
        public int Id { get; set; }
        public DateTime? IssueDate { get; set; }
        public string? IssuedBy { get; set; }
        public string? Notes { get; set; }
        public string? OwnerName { get; set; }
        /// <summary>
        /// Employee maps to EmployeeDocument, FixedAsset to AssetDocument and Other to
        /// OtherDocument; Company and any unnamed number fall through to CompanyDocument, so a
        /// value of 3 gives AssetDocument.
        /// </summary>
        public DocumentOwnerType OwnerType { get; set; }
        public DocumentRecordStatus Status { get; set; }
    }
}
