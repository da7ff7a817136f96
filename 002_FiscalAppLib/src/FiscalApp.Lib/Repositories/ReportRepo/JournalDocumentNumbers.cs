namespace FiscalApp.Lib.Repositories.ReportRepo;

/// <summary>
/// Single source of truth for the "document number" shown in account ledgers
/// and journals. The number is resolved at read time through the journal
/// row's (RefType, RefTrId), so it always reflects the live document number.
/// </summary>
public static class JournalDocumentNumbers
{
    /// <summary>
    /// RefType = SQL table. A RefType with no pairing here renders the
    /// "Type #ID" fallback.
    /// </summary>
    private static readonly (string RefType, string Table)[] DocumentTables =
    [
        ("Invoice",                "TblInvoiceMaster"),
        ("CustomerPayment",        "TblCustomerPaymentMaster"),
        ("GroupReceipt",           "TblGroupReceiptMaster"),
        ("CreditNote",             "TblCreditNoteMaster"),
        ("CustomerCreditRefund",   "TblCustomerCreditRefund"),
        ("CustomerOpeningBalance", "TblCustomerOpeningBalance"),
        ("PDCReceipt",             "TblPDCReceipt"),
        ("Bill",                   "TblBillMaster"),
        ("VendorPayment",          "TblVendorPaymentMaster"),
        ("VendorCredit",           "TblVendorCreditMaster"),
        ("VendorCreditRefund",     "TblVendorCreditRefund"),
        ("VendorOpeningBalance",   "TblVendorOpeningBalance"),
        ("PDCPayment",             "TblPDCPayment"),
        ("JournalVoucher",         "TblJournalVoucherMaster"),
        ("Expense",                "TblExpense"),
        ("BankDeposit",            "TblBankDeposit"),
        ("FundTransfer",           "TblFundTransfer"),
        ("InventoryAdjustment",    "TblInventoryAdjustment"),
        ("StockTransfer",          "TblStockTransfer"),
        ("BuildAssembly",          "TblBuildAssembly"),
        ("InventoryUsage",         "TblInventoryUsage"),
        ("DeliveryNote",           "TblDeliveryNoteMaster"),
        ("LandedCostAllocation",   "TblLandedCostAllocation"),
        ("GoodsReceipt",           "TblGoodsReceiptMaster"),
        ("PostDeliveryNote",       "TblPostDeliveryNoteMaster")
    ];

    /// <summary>
    /// (RefType, Table, cancelled statuses) — only the document types whose
    /// master table carries a cancelled status.
    /// </summary>
    private static readonly (string RefType, string Table, int[] CancelledStatuses)[] CancelledStatuses =
    [
        ("Invoice",                "TblInvoiceMaster",          [3, 4]),
        ("CustomerPayment",        "TblCustomerPaymentMaster",  [3]),
        ("GroupReceipt",           "TblGroupReceiptMaster",     [3]),
        ("CreditNote",             "TblCreditNoteMaster",       [5]),
        ("CustomerCreditRefund",   "TblCustomerCreditRefund",   [2]),
        ("CustomerOpeningBalance", "TblCustomerOpeningBalance", [2]),
        ("PDCReceipt",             "TblPDCReceipt",             [4]),
        ("Bill",                   "TblBillMaster",             [3, 4]),
        ("VendorPayment",          "TblVendorPaymentMaster",    [3]),
        ("VendorCredit",           "TblVendorCreditMaster",     [5]),
        ("VendorCreditRefund",     "TblVendorCreditRefund",     [2]),
        ("VendorOpeningBalance",   "TblVendorOpeningBalance",   [2]),
        ("PDCPayment",             "TblPDCPayment",             [4]),
        ("JournalVoucher",         "TblJournalVoucherMaster",   [3]),
        ("Expense",                "TblExpense",                [3])
    ];

    /// <summary>
    /// Document tables with no CreatedAt column — the same-day sort key falls
    /// back to the journal line's own CreatedAt.
    /// </summary>
    private static readonly HashSet<string> NoCreatedAt =
    [
        "TblFundTransfer", "TblBuildAssembly", "TblInventoryUsage"
    ];

    /// <summary>SQL condition that is true when the journal row's source
    /// document is not cancelled. Rows whose type has no cancelled status,
    /// or whose document is missing, count as not cancelled.</summary>
    public static string NotCancelledSql(string je = "je") =>
        "COALESCE(CASE " + je + ".`RefType` " +
        string.Join(" ", CancelledStatuses.Select(t =>
            $"WHEN '{t.RefType}' THEN (SELECT `Status` IN ({string.Join(",", t.CancelledStatuses)}) FROM `{t.Table}` WHERE `Id` = {je}.`RefTrId`)")) +
        " END, 0) = 0";

    /// <summary>" AND ..." filter hiding cancelled documents, or nothing when
    /// cancelled rows are shown.</summary>
    public static string CancelledFilter(bool showCancelled, string je = "je") =>
        showCancelled ? "" : " AND " + NotCancelledSql(je);

    /// <summary>SQL expression resolving the source document's FullVchNo,
    /// falling back to "RefType #RefTrId".</summary>
    public static string Sql(string je = "je") =>
        "COALESCE(CASE " + je + ".`RefType` " +
        string.Join(" ", DocumentTables.Select(t =>
            $"WHEN '{t.RefType}' THEN (SELECT `FullVchNo` FROM `{t.Table}` WHERE `Id` = {je}.`RefTrId`)")) +
        $" END, CONCAT({je}.`RefType`, ' #', {je}.`RefTrId`))";

    /// <summary>SQL expression resolving the source document's own
    /// CreatedAt for a journal row, falling back to the journal row's
    /// CreatedAt.</summary>
    public static string CreatedAtSql(string je = "je") =>
        "COALESCE(CASE " + je + ".`RefType` " +
        string.Join(" ", DocumentTables.Where(t => !NoCreatedAt.Contains(t.Table))
            .Select(t => $"WHEN '{t.RefType}' THEN (SELECT `CreatedAt` FROM `{t.Table}` WHERE `Id` = {je}.`RefTrId`)")) +
        $" END, {je}.`CreatedAt`)";

    /// <summary>Canonical ledger ORDER BY: business date, then document
    /// CreatedAt, then TranDate, then Id.</summary>
    public static string ChronologicalOrderSql(string je = "je") =>
        $"DATE({je}.`TranDate`), {CreatedAtSql(je)}, {je}.`TranDate`, {je}.`Id`";
}
