namespace FiscalApp.Models
{
    public enum InvoiceMode
    {
        Advance = 1,
        Cash,
        CashSale,
        Credit,
        Immediate,
        POS,
    }
}
