namespace FiscalApp.Models.CommonModels
{
    public class SetupTemplateChoice
    {
        public int LibraryTemplateId { get; set; }
        public string Name { get; set; }
        public string Orientation { get; set; }
        public string PageSize { get; set; }
        public int VchTypeId { get; set; }
    }
}
