/*
 * Pairs a TypeName property with constant ids for payables (1) and receivables (2).
 */
namespace FiscalApp.Models.NonDBModels
{
    public class AccountType
    {
        public const int Payables = 1;
        public const int Receivables = 2;
        public string? TypeName { get; set; }
    }
}
