/*
 * Defines sixteen activity keys for the Period Summary as string constants, and a dictionary that
 * gives each key its display label. Labels is indexed by the same constants, so each key appears
 * once in each place, and renaming a constant carries over into the dictionary.
 */
namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// The activities the Period Summary adds up, each a kind of money movement or trade document,
    /// and the name each is shown under.
    /// </summary>
    public static class PeriodSummaryKinds
    {
        /// <summary>
        /// Each value spells its constant's name; changing a value changes the key stored in Labels
        /// and any text compared against it.
        /// </summary>
        public const string CashSales = "CashSales";
        public const string CreditSales = "CreditSales";
        public const string SalesReturns = "SalesReturns";
        public const string Purchases = "Purchases";
        public const string PurchaseReturns = "PurchaseReturns";
        public const string Expenses = "Expenses";
        public const string CustomerReceipts = "CustomerReceipts";
        public const string CashSaleReceipts = "CashSaleReceipts";
        public const string PdcReceived = "PdcReceived";
        public const string VendorRefunds = "VendorRefunds";
        public const string VendorPayments = "VendorPayments";
        public const string PdcIssued = "PdcIssued";
        public const string CustomerRefunds = "CustomerRefunds";
        public const string BankDeposits = "BankDeposits";
        public const string FundTransfers = "FundTransfers";
        public const string JournalVouchers = "JournalVouchers";

        /// <summary>
        /// Uses the default case-sensitive comparer: Labels["cashsales"] finds nothing and the
        /// indexer throws KeyNotFoundException, so look up with the exact constant or use
        /// TryGetValue.
        /// </summary>
        public static readonly Dictionary<string, string> Labels = new()
        {
            [CashSales] = "Cash Sales",
            [CreditSales] = "Credit Sales",
            [SalesReturns] = "Sales Returns",
            [Purchases] = "Purchases",
            [PurchaseReturns] = "Purchase Returns",
            [Expenses] = "Expenses",
            [CustomerReceipts] = "Customer Receipts",
            [CashSaleReceipts] = "Cash Sale Receipts",
            [PdcReceived] = "PDC Received",
            [VendorRefunds] = "Vendor Refunds",
            [VendorPayments] = "Vendor Payments",
            [PdcIssued] = "PDC Issued",
            [CustomerRefunds] = "Customer Refunds",
            [BankDeposits] = "Bank Deposits",
            [FundTransfers] = "Fund Transfers",
            [JournalVouchers] = "Journal Vouchers",
        };
    }
}
