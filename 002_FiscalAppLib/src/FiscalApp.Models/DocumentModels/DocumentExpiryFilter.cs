/*
 * Filters for the document expiry list: branch, document type, owner type, search text and a
 * window in days.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentExpiryFilter
    {
        public int? BranchId { get; set; }
        public int? DocumentTypeId { get; set; }
        public DocumentOwnerType? OwnerType { get; set; }
        public string Search { get; set; }
        public int? WithinDays { get; set; }
    }
}
