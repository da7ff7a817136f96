namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesInvoiceStatus
    {
        Open = 1,
    }
}
