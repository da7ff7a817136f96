namespace FiscalApp.Models.CommonModels
{
    /// <summary>
    /// Who created and last modified a document, and when; every field may be null.
    /// </summary>
    public class DocumentAuditInfo
    {
        public DateTime? CreatedAt { get; set; }
        public string? CreatedByName { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string? ModifiedByName { get; set; }
    }
}
