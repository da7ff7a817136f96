namespace FiscalApp.Models.EmailModels
{
    public class EmailTemplate
    {
        public string BodyHtml { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public string Subject { get; set; }
        public int VchTypeId { get; set; }
    }
}
