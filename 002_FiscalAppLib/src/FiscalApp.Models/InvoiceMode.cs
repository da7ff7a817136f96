/*
 * Cash and its three aliases equal 1, and Credit and Advance equal 2.
 */
namespace FiscalApp.Models
{
    // TblInvoiceMaster.InvoiceMode
    public enum InvoiceMode
    {
        Cash = 1,
        CashSale = Cash,
        Immediate = Cash,
        POS = Cash,
        Credit = 2,
        Advance = Credit,
    }
}
