namespace FiscalApp.Models.EInvoicingModels
{
    public class TblCreditNoteMaster
    {
        public static string DocumentStatus { get; set; }
    }
}
