namespace FiscalApp.Models.VanSaleModels
{
    public class Invoice
    {
        public static string InvoiceStatusEnum { get; set; }
    }
}
