/*
 * Builds the Receipts & Payments report by stitching one SELECT per money-movement source into a
 * single UNION ALL query. The query is joined to lookup tables for party, mode, account, branch,
 * user and currency names, then filtered by mode, account and free-text search. GetDetailsAsync
 * runs that query and converts each row to base currency with its net figure. GetSummaryAsync and
 * GetDayModeAsync both call GetDetailsAsync and only regroup its rows in memory, so every filter
 * and conversion rule lives in one place.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.ReceiptPaymentRepo;

/// <summary>
/// Receipts &amp; Payments detail across every committed money movement. Each <see cref="Source"/> reads
/// its live document table directly: receipts are customer receipts, committed cash sales and received
/// post-dated cheques; payments are purchase/expense settlements, issued post-dated cheques and refunds.
/// Only the listed document statuses are included. Values convert to base currency via the stored exchange
/// rate (bank charges are tracked separately - see <see cref="ReceiptPaymentRow.Net"/>).
/// </summary>
public class ReceiptPaymentRepository : MasterBase, IReceiptPaymentRepository
{
    /// <summary>One money-movement source: the kind it reports as, and the SQL that yields its detail rows.</summary>
    private record Source(string Kind, string Sql);

    /// <summary>
    /// Turns enum members into a parenthesised, comma-separated SQL list of their integer values,
    /// e.g. members valued 3 and 4 become "(3, 4)", for use after IN.
    /// </summary>
    private static string In(params Enum[] statuses) => "(" + string.Join(", ", statuses.Select(s => Convert.ToInt32(s))) + ")";

    // Date/branch filter appended to every source query below (document table aliased as `m`).
    private const string Period = """
        AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
        """;

    /// <summary>
    /// Joins the cheque number, the cheque date as dd-mm-yyyy and the drawee bank with a middle
    /// dot. Blank strings become NULL first, so CONCAT_WS skips them. If every part is missing, the
    /// empty result becomes NULL rather than ''.
    /// </summary>
    private const string ChequeReference = "NULLIF(CONCAT_WS(' · ', NULLIF(m.`ChequeNumber`, ''), DATE_FORMAT(m.`ChequeDate`, '%d-%m-%Y'), NULLIF(m.`DraweeBankName`, '')), '')";

    /// <summary>
    /// Any status other than 1 or 2 falls through the CASE and yields NULL.
    /// </summary>
    private const string ChequeStatus = "CASE m.`Status` WHEN 1 THEN 'Pending' WHEN 2 THEN 'Cleared' END";

    /// <summary>
    /// Built once per type. Each Kind string must match a ReceiptPaymentKinds constant, because
    /// GetDetailsAsync selects sources by Kind and NoModeName switches on it. Only CustomerReceipts
    /// and VendorPayments pass a charges column; every other source takes the default 0. The two
    /// refund sources pass rate 1 and currency NULL.
    /// </summary>
    private static readonly Source[] Sources =
    [
        // ---------------- receipts ----------------
        Src("CustomerReceipts", "CustomerPayment", "TblCustomerPaymentMaster", "CustomerId",
            $"m.`Status` = {(int)CustomerPaymentStatus.Finalized}",
            "m.`PayModeId`", "m.`DepositAccId`", "NULLIF(m.`RefNo`, '')", "m.`AmountReceived`",
            "m.`ExchangeRate`", "m.`BankCharges`"),
        // Committed cash sale: the listed statuses with InvoiceMode = CashSale.
        Src("CashSaleReceipts", "Invoice", "TblInvoiceMaster", "CustomerId",
            $"m.`Status` IN {In(InvoiceStatus.Finalized, InvoiceStatus.FullySettled)} AND m.`InvoiceMode` = {(int)InvoiceMode.CashSale}",
            "m.`PayModeId`", "m.`MasAccId`", "NULLIF(m.`RefNumber`, '')", "m.`TotalAmountWithTax`",
            "m.`ExchangeRate`"),
        Src("PdcReceived", "PDCReceipt", "TblPDCReceipt", "CustomerId",
            $"m.`Status` IN {In(PDCReceiptStatus.Received, PDCReceiptStatus.Cleared)}",
            "NULL", "m.`ClearedToAccId`",
            ChequeReference,
            "m.`Amount`", "m.`ExchangeRate`", currency: "m.`CurrencyId`", status: ChequeStatus),

        // ---------------- payments ----------------
        Src("VendorRefunds", "VendorCreditRefund", "TblVendorCreditRefund", "VendorId",
            $"m.`Status` = {(int)CreditRefundStatus.Refunded}",
            "NULL", "m.`PaidFromAccId`", "NULL", "m.`RefundAmount`", rate: "1", currency: "NULL"),
        Src("VendorPayments", "VendorPayment", "TblVendorPaymentMaster", "VendorId",
            $"m.`Status` = {(int)VendorPaymentStatus.Finalized}",
            "m.`PayModeId`", "m.`PaidFromAccId`", "NULLIF(m.`RefNo`, '')", "m.`AmountPaid`",
            "m.`ExchangeRate`", "m.`BankCharges`"),
        // Expenses have no bank-charges column (TblExpense carries no BankCharges) - charges 0.
        Src("Expenses", "Expense", "TblExpense", "VendorId", $"m.`Status` = {(int)ExpenseStatus.Finalized}",
            "NULL", "m.`PaidAccId`", "NULLIF(m.`RefNumber`, '')", "m.`TotalAmount`",
            "m.`ExchangeRate`"),
        Src("PdcIssued", "PDCPayment", "TblPDCPayment", "VendorId",
            $"m.`Status` IN {In(PDCPaymentStatus.Issued, PDCPaymentStatus.Cleared)}",
            "NULL", "m.`ClearedFromAccId`",
            ChequeReference,
            "m.`Amount`", "m.`ExchangeRate`", currency: "m.`CurrencyId`", status: ChequeStatus),
        Src("CustomerRefunds", "CustomerCreditRefund", "TblCustomerCreditRefund", "CustomerId",
            $"m.`Status` = {(int)CreditRefundStatus.Refunded}",
            "NULL", "m.`PaidFromAccId`", "NULL", "m.`RefundAmount`", rate: "1", currency: "NULL"),
    ];

    /// <param name="rate">Conversion-rate column: the stored <c>ExchangeRate</c>, or <c>1</c> for refunds (no rate column).</param>
    /// <param name="charges">Bank-charges column: the stored <c>BankCharges</c>, or <c>0</c> where the table has none.</param>
    /// <param name="currency">Currency-id column: the stored <c>CurrencyId</c>, or <c>NULL</c> where the table has none (refunds).</param>
    private static Source Src(string kind, string refType, string table, string partyColumn, string where,
        string payMode, string account, string reference, string amount,
        string rate = "m.`ExchangeRate`", string charges = "0", string currency = "m.`CurrencyId`", string status = "NULL") =>
        new(kind, $"""

        SELECT '{kind}' AS Kind, '{refType}' AS RefType, m.`Id` AS RefTrId, m.`VchDateTime`, m.`FullVchNo` AS DocumentNo,
               m.`{partyColumn}` AS PartyId, m.`BranchId`, {payMode} AS PayModeId, {account} AS AccountId, {reference} AS Reference,
               {status} AS StatusText, {currency} AS CurrencyId, {amount} AS DocAmount, {rate} AS ExchangeRate, {charges} AS DocCharges,
               m.`UserIdAdd` AS UserId
        FROM `{table}` m
        WHERE {where} {Period}
        """);

    public ReceiptPaymentRepository(ITenantContext tenantContext) : base(tenantContext) { }

    /// <summary>
    /// Returns rows sorted by voucher date, then document number. Amount, Charges and Net are in
    /// base currency; DocAmount and DocCharges stay in document currency.
    /// </summary>
    public async Task<List<ReceiptPaymentRow>> GetDetailsAsync(bool receipts, ReceiptPaymentFilter filter, List<int> branchIds)
    {
        // An empty branch list ends the call before any SQL is built or run.
        if (!branchIds.Any())
            return [];

        var kinds = receipts ? ReceiptPaymentKinds.Receipts : ReceiptPaymentKinds.Payments;
        // A Kind filter that belongs to the other side, receipts versus payments, leaves kinds
        // empty, and the call then returns an empty list below.
        if (filter.Kind != null)
            kinds = kinds.Where(k => k == filter.Kind).ToArray();

        var active = Sources.Where(s => kinds.Contains(s.Kind)).ToList();
        if (!active.Any())
            return [];

        // Wraps the trimmed text in % so LIKE matches it anywhere. Blank or whitespace-only input
        // becomes null, which switches the search condition off.
        var search = string.IsNullOrWhiteSpace(filter.Search) ? null : $"%{filter.Search.Trim()}%";

        // Every branch of the UNION ALL comes from Src, so all branches share one column order.
        // The outer WHERE coalesces a missing pay mode to 0, so a PayModeId filter of 0 selects
        // rows without a mode. GetSummaryAsync relies on this by using 0 as the drill-down key for
        // those rows.
        SqlQuery = $"""

        SELECT s.`Kind`, s.`RefType`, s.`RefTrId`, s.`VchDateTime`, s.`DocumentNo`, s.`PayModeId`, s.`AccountId`, s.`Reference`, s.`StatusText`,
               s.`DocAmount`, s.`ExchangeRate`, s.`DocCharges`,
               c.`ClientName` AS PartyName, pm.`ModeName` AS PayModeName, a.`AccName` AS AccountName, b.`Name` AS BranchName,
               u.`Name` AS UserName, cur.`Code` AS CurrencyCode
        FROM ({string.Join("""

        UNION ALL
        """, active.Select(s => s.Sql))}
        ) s
        LEFT JOIN `TblClient` c ON c.`Id` = s.`PartyId`
        LEFT JOIN `TblPaymentMode` pm ON pm.`Id` = s.`PayModeId`
        LEFT JOIN `TblAccount` a ON a.`Id` = s.`AccountId`
        LEFT JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
        LEFT JOIN `TblAppUser` u ON u.`Id` = s.`UserId`
        LEFT JOIN `TblCurrency` cur ON cur.`Id` = s.`CurrencyId`
        WHERE (@PayModeId IS NULL OR COALESCE(s.`PayModeId`, 0) = @PayModeId)
          AND (@AccountId IS NULL OR s.`AccountId` = @AccountId)
          AND (@Search IS NULL OR s.`DocumentNo` LIKE @Search OR c.`ClientName` LIKE @Search OR s.`Reference` LIKE @Search)
        ORDER BY s.`VchDateTime`, s.`DocumentNo`;
        """;

        // The upper bound is the day after ToDate at midnight, compared with <. A ToDate of the
        // 31st at 15:00 therefore still includes the whole 31st, up to the 1st at 00:00.
        var rows = (await GetDataListAsync<ReceiptPaymentRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            filter.PayModeId,
            filter.AccountId,
            Search = search,
        })).ToList();

        foreach (var row in rows)
        {
            row.KindLabel = ReceiptPaymentKinds.Label(row.Kind);
            // A zero or negative stored rate is treated as 1, so the document amount passes
            // through unconverted instead of becoming 0 or negative.
            if (row.ExchangeRate <= 0)
                row.ExchangeRate = 1m;
            // Rounded to 4 places. For example, DocAmount 100 at rate 3.6725 gives 367.25, and
            // DocCharges 5 gives 18.3625.
            row.Amount = Math.Round(row.DocAmount * row.ExchangeRate, 4);
            row.Charges = Math.Round(row.DocCharges * row.ExchangeRate, 4);
            // Receipts subtract bank charges and payments add them. With the figures above, a
            // receipt nets 348.8875 and a payment nets 385.6125.
            row.Net = receipts ? row.Amount - row.Charges : row.Amount + row.Charges;
            // Refund sources select NULL currency, so they never count as foreign. Neither does
            // any row whose rate ends up as 1.
            row.IsForeign = row.CurrencyCode != null && row.ExchangeRate != 1m;
            // Applies when the pay-mode join found no name, whether PayModeId is NULL or has no
            // matching row. The label then comes from the document kind.
            row.PayModeName ??= NoModeName(row.Kind);
            // A posted-dated cheque whose clearing account is not captured yet has no account to show.
            if (row.AccountId is null && row.Kind is ReceiptPaymentKinds.PdcReceived or ReceiptPaymentKinds.PdcIssued)
                row.AccountName = "Not cleared yet";
        }

        return rows;
    }

    // Names the document types that carry no payment mode of their own.
    private static string NoModeName(string kind) => kind switch
    {
        ReceiptPaymentKinds.CashSaleReceipts => "Cash sale",
        ReceiptPaymentKinds.PdcReceived or ReceiptPaymentKinds.PdcIssued => "Post-dated cheque",
        ReceiptPaymentKinds.Expenses => "Expense",
        ReceiptPaymentKinds.VendorRefunds or ReceiptPaymentKinds.CustomerRefunds => "Refund",
        _ => "No payment mode",
    };

    /// <summary>
    /// Produces three sections, each sorted by amount descending and closed by a Total row. Every
    /// Total row repeats the same overall figures.
    /// </summary>
    public async Task<List<ReceiptPaymentSummaryRow>> GetSummaryAsync(bool receipts, ReceiptPaymentFilter filter, List<int> branchIds)
    {
        var rows = await GetDetailsAsync(receipts, filter, branchIds);
        // Acts as the denominator for each Percent. When it is 0, every Percent is null instead of
        // dividing by zero.
        var grandAmount = rows.Sum(r => r.Amount);
        var result = new List<ReceiptPaymentSummaryRow>();

        void Add(string section, IEnumerable<IGrouping<(string Name, string? Kind, int? PayModeId, int? AccountId), ReceiptPaymentRow>> groups)
        {
            // Percent is computed per group against the overall amount. A group of 250 out of 1000
            // gets 25.00.
            foreach (var g in groups.OrderByDescending(g => g.Sum(r => r.Amount)))
            {
                // g.Key.Kind rides along as a drill-down key; the row item still shows only the display name.
                var amount = g.Sum(r => r.Amount);
                result.Add(new ReceiptPaymentSummaryRow
                {
                    Section = section,
                    Name = g.Key.Name,
                    Count = g.Count(),
                    Amount = amount,
                    Charges = g.Sum(r => r.Charges),
                    Net = g.Sum(r => r.Net),
                    Percent = grandAmount == 0 ? null : Math.Round(amount / grandAmount * 100, 2),
                    Kind = g.Key.Kind,
                    PayModeId = g.Key.PayModeId,
                    AccountId = g.Key.AccountId
                });
            }
            // Counts and sums all rows, not just the section's groups. Each section is already a
            // full partition of the rows, so the figures agree.
            result.Add(new ReceiptPaymentSummaryRow
            {
                Section = section,
                Name = receipts ? "Total Receipts" : "Total Payments",
                RowType = "Total",
                Count = rows.Count,
                Amount = grandAmount,
                Charges = rows.Sum(r => r.Charges),
                Net = rows.Sum(r => r.Net),
                Percent = grandAmount == 0 ? null : 100m
            });
        }

        // Rows without a pay mode carry their Kind in the key. Cash sales and expenses therefore
        // form separate groups even though both share PayModeId 0 for drill-down.
        Add("By Payment Mode", rows.GroupBy(r => (Name: r.PayModeName ?? "", r.PayModeId is null ? r.Kind : null, PayModeId: (int?)(r.PayModeId ?? 0), AccountId: (int?)null)));
        // Rows without an account are split by Kind and shown as "Not cleared yet" when no account
        // name was joined.
        Add("By Account", rows.GroupBy(r => (Name: r.AccountName ?? "Not cleared yet", r.AccountId is null ? r.Kind : null, PayModeId: (int?)null, r.AccountId)));
        // One group per document kind, labelled with the kind's display label.
        Add("By Document Type", rows.GroupBy(r => (Name: r.KindLabel, r.Kind, PayModeId: (int?)null, AccountId: (int?)null)));
        return result;
    }

    /// <summary>
    /// Groups rows by the calendar date of VchDateTime, in ascending order. Each day totals Amount
    /// in base currency per pay-mode name, with bank charges not deducted.
    /// </summary>
    public async Task<List<ReceiptPaymentDayRow>> GetDayModeAsync(bool receipts, ReceiptPaymentFilter filter, List<int> branchIds)
    {
        var rows = await GetDetailsAsync(receipts, filter, branchIds);
        // Days with no rows produce no entry. The day's Total equals the sum of its ByMode values,
        // because both sum Amount over the same rows.
        return rows.GroupBy(r => r.VchDateTime.Date).OrderBy(g => g.Key)
            .Select(g => new ReceiptPaymentDayRow
            {
                Date = g.Key,
                ByMode = g.GroupBy(r => r.PayModeName ?? "").ToDictionary(m => m.Key, m => m.Sum(r => r.Amount)),
                Total = g.Sum(r => r.Amount)
            }).ToList();
    }
}
