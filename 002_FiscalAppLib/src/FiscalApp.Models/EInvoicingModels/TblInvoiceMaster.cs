namespace FiscalApp.Models.EInvoicingModels
{
    public class TblInvoiceMaster
    {
        public static string DocumentStatus { get; set; }
    }
}
