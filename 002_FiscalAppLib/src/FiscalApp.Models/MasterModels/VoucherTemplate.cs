namespace FiscalApp.Models.MasterModels
{
    public class VoucherTemplate
    {
        public string? HtmlContent { get; set; }
        public int? Id { get; set; }
        public bool IsDefault { get; set; }
        public string? Name { get; set; }
        public int VchTypeId { get; set; }
    }
}
