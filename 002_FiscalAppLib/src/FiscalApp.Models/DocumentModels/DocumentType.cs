/*
 * A kind of document: name and regional name, the owner type it applies to, default alert days,
 * optional renewal months and an active flag.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentType
    {
        public DocumentOwnerType AppliesTo { get; set; }
        public int DefaultAlertDays { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public int? RenewalMonths { get; set; }
    }
}
