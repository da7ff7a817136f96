/*
 * Builds accounting reports from journal entries: an income statement, a balance sheet, two trial
 * balance variants and an Excel export of the detailed trial balance. The income statement and
 * balance sheet both call a private helper that totals debits and credits per account for one
 * master type and signs the net by the account type's ValueIncreaseBy. The balance sheet also
 * reuses the income statement from DateTime.MinValue to get cumulative net income. The detailed
 * trial balance splits signed nets into debit and credit columns, and the export feeds its rows
 * into a ClosedXML workbook. Public trial balance queries are placed in the inherited SqlQuery
 * member and run through MasterBase's GetDataListAsync.
 */
using System.IO;
using ClosedXML.Excel;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo;

/// <summary>
/// Query execution and tenant scoping are inherited from MasterBase; this class only builds SQL and
/// shapes results.
/// </summary>
public class FinancialReportRepository : MasterBase, IFinancialReportRepository
{
    public FinancialReportRepository(ITenantContext tenantContext) : base(tenantContext)
    {
    }

    // ─────────────────────────────────────────────────────────────────────
    // Income Statement
    // Revenue section: accounts where AccountType.MasterType = 5 (Revenues)
    // Expense section: accounts where AccountType.MasterType = 4 (Expenses)
    //
    // Balance per account from TblJournalEntry:
    //   Debit-increasing accounts:  SUM(DrAmount) - SUM(CrAmount)
    //   Credit-increasing accounts: SUM(CrAmount) - SUM(DrAmount)
    // ─────────────────────────────────────────────────────────────────────
    public async Task<IncomeStatementResult> GetIncomeStatementAsync(
        DateTime fromDate,
        DateTime toDate,
        int? branchId)
    {
        // ── Revenue accounts ─────────────────────────────────────────────
        var revenueLines = await GetAccountBalancesAsync(
            AccountMasterType.Revenues, fromDate, toDate, branchId);

        // ── Expense accounts ─────────────────────────────────────────────
        var expenseLines = await GetAccountBalancesAsync(
            AccountMasterType.Expenses, fromDate, toDate, branchId);

        // Each line's NetAmount is already signed toward its normal side, so totals subtract
        // directly: revenues 1000 and 200 with expenses 700 give NetIncome 500.
        return new IncomeStatementResult
        {
            FromDate = fromDate,
            ToDate = toDate,
            RevenueLines = revenueLines,
            ExpenseLines = expenseLines,
            TotalRevenue = revenueLines.Sum(l => l.NetAmount),
            TotalExpense = expenseLines.Sum(l => l.NetAmount),
            NetIncome = revenueLines.Sum(l => l.NetAmount) - expenseLines.Sum(l => l.NetAmount)
        };
    }

    // ─────────────────────────────────────────────────────────────────────
    // Balance Sheet
    // Assets (MasterType = 2), Liabilities (MasterType = 3), Equity (MasterType = 1)
    // up to asOfDate; retained earnings = net income from the beginning.
    // ─────────────────────────────────────────────────────────────────────
    public async Task<BalanceSheetResult> GetBalanceSheetAsync(
        DateTime asOfDate,
        int? branchId)
    {
        // A null fromDate drops the lower date bound in the helper, so each balance covers all
        // history up to and including asOfDate.
        var assets = await GetAccountBalancesAsync(
            AccountMasterType.Assets, null, asOfDate, branchId);

        var liabilities = await GetAccountBalancesAsync(
            AccountMasterType.Liabilities, null, asOfDate, branchId);

        var equity = await GetAccountBalancesAsync(
            AccountMasterType.Equity, null, asOfDate, branchId);

        // Retained earnings are cumulative net income; DateTime.MinValue is passed as a real lower
        // bound that no entry precedes, so this includes every revenue and expense entry up to
        // asOfDate.
        var incomeStatement = await GetIncomeStatementAsync(DateTime.MinValue, asOfDate, branchId);

        // Retained earnings are added into TotalEquity rather than listed among the equity lines,
        // and no check is made that assets equal liabilities plus equity.
        return new BalanceSheetResult
        {
            AsOfDate = asOfDate,
            Assets = assets,
            Liabilities = liabilities,
            Equity = equity,
            RetainedEarnings = incomeStatement.NetIncome,
            TotalAssets = assets.Sum(a => a.NetAmount),
            TotalLiabilities = liabilities.Sum(l => l.NetAmount),
            TotalEquity = equity.Sum(e => e.NetAmount) + incomeStatement.NetIncome
        };
    }

    public async Task<IEnumerable<TrialBalanceRowBasic>> GetTrialBalanceBasicAsync(DateTime asOfDate, int? branchId)
    {
        // Date and branch filters sit in the LEFT JOIN's ON clause so accounts are kept before
        // grouping; HAVING then drops accounts whose debit and credit totals are both zero. DATE()
        // makes the whole asOfDate day count, and non-posting master types are excluded.
        SqlQuery = @"
SELECT
    a.`Id` AS AccId, a.`AccName`, a.`AccNumber`, at.`TypeName`, at.`MasterType`,
    COALESCE(SUM(je.`DrAmount`), 0) AS TotalDr,
    COALESCE(SUM(je.`CrAmount`), 0) AS TotalCr
FROM `TblAccount` a
INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id`
LEFT JOIN `TblJournalEntry` je ON je.`AccId` = a.`Id` AND DATE(je.`TranDate`) <= @AsOfDate
    AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
WHERE at.`MasterType` <> @NonPosting
GROUP BY a.`Id`, a.`AccName`, a.`AccNumber`, at.`TypeName`, at.`MasterType`
HAVING TotalDr <> 0 OR TotalCr <> 0
ORDER BY at.`MasterType`, a.`AccNumber`;";

        // The enum is cast to int so it compares with the numeric MasterType column.
        return await GetDataListAsync<TrialBalanceRowBasic>(SqlQuery, new
        {
            AsOfDate = asOfDate,
            BranchId = branchId,
            NonPosting = (int)FiscalApp.Models.AccountMasterType.NonPosting
        });
    }

    // ─────────────────────────────────────────────────────────────────────
    // Trial Balance
    // Returns all active leaf (non-group) accounts with Opening, Period, Ending
    // balances showing BOTH Debit and Credit columns.
    //
    // Opening = balance before fromDate
    // Period  = DrAmount and CrAmount within [fromDate, toDate]
    // Ending  = balance up to and including toDate
    // ─────────────────────────────────────────────────────────────────────
    public async Task<List<TrialBalanceRow>> GetTrialBalanceAsync(
        DateTime fromDate, DateTime toDate, int? branchId = null, int? projectId = null)
    {
        // Opening and closing nets are summed from TblAccountBalance.AccBalance through the
        // entry's date, while period columns sum raw DrAmount and CrAmount. Each derived table
        // applies the same branch and project filters. Every active non-group account is returned,
        // even with no activity, as zeros from COALESCE.
        SqlQuery = @"
SELECT a.`Id` AS AccId, a.`AccNumber`, a.`AccName`, a.`ParentId`, a.`AccountLevel` AS Level, at.`ValueIncreaseBy`,
       COALESCE(op.OpeningNet, 0) AS OpeningNet,
       COALESCE(cl.ClosingNet, 0) AS ClosingNet,
       COALESCE(mv.PeriodDr, 0) AS PeriodDr,
       COALESCE(mv.PeriodCr, 0) AS PeriodCr
FROM `TblAccount` a
INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id`
LEFT JOIN (
    SELECT ab.`AccId`, SUM(ab.`AccBalance`) AS OpeningNet
    FROM `TblAccountBalance` ab INNER JOIN `TblJournalEntry` je ON ab.`TrId` = je.`Id`
    WHERE DATE(je.`TranDate`) < @FromDate
      AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
      AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
    GROUP BY ab.`AccId`
) op ON op.AccId = a.`Id`
LEFT JOIN (
    SELECT ab.`AccId`, SUM(ab.`AccBalance`) AS ClosingNet
    FROM `TblAccountBalance` ab INNER JOIN `TblJournalEntry` je ON ab.`TrId` = je.`Id`
    WHERE DATE(je.`TranDate`) <= @ToDate
      AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
      AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
    GROUP BY ab.`AccId`
) cl ON cl.AccId = a.`Id`
LEFT JOIN (
    SELECT je.`AccId`, SUM(je.`DrAmount`) AS PeriodDr, SUM(je.`CrAmount`) AS PeriodCr
    FROM `TblJournalEntry` je
    WHERE DATE(je.`TranDate`) >= @FromDate AND DATE(je.`TranDate`) <= @ToDate
      AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
      AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
    GROUP BY je.`AccId`
) mv ON mv.AccId = a.`Id`
WHERE a.`IsGroup` = 0 AND a.`IsActive` = 1
ORDER BY a.`AccNumber` ASC;";

        // Dapper fills value tuples by column position, so the SELECT column order must match this
        // tuple's element order.
        IEnumerable<(int AccId, string AccNumber, string AccName, int ParentId, int Level, string ValueIncreaseBy,
            decimal OpeningNet, decimal ClosingNet, decimal PeriodDr, decimal PeriodCr)> rows =
            await GetDataListAsync<(int, string, string, int, int, string, decimal, decimal, decimal, decimal)>(
                SqlQuery, new { FromDate = fromDate, ToDate = toDate, BranchId = branchId, ProjectId = projectId });

        return rows
            .Select(r =>
            {
                var item = new TrialBalanceRow
                {
                    AccId = r.AccId,
                    AccNumber = r.AccNumber,
                    AccName = r.AccName,
                    ParentId = r.ParentId,
                    Level = r.Level,
                    IsGroup = false,
                    PeriodDr = r.PeriodDr,
                    PeriodCr = r.PeriodCr
                };

                // Only the exact text "Debit" selects debit-side handling; any other value is
                // treated as credit-increasing. A negative net flips to the opposite column: a
                // debit account with OpeningNet -300 gets OpeningDr 0 and OpeningCr 300.
                if (r.ValueIncreaseBy == "Debit")
                {
                    item.OpeningDr = r.OpeningNet >= 0 ? r.OpeningNet : 0;
                    item.OpeningCr = r.OpeningNet < 0 ? -r.OpeningNet : 0;
                    item.ClosingDr = r.ClosingNet >= 0 ? r.ClosingNet : 0;
                    item.ClosingCr = r.ClosingNet < 0 ? -r.ClosingNet : 0;
                }
                else
                {
                    // For a credit-side account, ClosingNet 450 becomes ClosingCr 450 and
                    // ClosingDr 0; a zero net leaves both columns zero.
                    item.OpeningCr = r.OpeningNet >= 0 ? r.OpeningNet : 0;
                    item.OpeningDr = r.OpeningNet < 0 ? -r.OpeningNet : 0;
                    item.ClosingCr = r.ClosingNet >= 0 ? r.ClosingNet : 0;
                    item.ClosingDr = r.ClosingNet < 0 ? -r.ClosingNet : 0;
                }

                return item;
            })
            .ToList();
    }

    // ─────────────────────────────────────────────────────────────────────
    // Excel Export — Trial Balance
    // Uses ClosedXML.
    // Returns a byte[] the caller can write to a FileResult stream.
    // ─────────────────────────────────────────────────────────────────────
    public async Task<byte[]> ExportTrialBalanceToExcelAsync(
        DateTime fromDate, DateTime toDate, int? branchId = null, int? projectId = null)
    {
        // Rows come already ordered by AccNumber from SQL, and they are sorted again below before
        // being written.
        List<TrialBalanceRow> data = await GetTrialBalanceAsync(fromDate, toDate, branchId, projectId);

        using var workbook = new XLWorkbook();
        IXLWorksheet ws = workbook.Worksheets.Add("Trial Balance");

        ws.Cell(1, 1).Value = "Trial Balance";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;

        // Both dates are formatted day-month-year with abbreviated month names, using the current
        // culture for the month text.
        ws.Cell(2, 1).Value = $"Period: {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}";
        ws.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;

        string[] headers = ["Account No.", "Account Name", "Opening Dr", "Opening Cr",
                             "Debit", "Credit", "Closing Dr", "Closing Cr"];
        // Header row 4 leaves row 3 blank between the subtitle and the table; data rows start
        // immediately after it.
        int hr = 4;
        for (var i = 0; i < headers.Length; i++)
        {
            IXLCell cell = ws.Cell(hr, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1A1A1A");
            cell.Style.Font.FontColor = XLColor.White;
        }

        var row = hr + 1;
        // AccNumber is sorted as a string, so "10" sorts before "9".
        foreach (TrialBalanceRow r in data.OrderBy(x => x.AccNumber))
        {
            ws.Cell(row, 1).Value = r.AccNumber;
            ws.Cell(row, 2).Value = r.AccName;
            ws.Cell(row, 3).Value = r.OpeningDr;
            ws.Cell(row, 4).Value = r.OpeningCr;
            ws.Cell(row, 5).Value = r.PeriodDr;
            ws.Cell(row, 6).Value = r.PeriodCr;
            ws.Cell(row, 7).Value = r.ClosingDr;
            ws.Cell(row, 8).Value = r.ClosingCr;
            // Only the six amount columns, 3 to 8, get the thousands-separated two-decimal format.
            ws.Range(row, 3, row, 8).Style.NumberFormat.Format = "#,##0.00";
            row++;
        }

        ws.Cell(row, 2).Value = "Total";
        ws.Cell(row, 2).Style.Font.Bold = true;
        // The loop leaves row one past the last data row, so with three accounts (rows 5 to 7) the
        // totals go in row 8 as =SUM(C5:C7). Excel evaluates these formulas when the file is
        // opened.
        ws.Cell(row, 3).FormulaA1 = $"=SUM(C{(hr + 1)}:C{(row - 1)})";
        ws.Cell(row, 4).FormulaA1 = $"=SUM(D{(hr + 1)}:D{(row - 1)})";
        ws.Cell(row, 5).FormulaA1 = $"=SUM(E{(hr + 1)}:E{(row - 1)})";
        ws.Cell(row, 6).FormulaA1 = $"=SUM(F{(hr + 1)}:F{(row - 1)})";
        ws.Cell(row, 7).FormulaA1 = $"=SUM(G{(hr + 1)}:G{(row - 1)})";
        ws.Cell(row, 8).FormulaA1 = $"=SUM(H{(hr + 1)}:H{(row - 1)})";
        ws.Range(row, 3, row, 8).Style.Font.Bold = true;
        ws.Range(row, 3, row, 8).Style.NumberFormat.Format = "#,##0.00";
        ws.Range(row, 1, row, 8).Style.Border.TopBorder = XLBorderStyleValues.Double;

        // Centres only the header row; data cells keep default alignment.
        ws.Row(hr).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Columns().AdjustToContents();
        // Freezing through row 4 keeps the title, period line and column headers visible while
        // scrolling.
        ws.SheetView.FreezeRows(hr);

        // The workbook is saved into memory and returned as bytes; both the stream and the
        // workbook are disposed when the method exits.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    // ─────────────────────────────────────────────────────────────────────
    // Shared helper — fetches aggregated net balances per account for
    // the requested MasterType within [fromDate, toDate].
    // Returns only accounts with a non-zero balance.
    // ─────────────────────────────────────────────────────────────────────
    private async Task<List<IncomeStatementLine>> GetAccountBalancesAsync(
        AccountMasterType masterType,
        DateTime? fromDate,
        DateTime toDate,
        int? branchId)
    {
        // MySQL sends TIME, not DATE to Dapper — use DATE(TranDate) instead of CONVERT(DATE)
        string query = @"
SELECT a.`Id` AS AccId, a.`AccName`, at.`ValueIncreaseBy`,
       COALESCE(SUM(je.`DrAmount`), 0) AS TotalDr,
       COALESCE(SUM(je.`CrAmount`), 0) AS TotalCr
FROM `TblAccount` a
INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id`
LEFT JOIN `TblJournalEntry` je ON je.`AccId` = a.`Id`
    AND DATE(je.`TranDate`) <= @ToDate
    AND (@FromDate IS NULL OR je.`TranDate` >= @FromDate)
    AND (@BranchId IS NULL OR je.`BranchId` = @BranchId)
WHERE at.`MasterType` = @MasterType
GROUP BY a.`Id`, a.`AccName`, at.`ValueIncreaseBy`;";

        // The upper bound compares DATE(TranDate) with ToDate so all of that day counts, while the
        // lower bound compares the full TranDate with FromDate. A null FromDate removes the lower
        // bound. No NonPosting filter applies here because one master type is always requested.
        IEnumerable<(int AccId, string AccName, string ValueIncreaseBy, decimal TotalDr, decimal TotalCr)> rows =
            await GetDataListAsync<(int, string, string, decimal, decimal)>(
                query, new { MasterType = (int)masterType, FromDate = fromDate, ToDate = toDate, BranchId = branchId });

        return rows
            .Select(r =>
            {
                // Only the exact text "Debit" chooses debit-minus-credit. A credit-side revenue
                // account with Dr 100 and Cr 1500 gives net 1400.
                decimal net = r.ValueIncreaseBy == "Debit"
                    ? r.TotalDr - r.TotalCr
                    : r.TotalCr - r.TotalDr;
                // Accounts netting to zero, including those with no entries in range, are dropped
                // before the list is returned.
                return new IncomeStatementLine { AccId = r.AccId, AccName = r.AccName, NetAmount = net };
            })
            .Where(l => l.NetAmount != 0)
            .ToList();
    }
}
