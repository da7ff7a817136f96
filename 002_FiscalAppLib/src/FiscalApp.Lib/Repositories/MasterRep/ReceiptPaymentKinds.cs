namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// The kinds of money movement the Receipts &amp; Payments report lists: the same activities, under the
    /// same names, as the Period Summary's receipts and payments.
    /// </summary>
    public static class ReceiptPaymentKinds
    {
        /// <summary>
        /// Each kind reuses the Period Summary constant, so both reports match on the same strings.
        /// A rename there carries over here.
        /// </summary>
        public const string CustomerReceipts = PeriodSummaryKinds.CustomerReceipts;
        public const string CashSaleReceipts = PeriodSummaryKinds.CashSaleReceipts;
        public const string PdcReceived = PeriodSummaryKinds.PdcReceived;
        public const string VendorRefunds = PeriodSummaryKinds.VendorRefunds;
        public const string VendorPayments = PeriodSummaryKinds.VendorPayments;
        public const string Expenses = PeriodSummaryKinds.Expenses;
        public const string PdcIssued = PeriodSummaryKinds.PdcIssued;
        public const string CustomerRefunds = PeriodSummaryKinds.CustomerRefunds;

        // Receipts are customer receipts, cash sales, received cheques and vendor refunds; payments are vendor and
        // expense settlements, issued cheques and customer refunds.
        public static readonly string[] Receipts = { CustomerReceipts, CashSaleReceipts, PdcReceived, VendorRefunds };
        public static readonly string[] Payments = { VendorPayments, Expenses, PdcIssued, CustomerRefunds };

        /// <summary>
        /// Falls back to the kind itself when Period Summary has no label for it.
        /// </summary>
        public static string Label(string kind) => PeriodSummaryKinds.Labels.GetValueOrDefault(kind, kind);
    }
}
