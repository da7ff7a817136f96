/*
 * Builds point-of-sale reports as flat rows of one shared row type, running Dapper queries over a
 * connection from RepoBase, which is built with the tenant context. GetAsync is the single entry
 * point. It returns nothing when no branches are given; otherwise it opens the connection, packs
 * the filter into one parameter set and dispatches on the report name to a private query method.
 * Each query reads only the parameters it names and maps columns by alias onto Key, Sub, Text3,
 * Count, Amount and the generic N1–N4 slots; some methods then derive averages or percentages in
 * C#. CreatedAt, SettledAt, VoidedAt and OpenedAt are filtered with UTC-shifted bounds, and
 * voucher and ledger dates with plain local-date bounds.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.PosReportRepo;

/// <summary>
/// Holds no state beyond the tenant context passed to the base class. Every query method is static
/// and works only on the connection and parameters handed in.
/// </summary>
public class PosReportRepository(ITenantContext tenantContext) : RepoBase(tenantContext), IPosReportRepository
{
    /// <summary>A POS bill's header — TblInvoiceMaster rows with a PosOrderId.</summary>
    private const string PosInvoices =
        """
        m.`PosOrderId` IS NOT NULL AND m.`Status` NOT IN @Cancelled AND m.`BranchId` IN @Branches
        AND m.`VchDateTime` >= @From AND m.`VchDateTime` < @To AND (@Terminal IS NULL OR m.`PosTerminalId` = @Terminal)
        """;

    private static readonly int[] Cancelled = [3, 4];

    public async Task<List<PosReportRow>> GetAsync(string report, PosReportFilter filter, List<int> branchIds)
    {
        // With no branches, none of the branch filters could match, so an empty list is returned
        // before any connection is made.
        if (branchIds.Count == 0)
        {
            return [];
        }
        using var cn = DapperConnection();
        // The connection is opened only when closed, so one the base class returns already open is
        // used as is; the using declaration disposes it when GetAsync returns.
        if (cn.State == System.Data.ConnectionState.Closed)
        {
            cn.Open();
        }

        var p = new DynamicParameters();
        p.Add("Branches", branchIds);
        // From and To are local calendar bounds. To is midnight after ToDate, so with the strict <
        // in each query the whole last day is included; FromDate equal to ToDate spans exactly 24
        // hours.
        p.Add("From", filter.FromDate.Date);
        p.Add("To", filter.ToDate.Date.AddDays(1));
        // The same bounds moved into UTC by subtracting the offset. With UtcOffsetMinutes 180,
        // local midnight becomes 21:00 UTC on the previous day.
        p.Add("FromUtc", filter.FromDate.Date.AddMinutes(-filter.UtcOffsetMinutes));
        p.Add("ToUtc", filter.ToDate.Date.AddDays(1).AddMinutes(-filter.UtcOffsetMinutes));
        // Offset is also added back in SQL with DATE_ADD, so UTC timestamps display as local time.
        p.Add("Offset", filter.UtcOffsetMinutes);
        p.Add("Terminal", filter.TerminalId);
        p.Add("Cancelled", Cancelled);
        // Credit notes with this status are left out of the payments and refunds reports.
        p.Add("CnVoid", 5);
        // Limits the slow-sellers row count: a Take of 0 becomes 1, and 900 becomes 500.
        p.Add("Take", Math.Clamp(filter.Take, 1, 500));

        // top-sellers reuses ItemsAsync with a fresh filter whose only setting is ItemKind "main".
        // It keeps the already-built parameters for dates, branches and terminal, re-sorts by
        // Total and keeps filter.Take rows. food-cost uses neither filter nor parameters. An
        // unknown name throws rather than returning empty.
        return report switch
        {
            "sales-by" => await SalesByAsync(cn, filter, p),
            "items" => await ItemsAsync(cn, filter, p),
            "top-sellers" => (await ItemsAsync(cn, new PosReportFilter { ItemKind = "main" }, p))
                .OrderByDescending(r => r.Total).Take(filter.Take).ToList(),
            "slow-sellers" => await SlowSellersAsync(cn, filter, p),
            "payments" => await PaymentsAsync(cn, p),
            "discounts" => await DiscountsAsync(cn, p),
            "tips" => await TipsAsync(cn, p),
            "voids" => await VoidsAsync(cn, p),
            "refunds" => await RefundsAsync(cn, p),
            "cash-movements" => await CashMovementsAsync(cn, p),
            "shifts" => await ShiftsAsync(cn, p),
            "open-orders" => await OpenOrdersAsync(cn, p),
            "deliveries" => await DeliveriesAsync(cn, p),
            "food-cost" => await FoodCostAsync(cn),
            "usage" => await UsageAsync(cn, p),
            "average-bill" => await AverageBillAsync(cn, p),
            _ => throw new InvalidOperationException($"Unknown report '{report}'."),
        };
    }

    private static async Task<List<PosReportRow>> SalesByAsync(System.Data.IDbConnection cn, PosReportFilter filter, DynamicParameters p)
    {
        // Picks the SQL pieces for the grouping: the label expression, a second label (NULL where
        // there is none), extra joins and the ORDER BY. Any GroupBy not listed, including null,
        // groups by terminal, with the branch name as second label. Shift groups sort by their
        // first bill time; hour, day and type groups sort by label; user and terminal groups sort
        // by Total.
        var (keyExpr, subExpr, joins, order) = filter.GroupBy switch
        {
            "user" => ("COALESCE(u.`Name`, CONCAT('User ', m.`UserIdAdd`))", "NULL",
                "LEFT JOIN `TblAppUser` u ON u.`Id` = m.`UserIdAdd`", "Total DESC"),
            "shift" => ("CONCAT('Shift ', m.`PosShiftId`, ' · ', COALESCE(u.`Name`, ''))", "DATE_FORMAT(DATE_ADD(s.`OpenedAt`, INTERVAL @Offset MINUTE), '%d/%m/%Y %H:%i')",
                "LEFT JOIN `TblPosShift` s ON s.`Id` = m.`PosShiftId` LEFT JOIN `TblAppUser` u ON u.`Id` = s.`UserId`", "MIN(m.`VchDateTime`)"),
            "hour" => ("LPAD(HOUR(m.`VchDateTime`), 2, '0')", "NULL", "", "1"),
            "day" => ("DATE_FORMAT(m.`VchDateTime`, '%Y-%m-%d')", "DAYNAME(m.`VchDateTime`)", "", "1"),
            "order-type" => ("CASE o.`OrderType` WHEN 1 THEN 'Quick Service' WHEN 2 THEN 'Table Service' WHEN 3 THEN 'Delivery' ELSE 'Other' END", "NULL", "", "1"),
            "service" => ("CASE o.`ServiceType` WHEN 1 THEN 'Dine-in' ELSE 'Takeaway' END", "NULL", "", "1"),
            _ => ("COALESCE(t.`Name`, 'No terminal')", "b.`Name`",
                "LEFT JOIN `TblPosTerminal` t ON t.`Id` = m.`PosTerminalId` INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`", "Total DESC"),
        };
        // GROUP BY 1, 2 groups on the first two select positions, the label and the second label.
        // The inner join to TblPosOrder is always present so the order-type and service labels and
        // the guest sum N2 can read o. Hour and day use VchDateTime as stored, since it is
        // filtered with the local bounds.
        var rows = (await cn.QueryAsync<PosReportRow>(
            $"""
            SELECT {keyExpr} AS `Key`, {subExpr} AS Sub, COUNT(*) AS Count, SUM(m.`TotalTaxableAmount`) AS Amount, SUM(m.`TotalTaxAmount`) AS Tax,
                   SUM(m.`TotalAmountWithTax`) AS Total, SUM(m.`TotalDiscountAmount`) AS Discount, COALESCE(SUM(o.`Guests`), 0) AS N2
            FROM `TblInvoiceMaster` m
            INNER JOIN `TblPosOrder` o ON o.`Id` = m.`PosOrderId`
            {joins}
            WHERE {PosInvoices}
            GROUP BY 1, 2
            ORDER BY {order};
            """, p)).ToList();
        // N1 is the average bill per group: Total 300 over Count 4 gives 75.00.
        foreach (var r in rows)
        {
            r.N1 = r.Count > 0 ? Math.Round(r.Total / r.Count, 2) : 0m;
        }
        // N3 is each group's percentage of the grand total, so it is computed only after all rows
        // are summed: 300 of 1200 gives 25.0. A zero grand total gives 0 for every row instead of
        // dividing by zero.
        var grand = rows.Sum(r => r.Total);
        foreach (var r in rows)
        {
            r.N3 = grand != 0 ? Math.Round(r.Total * 100m / grand, 1) : 0m;
        }
        return rows;
    }

    private static async Task<List<PosReportRow>> ItemsAsync(System.Data.IDbConnection cn, PosReportFilter filter, DynamicParameters p)
    {
        // Extra WHERE text appended after the shared invoice filter. A kind not listed, including
        // null, adds nothing, so every line kind is reported.
        var lineKind = filter.ItemKind switch
        {
            "menu" => "AND d.`LineKind` = 1 AND i.`TypeId` = 5",
            "modifier" => $"AND d.`LineKind` = 2",
            "combo" => "AND ((d.`LineKind` = 1 AND i.`TypeId` = 6) OR d.`LineKind` = 3)",
            "stock" => "AND d.`LineKind` = 1 AND i.`TypeId` IN (2, 3)",
            "main" => "AND d.`LineKind` = 1",
            _ => "",
        };
        // Grouping on portion and unit as well as item gives one row per sold variant, so an item
        // sold in two portions yields two rows. Count counts distinct bills, so a bill holding the
        // item twice counts once while Qty adds both lines.
        var rows = (await cn.QueryAsync<PosReportRow>(
            $"""
            SELECT i.`ItemName` AS `Key`,
                   CASE d.`LineKind` WHEN 2 THEN 'Modifier' WHEN 3 THEN 'Combo choice' ELSE COALESCE(pt.`Name`, un.`Name`) END AS Sub,
                   CASE WHEN d.`LineKind` = 1 THEN COALESCE(g.`Name`, '') ELSE '' END AS Text3,
                   COUNT(DISTINCT m.`Id`) AS Count, SUM(d.`Qty`) AS Qty, SUM(d.`LineTaxableAmount`) AS Amount, SUM(d.`LineTaxAmount`) AS Tax,
                   SUM(d.`LineAmountWithTax`) AS Total, SUM(d.`TotalDiscount`) AS Discount
            FROM `TblInvoiceDetail` d
            INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
            INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
            LEFT JOIN `TblMenuItemPortion` pt ON pt.`Id` = d.`PortionId`
            LEFT JOIN `TblUnits` un ON un.`Id` = d.`UnitId`
            LEFT JOIN `TblPosGroup` g ON g.`Id` = i.`PosGroupId`
            WHERE {PosInvoices} {lineKind}
            GROUP BY d.`ItemId`, d.`LineKind`, d.`PortionId`, d.`UnitId`, i.`ItemName`, pt.`Name`, un.`Name`, g.`Name`
            ORDER BY Total DESC, Qty DESC;
            """, p)).ToList();
        // N1 is the row's percentage of the filtered total. For top-sellers it is computed over
        // all main lines before the list is trimmed.
        var grand = rows.Sum(r => r.Total);
        foreach (var r in rows)
        {
            r.N1 = grand != 0 ? Math.Round(r.Total * 100m / grand, 1) : 0m;
        }
        return rows;
    }

    /// <summary>Items on a POS menu that sold little — including the ones that never sold at all; never sold at
    /// all sorts first.</summary>
    private static async Task<List<PosReportRow>> SlowSellersAsync(System.Data.IDbConnection cn, PosReportFilter filter, DynamicParameters p) =>
        (await cn.QueryAsync<PosReportRow>(
            $"""
            SELECT i.`ItemName` AS `Key`, GROUP_CONCAT(DISTINCT mn.`Name` ORDER BY mn.`Name` SEPARATOR ', ') AS Sub,
                   COALESCE(s.Qty, 0) AS Qty, COALESCE(s.Total, 0) AS Total, COALESCE(s.Bills, 0) AS Count
            FROM `TblPosMenuItem` mi
            INNER JOIN `TblPosMenuCategory` mc ON mc.`Id` = mi.`CategoryId`
            INNER JOIN `TblPosMenu` mn ON mn.`Id` = mc.`MenuId` AND mn.`IsActive` = 1
            INNER JOIN `TblItem` i ON i.`ItemId` = mi.`ItemId` AND i.`IsActive` = 1
            LEFT JOIN (
                SELECT d.`ItemId`, SUM(d.`Qty`) AS Qty, SUM(d.`LineAmountWithTax`) AS Total, COUNT(DISTINCT m.`Id`) AS Bills
                FROM `TblInvoiceDetail` d INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
                WHERE {PosInvoices} AND d.`LineKind` = 1
                GROUP BY d.`ItemId`) s ON s.`ItemId` = mi.`ItemId`
            WHERE EXISTS (SELECT 1 FROM `TblPosTerminal` t WHERE t.`BranchId` IN @Branches AND t.`IsActive` = 1
                          AND mn.`Id` IN (COALESCE(t.`QsMenuId`, 0), COALESCE(t.`TsMenuId`, 0), COALESCE(t.`DeliveryMenuId`, 0)))
            GROUP BY i.`ItemId`, i.`ItemName`, s.Qty, s.Total, s.Bills
            ORDER BY Qty, Total
            LIMIT @Take;
            """, p)).ToList();

    /// <summary>
    /// Groups payments made in the UTC window by tender. Payments without a CreditNoteId give Count
    /// and Amount; payments tied to a credit note go, negated, into N2; tips are summed over both
    /// kinds into N1. Payments on cancelled-status invoices and on credit notes with the CnVoid
    /// status are dropped. A payment with no credit note passes the note test through n.Id IS NULL.
    /// </summary>
    private static async Task<List<PosReportRow>> PaymentsAsync(System.Data.IDbConnection cn, DynamicParameters p)
    {
        var rows = (await cn.QueryAsync<PosReportRow>(
            $"""
            SELECT t.`Name` AS `Key`, CASE t.`TenderType` WHEN 1 THEN 'Cash' WHEN 2 THEN 'Card' ELSE 'Wallet / transfer' END AS Sub,
                   SUM(CASE WHEN p.`CreditNoteId` IS NULL THEN 1 ELSE 0 END) AS Count,
                   SUM(CASE WHEN p.`CreditNoteId` IS NULL THEN p.`Amount` ELSE 0 END) AS Amount,
                   SUM(p.`TipAmount`) AS N1,
                   SUM(CASE WHEN p.`CreditNoteId` IS NOT NULL THEN -p.`Amount` ELSE 0 END) AS N2
            FROM `TblPosPayment` p
            INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId`
            INNER JOIN `TblInvoiceMaster` m ON m.`Id` = p.`InvoiceId`
            LEFT JOIN `TblCreditNoteMaster` n ON n.`Id` = p.`CreditNoteId`
            WHERE m.`BranchId` IN @Branches AND p.`CreatedAt` >= @FromUtc AND p.`CreatedAt` < @ToUtc
              AND (@Terminal IS NULL OR p.`TerminalId` = @Terminal)
              AND m.`Status` NOT IN @Cancelled AND (n.`Id` IS NULL OR n.`Status` <> @CnVoid)
            GROUP BY t.`Id`, t.`Name`, t.`TenderType`
            ORDER BY t.`SortOrder`;
            """, p)).ToList();
        // Net per tender: Amount 1000, tips 50 and N2 200 give a Total of 850.
        foreach (var r in rows)
        {
            r.Total = r.Amount + r.N1 - r.N2;
        }
        return rows;
    }

    /// <summary>
    /// Reports discount use on orders with Status 3 settled in the UTC window, ignoring zero-amount
    /// applications. Count is distinct orders, and N1 is how many applications carry an approver.
    /// For DiscountType 1, the value loses trailing zeros and then a trailing point, so 12.50 shows
    /// as 12.5% and 10.00 as 10%. Other types show two decimals, so 5 shows as 5.00.
    /// </summary>
    private static async Task<List<PosReportRow>> DiscountsAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT d.`Name` AS `Key`,
               CONCAT(CASE d.`DiscountType` WHEN 1 THEN CONCAT(TRIM(TRAILING '.' FROM TRIM(TRAILING '0' FROM d.`Value`)), '%') ELSE FORMAT(d.`Value`, 2) END,
                      CASE d.`Scope` WHEN 1 THEN ' off the bill' WHEN 2 THEN ' off items' ELSE ' off groups' END) AS Sub,
               COUNT(DISTINCT od.`OrderId`) AS Count, SUM(od.`Amount`) AS Amount,
               SUM(CASE WHEN od.`ApprovedBy` IS NOT NULL THEN 1 ELSE 0 END) AS N1
        FROM `TblPosOrderDiscount` od
        INNER JOIN `TblPosDiscount` d ON d.`Id` = od.`DiscountId`
        INNER JOIN `TblPosOrder` o ON o.`Id` = od.`OrderId`
        WHERE o.`BranchId` IN @Branches AND o.`Status` = 3 AND od.`Amount` > 0
          AND o.`SettledAt` >= @FromUtc AND o.`SettledAt` < @ToUtc AND (@Terminal IS NULL OR o.`TerminalId` = @Terminal)
        GROUP BY d.`Id`, d.`Name`, d.`DiscountType`, d.`Value`, d.`Scope`
        ORDER BY Amount DESC;
        """, p)).ToList();

    /// <summary>
    /// Tips per user who took the payment, excluding credit-note payments and cancelled-status
    /// invoices. Count is distinct invoices, so two tipped payments on one bill count once.
    /// </summary>
    private static async Task<List<PosReportRow>> TipsAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT u.`Name` AS `Key`, COUNT(DISTINCT p.`InvoiceId`) AS Count, SUM(p.`TipAmount`) AS Amount
        FROM `TblPosPayment` p
        INNER JOIN `TblAppUser` u ON u.`Id` = p.`UserId`
        INNER JOIN `TblInvoiceMaster` m ON m.`Id` = p.`InvoiceId`
        WHERE m.`BranchId` IN @Branches AND p.`TipAmount` > 0 AND p.`CreditNoteId` IS NULL AND m.`Status` NOT IN @Cancelled
          AND p.`CreatedAt` >= @FromUtc AND p.`CreatedAt` < @ToUtc AND (@Terminal IS NULL OR p.`TerminalId` = @Terminal)
        GROUP BY u.`Id`, u.`Name`
        ORDER BY Amount DESC;
        """, p)).ToList();

    /// <summary>
    /// Lists top-level order lines with Status 2 that were voided in the UTC window. Total adds
    /// child-line values to the unit price before multiplying by Qty: Qty 2, Price 10 and one child
    /// of 1 × 3 give 2 × 13 = 26. N1 is the cost booked on the linked waste usage. RefType and
    /// RefId point at that usage; when there is none, RefType is null and RefId 0.
    /// </summary>
    private static async Task<List<PosReportRow>> VoidsAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT DATE_ADD(l.`VoidedAt`, INTERVAL @Offset MINUTE) AS Date, i.`ItemName` AS `Key`, COALESCE(r.`Text`, '') AS Sub,
               CONCAT('Order #', o.`OrderNo`, ' · approved by ', COALESCE(ap.`Name`, '?')) AS Text3,
               l.`Qty` AS Qty,
               l.`Qty` * (l.`Price` + COALESCE((SELECT SUM(c.`Qty` * c.`Price`) FROM `TblPosOrderLine` c WHERE c.`ParentLineId` = l.`Id`), 0)) AS Total,
               COALESCE((SELECT SUM(ud.`Cost`) FROM `TblInventoryUsageDetail` ud WHERE ud.`UsageId` = l.`WasteUsageId`), 0) AS N1,
               CASE WHEN l.`WasteUsageId` IS NULL THEN NULL ELSE 'InventoryUsage' END AS RefType, COALESCE(l.`WasteUsageId`, 0) AS RefId
        FROM `TblPosOrderLine` l
        INNER JOIN `TblPosOrder` o ON o.`Id` = l.`OrderId`
        LEFT JOIN `TblItem` i ON i.`ItemId` = l.`ItemId`
        LEFT JOIN `TblPosReason` r ON r.`Id` = l.`VoidReasonId`
        LEFT JOIN `TblAppUser` ap ON ap.`Id` = l.`VoidApprovedBy`
        WHERE l.`Status` = 2 AND l.`ParentLineId` IS NULL AND o.`BranchId` IN @Branches
          AND l.`VoidedAt` >= @FromUtc AND l.`VoidedAt` < @ToUtc AND (@Terminal IS NULL OR o.`TerminalId` = @Terminal)
        ORDER BY l.`VoidedAt`;
        """, p)).ToList();

    /// <summary>
    /// Credit notes raised from a terminal, other than those with the CnVoid status, filtered by
    /// voucher time against the local bounds. Each row names the receipt it refunds and links to
    /// its note through RefType and RefId.
    /// </summary>
    private static async Task<List<PosReportRow>> RefundsAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT n.`VchDateTime` AS Date, n.`FullVchNo` AS `Key`, CONCAT('Receipt ', m.`FullVchNo`) AS Sub,
               CONCAT(COALESCE(n.`Reason`, ''), ' · ', COALESCE(u.`Name`, '')) AS Text3,
               n.`TotalTaxableAmount` AS Amount, n.`TotalTaxAmount` AS Tax, n.`TotalAmountWithTax` AS Total,
               'CreditNote' AS RefType, n.`Id` AS RefId
        FROM `TblCreditNoteMaster` n
        INNER JOIN `TblInvoiceMaster` m ON m.`Id` = n.`SourceInvoiceId`
        LEFT JOIN `TblAppUser` u ON u.`Id` = n.`UserIdAdd`
        WHERE n.`PosTerminalId` IS NOT NULL AND n.`Status` <> @CnVoid AND n.`BranchId` IN @Branches
          AND n.`VchDateTime` >= @From AND n.`VchDateTime` < @To AND (@Terminal IS NULL OR n.`PosTerminalId` = @Terminal)
        ORDER BY n.`VchDateTime`;
        """, p)).ToList();

    /// <summary>
    /// One row per cash movement in shifts of the chosen branches. Type 1 amounts go to N1 and type
    /// 2 amounts to N2, so a movement of any other type shows zero in both while its label reads
    /// Out. CONCAT yields NULL when any part is NULL, which lets COALESCE drop the separator along
    /// with a missing reason or note.
    /// </summary>
    private static async Task<List<PosReportRow>> CashMovementsAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT DATE_ADD(cm.`CreatedAt`, INTERVAL @Offset MINUTE) AS Date, u.`Name` AS `Key`,
               CONCAT(CASE cm.`MovementType` WHEN 1 THEN 'In' ELSE 'Out' END, COALESCE(CONCAT(' · ', r.`Text`), ''), COALESCE(CONCAT(' · ', cm.`Note`), '')) AS Sub,
               CONCAT(COALESCE(t.`Name`, ''), ' · ', COALESCE(a.`AccName`, '')) AS Text3,
               CASE WHEN cm.`MovementType` = 1 THEN cm.`Amount` ELSE 0 END AS N1,
               CASE WHEN cm.`MovementType` = 2 THEN cm.`Amount` ELSE 0 END AS N2
        FROM `TblPosCashMovement` cm
        INNER JOIN `TblPosShift` s ON s.`Id` = cm.`ShiftId`
        LEFT JOIN `TblAppUser` u ON u.`Id` = cm.`UserId`
        LEFT JOIN `TblPosReason` r ON r.`Id` = cm.`ReasonId`
        LEFT JOIN `TblPosTerminal` t ON t.`Id` = cm.`TerminalId`
        LEFT JOIN `TblAccount` a ON a.`Id` = cm.`ContraAccId`
        WHERE s.`BranchId` IN @Branches AND cm.`CreatedAt` >= @FromUtc AND cm.`CreatedAt` < @ToUtc AND (@Terminal IS NULL OR cm.`TerminalId` = @Terminal)
        ORDER BY cm.`CreatedAt`;
        """, p)).ToList();

    /// <summary>
    /// Shifts opened in the UTC window. Count and Total come from correlated subqueries over every
    /// non-cancelled invoice of the shift with no date test, so a shift running past the window
    /// still shows its full takings. Missing cash figures read as 0. Status 1 reads Open; any other
    /// status shows the local closing time.
    /// </summary>
    private static async Task<List<PosReportRow>> ShiftsAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT DATE_ADD(s.`OpenedAt`, INTERVAL @Offset MINUTE) AS Date, u.`Name` AS `Key`,
               CONCAT('Shift ', s.`Id`, ' · ', COALESCE(t.`Name`, ''), ' · ', b.`Name`) AS Sub,
               CASE WHEN s.`Status` = 1 THEN 'Open'
                    ELSE CONCAT('Closed ', DATE_FORMAT(DATE_ADD(s.`ClosedAt`, INTERVAL @Offset MINUTE), '%d/%m %H:%i'),
                                COALESCE(CONCAT(' · approved by ', ap.`Name`), '')) END AS Text3,
               s.`OpeningFloat` AS Amount, COALESCE(s.`CashExpected`, 0) AS N1, COALESCE(s.`CashCounted`, 0) AS N2, COALESCE(s.`CashVariance`, 0) AS N3,
               (SELECT COUNT(*) FROM `TblInvoiceMaster` m WHERE m.`PosShiftId` = s.`Id` AND m.`Status` NOT IN @Cancelled) AS Count,
               (SELECT COALESCE(SUM(m.`TotalAmountWithTax`), 0) FROM `TblInvoiceMaster` m WHERE m.`PosShiftId` = s.`Id` AND m.`Status` NOT IN @Cancelled) AS Total
        FROM `TblPosShift` s
        INNER JOIN `TblAppUser` u ON u.`Id` = s.`UserId`
        INNER JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
        LEFT JOIN `TblPosTerminal` t ON t.`Id` = s.`OpenedOnTerminalId`
        LEFT JOIN `TblAppUser` ap ON ap.`Id` = s.`VarianceApprovedBy`
        WHERE s.`BranchId` IN @Branches AND s.`OpenedAt` >= @FromUtc AND s.`OpenedAt` < @ToUtc AND (@Terminal IS NULL OR s.`OpenedOnTerminalId` = @Terminal)
        ORDER BY s.`OpenedAt`;
        """, p)).ToList();

    /// <summary>
    /// Orders with Status 1 or 2 at query time; the date bounds are not used. Total is rebuilt from
    /// active lines (Status 1), with each top-level line priced together with its active children.
    /// N1 measures minutes since creation against the database's UTC clock.
    /// </summary>
    private static async Task<List<PosReportRow>> OpenOrdersAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT DATE_ADD(o.`CreatedAt`, INTERVAL @Offset MINUTE) AS Date, CONCAT('#', o.`OrderNo`) AS `Key`,
               CONCAT(CASE o.`OrderType` WHEN 1 THEN 'Held (Quick Service)' WHEN 2 THEN CONCAT('Table ', COALESCE(tb.`Name`, '?')) ELSE CONCAT('Delivery · ', COALESCE(c.`ClientName`, '')) END,
                      CASE WHEN o.`Status` = 2 THEN ' · bill printed' ELSE '' END) AS Sub,
               CONCAT(COALESCE(w.`Name`, ''), ' · ', b.`Name`) AS Text3,
               o.`Guests` AS Count,
               (SELECT COALESCE(SUM(l.`Qty` * (l.`Price` + COALESCE((SELECT SUM(c2.`Qty` * c2.`Price`) FROM `TblPosOrderLine` c2 WHERE c2.`ParentLineId` = l.`Id` AND c2.`Status` = 1), 0))), 0)
                FROM `TblPosOrderLine` l WHERE l.`OrderId` = o.`Id` AND l.`ParentLineId` IS NULL AND l.`Status` = 1) AS Total,
               TIMESTAMPDIFF(MINUTE, o.`CreatedAt`, UTC_TIMESTAMP()) AS N1
        FROM `TblPosOrder` o
        INNER JOIN `TblBranch` b ON b.`Id` = o.`BranchId`
        LEFT JOIN `TblPosTable` tb ON tb.`Id` = o.`TableId`
        LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
        LEFT JOIN `TblAppUser` w ON w.`Id` = o.`WaiterUserId`
        WHERE o.`BranchId` IN @Branches AND o.`Status` IN (1, 2) AND (@Terminal IS NULL OR o.`TerminalId` = @Terminal)
        ORDER BY o.`CreatedAt`;
        """, p)).ToList();

    /// <summary>
    /// Orders of type 3 created in the UTC window; a null DeliveryStatus reads as New. Total sums
    /// the order's non-cancelled invoices and is 0 when there are none. N1 is the minutes from
    /// creation to settlement, and 0 while unsettled.
    /// </summary>
    private static async Task<List<PosReportRow>> DeliveriesAsync(System.Data.IDbConnection cn, DynamicParameters p) => (await cn.QueryAsync<PosReportRow>(
        """
        SELECT DATE_ADD(o.`CreatedAt`, INTERVAL @Offset MINUTE) AS Date, CONCAT('#', o.`OrderNo`) AS `Key`,
               CONCAT(COALESCE(c.`ClientName`, ''), ' · ', COALESCE(o.`DeliveryPhone`, '')) AS Sub,
               CONCAT(CASE COALESCE(o.`DeliveryStatus`, 1) WHEN 1 THEN 'New' WHEN 2 THEN 'Preparing' WHEN 3 THEN 'Ready' WHEN 4 THEN 'Out' ELSE 'Delivered' END,
                      CASE o.`Status` WHEN 3 THEN ' · paid' WHEN 4 THEN ' · closed' ELSE ' · not paid' END) AS Text3,
               (SELECT COALESCE(SUM(m.`TotalAmountWithTax`), 0) FROM `TblInvoiceMaster` m WHERE m.`PosOrderId` = o.`Id` AND m.`Status` NOT IN @Cancelled) AS Total,
               CASE WHEN o.`SettledAt` IS NULL THEN 0 ELSE TIMESTAMPDIFF(MINUTE, o.`CreatedAt`, o.`SettledAt`) END AS N1
        FROM `TblPosOrder` o
        LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
        WHERE o.`OrderType` = 3 AND o.`BranchId` IN @Branches AND o.`CreatedAt` >= @FromUtc AND o.`CreatedAt` < @ToUtc
          AND (@Terminal IS NULL OR o.`TerminalId` = @Terminal)
        ORDER BY o.`CreatedAt`;
        """, p)).ToList();

    private static async Task<List<PosReportRow>> AverageBillAsync(System.Data.IDbConnection cn, DynamicParameters p)
    {
        // Groups bills by voucher date. N2 and N4 gather guests and takings from OrderType 2
        // orders only, while Count and Total cover every bill.
        var rows = (await cn.QueryAsync<PosReportRow>(
            $"""
            SELECT DATE(m.`VchDateTime`) AS Date, COUNT(*) AS Count, SUM(m.`TotalAmountWithTax`) AS Total,
                   SUM(CASE WHEN o.`OrderType` = 2 THEN o.`Guests` ELSE 0 END) AS N2,
                   SUM(CASE WHEN o.`OrderType` = 2 THEN m.`TotalAmountWithTax` ELSE 0 END) AS N4
            FROM `TblInvoiceMaster` m INNER JOIN `TblPosOrder` o ON o.`Id` = m.`PosOrderId`
            WHERE {PosInvoices}
            GROUP BY DATE(m.`VchDateTime`)
            ORDER BY Date;
            """, p)).ToList();
        // Worked figures: Total 900 over Count 12 gives 75.00; N4 600 over N2 8 guests gives
        // 75.00. Days with no OrderType 2 guests get 0.
        foreach (var r in rows)
        {
            r.N1 = r.Count > 0 ? Math.Round(r.Total / r.Count, 2) : 0m;   // ticket
            r.N3 = r.N2 > 0 ? Math.Round(r.N4 / r.N2, 2) : 0m;            // per head, dine-in only
        }
        return rows;
    }

    /// <summary>Recipe cost, price and margin for every portion that has a recipe.</summary>
    private static async Task<List<PosReportRow>> FoodCostAsync(System.Data.IDbConnection cn)
    {
        // Loads every active portion of an active item, with no branch or date filter. Portions
        // with no recipe lines still appear, with cost 0 and Count 0.
        var portions = (await cn.QueryAsync<(int Id, string Item, string Portion, decimal Price, string Category)>(
            """
            SELECT p.`Id`, i.`ItemName`, p.`Name`, p.`Price`, g.`Name`
            FROM `TblMenuItemPortion` p INNER JOIN `TblItem` i ON i.`ItemId` = p.`ItemId`
            LEFT JOIN `TblPosGroup` g ON g.`Id` = i.`PosGroupId`
            WHERE p.`IsActive` = 1 AND i.`IsActive` = 1
            ORDER BY i.`ItemName`, p.`SortOrder`;
            """)).ToList();
        // All recipe lines are loaded at once and matched to portions in memory. Pack defaults to
        // 1 when no TblItemUnit row matches the ingredient and the recipe unit.
        var recipe = (await cn.QueryAsync<(int PortionId, int Ingredient, decimal Qty, decimal Pack)>(
            """
            SELECT r.`PortionId`, r.`IngredientItemId`, r.`Qty`, COALESCE(iu.`Pack`, 1)
            FROM `TblMenuItemRecipe` r LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = r.`IngredientItemId` AND iu.`UnitId` = r.`UnitId`;
            """)).ToList();
        var costs = new Dictionary<int, decimal>();
        // Average unit cost is fetched with one awaited call per distinct ingredient, so a shared
        // ingredient is priced once. Because the keys come from the same recipe list, every lookup
        // below finds its entry.
        foreach (var ing in recipe.Select(r => r.Ingredient).Distinct())
        {
            costs[ing] = await StockPostingHelper.GetAverageUnitCostAsync(cn, null, ing);
        }
        // Sorted by cost percentage, descending, so the highest food-cost ratios come first.
        return portions
            .Select(pt =>
            {
                var lines = recipe.Where(r => r.PortionId == pt.Id).ToList();
                // Cost sums Qty × Pack × average cost over the portion's lines, rounded to 4
                // places: 2 × 0.5 × 3 = 3.0000. With Price 12, N2 is 9 and N3 is 25.0. A zero
                // price gives N3 0.
                var cost = Math.Round(lines.Sum(r => r.Qty * r.Pack * costs[r.Ingredient]), 4);
                return new PosReportRow
                {
                    Key = pt.Item, Sub = pt.Portion, Text3 = pt.Category, Amount = pt.Price,
                    N1 = cost, N2 = pt.Price - cost, N3 = pt.Price > 0 ? Math.Round(cost * 100m / pt.Price, 1) : 0m,
                    Count = lines.Count,
                };
            })
            .OrderByDescending(r => r.N3)
            .ToList();
    }

    /// <summary>Actual consumption — POS sales minus credit-notes-back, plus inventory usages, plus inventory
    /// adjustments.</summary>
    private static async Task<List<PosReportRow>> UsageAsync(System.Data.IDbConnection cn, DynamicParameters p)
    {
        // Sums stock-ledger quantities in warehouses of the chosen branches within the local
        // bounds, for items that are a recipe ingredient or appear on a POS menu. Each conditional
        // LEFT JOIN matches only the document type named in RefType. N3 counts adjustment outflows
        // as positive and inflows as negative, and Amount values them at UnitCost, or 0 where
        // missing. HAVING drops items whose three quantities are all zero.
        var rows = (await cn.QueryAsync<PosReportRow>(
            """
            SELECT i.`ItemName` AS `Key`, u.`Name` AS Sub,
                   SUM(CASE WHEN sl.`RefType` = 'Invoice' AND m.`PosOrderId` IS NOT NULL AND sl.`Flow` = -1 THEN sl.`BaseQty` ELSE 0 END)
                 - SUM(CASE WHEN sl.`RefType` = 'CreditNote' AND n.`PosTerminalId` IS NOT NULL AND sl.`Flow` = 1 THEN sl.`BaseQty` ELSE 0 END) AS N1,
                   SUM(CASE WHEN sl.`RefType` = 'InventoryUsage' AND sl.`Flow` = -1 THEN sl.`BaseQty` ELSE 0 END) AS N2,
                   SUM(CASE WHEN sl.`RefType` = 'InventoryAdjustment' THEN CASE sl.`Flow` WHEN -1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END ELSE 0 END) AS N3,
                   SUM(CASE WHEN sl.`RefType` = 'InventoryAdjustment'
                            THEN CASE sl.`Flow` WHEN -1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END * COALESCE(sl.`UnitCost`, 0) ELSE 0 END) AS Amount
            FROM `TblStockLedger` sl
            INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId` AND w.`BranchId` IN @Branches
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblInvoiceMaster` m ON sl.`RefType` = 'Invoice' AND m.`Id` = sl.`RefTrId`
            LEFT JOIN `TblCreditNoteMaster` n ON sl.`RefType` = 'CreditNote' AND n.`Id` = sl.`RefTrId`
            WHERE sl.`TranDate` >= @From AND sl.`TranDate` < @To
              AND (EXISTS (SELECT 1 FROM `TblMenuItemRecipe` r WHERE r.`IngredientItemId` = sl.`ItemId`)
                   OR EXISTS (SELECT 1 FROM `TblPosMenuItem` pm WHERE pm.`ItemId` = sl.`ItemId`))
            GROUP BY i.`ItemId`, i.`ItemName`, u.`Name`
            HAVING N1 <> 0 OR N2 <> 0 OR N3 <> 0
            ORDER BY i.`ItemName`;
            """, p)).ToList();
        // Example: N1 10, N2 2 and N3 -1 give Qty 12, N4 11 and Total -8.3.
        foreach (var r in rows)
        {
            r.Qty = r.N1 + r.N2;          // consumed
            r.N4 = r.Qty + r.N3;          // used = consumed + adjusted
            r.Total = r.Qty != 0 ? Math.Round(r.N3 * 100m / r.Qty, 1) : 0m;   // adjustments as % of consumption
        }
        return rows;
    }
}
