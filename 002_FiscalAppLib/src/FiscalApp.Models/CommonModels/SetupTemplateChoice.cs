/*
 * One template picked for a voucher type: its HTML, optional subject, name, page size and
 * orientation, a library template id and name, and whether to save it to the library.
 */
namespace FiscalApp.Models.CommonModels
{
    public class SetupTemplateChoice
    {
        public string? Html { get; set; }
        public string? LibraryName { get; set; }
        public int LibraryTemplateId { get; set; }
        public string Name { get; set; }
        public string Orientation { get; set; }
        public string PageSize { get; set; }
        public bool SaveToLibrary { get; set; }
        public string? Subject { get; set; }
        public int VchTypeId { get; set; }
    }
}
