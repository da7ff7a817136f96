/*
 * Statement row kinds, numbered 1 for Account through 5 for Total.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum StatementRowType
    {
        Account = 1,
        Section,
        SubSection,
        Subtotal,
        Total,
    }
}
