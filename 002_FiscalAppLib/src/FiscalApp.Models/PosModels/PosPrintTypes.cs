namespace FiscalApp.Models.PosModels
{
    public class PosPrintTypes
    {
        public static string PerTerminal { get; set; }
    }
}
