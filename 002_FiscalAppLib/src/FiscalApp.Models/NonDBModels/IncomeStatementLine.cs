/*
 * Holds one account's net amount on an income statement, by account id and name.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class IncomeStatementLine
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public decimal NetAmount { get; set; }
    }
}
