namespace FiscalApp.Models.PosModels
{
    public class PosTerminalPrint
    {
        public int Copies { get; set; }
        public int PrintType { get; set; }
        public int TemplateId { get; set; }
    }
}
