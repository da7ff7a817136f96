/*
 * One template to copy: source id, target voucher type, copy mode, optional new name and default
 * flag.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TemplateCopyItem
    {
        public bool MakeDefault { get; set; }
        public TemplateCopyMode Mode { get; set; }
        public string? Name { get; set; }
        public int SourceTemplateId { get; set; }
        public int TargetVchTypeId { get; set; }
    }
}
