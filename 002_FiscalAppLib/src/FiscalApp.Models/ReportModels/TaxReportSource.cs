/*
 * Tax report source document kinds, numbered 1 to 4 in declaration order.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum TaxReportSource
    {
        BillsAndExpenses = 1,
        CreditNotes,
        CustomerInvoices,
        VendorCredits,
    }
}
