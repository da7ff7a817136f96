/*
 * Builds the vendor-side report lists (purchases by vendor and by item, bill details, vendor
 * credit details and payments made) by running SQL through the base repository's GetDataListAsync
 * and finishing totals, shares and status text in memory. The shared MasterFilter fragment,
 * optionally extended by LineFilter, is paired with the parameter object from Params, so the SQL
 * and the parameter names must stay in step. Purchase queries use the confirmed bill statuses, and
 * return queries use the confirmed and applied vendor credit statuses. Every public method returns
 * an empty list without querying when no branch ids are given.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo
{
    /// <summary>
    /// The vendor mirror image of the receivables report repository. Reads the confirmed
    /// bill, vendor credit and vendor payment tables, keyed by <c>VendorId</c>.
    ///
    /// <para>Two things are reversed compared with sales:</para>
    /// <list type="bullet">
    /// <item><description>A bill <i>increases</i> what we owe; a vendor credit note (an acceptance)
    /// <i>reduces</i> it. So bill amounts are kept as a positive <c>Amount</c> here.</description></item>
    /// <item><description>Money is paid <i>out</i>, so the settlements are vendor payments, and
    /// "collected" becomes <c>Paid</c>.</description></item>
    /// </list>
    ///
    /// <para>Purchases and returns stay as positive amounts and are netted in code.</para>
    /// </summary>
    public class PayablesReportRepository : PartyBalanceReportRepository, IPayablesReportRepository
    {
        /// <summary>
        /// Describes the vendor tables, columns and status values to the base class through the
        /// Side override. Bills count only when confirmed, the payable control account is a credit
        /// account (ControlAccountIsDebit is false), and OpenDocFilter adds nothing.
        /// </summary>
        private static readonly PartySide VendorSide = new PartySide(
            PartyColumn: "VendorId",
            DocTable: "TblBillMaster",
            DocLabel: "Bill",
            DocStatuses: [(int)BillStatus.Confirmed],
            PaymentMasterTable: "TblVendorPaymentMaster",
            PaymentDetailTable: "TblVendorPaymentDetail",
            PaymentDetailDocColumn: "BillId",
            PaymentConfirmedStatus: (int)PaymentStatus.Confirmed,
            OpeningTable: "TblVendorOpeningBalance",
            OpeningActiveStatus: (int)OpeningBalanceKind.PayablesOpening,
            CreditTable: "TblVendorCredit",
            CreditNoteTable: "TblVendorCreditMaster",
            CreditNoteLabel: "Vendor Credit",
            CreditNoteSource: (int)VendorCreditSourceType.VendorCredit,
            OverPaymentSource: (int)VendorCreditSourceType.OverPayment,
            RefundTable: "TblVendorCreditRefund",
            RefundConfirmedStatus: (int)VendorCreditRefundKind.RefundReceived,
            ControlAccountColumn: "AccIdPayable",
            ControlAccountIsDebit: false,
            PdcTable: "TblPDCPayment",
            PdcClearedAccountColumn: "ClearedFromAccId",
            OpenDocFilter: string.Empty);

        private const string MasterFilter = """
            m.`Status` IN @Statuses
              AND m.`BranchId` IN @BranchIds
              AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
              AND (@PartyId IS NULL OR m.`VendorId` = @PartyId)
            """;

        /// <summary>
        /// Starts with a blank line and AND, so it is only valid appended after MasterFilter. It
        /// needs detail alias d and item alias i in scope, and each null filter value switches its
        /// condition off.
        /// </summary>
        private const string LineFilter = """

              AND (@ItemId IS NULL OR d.`ItemId` = @ItemId)
              AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
              AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)
            """;

        private static readonly int[] PurchaseBillStatuses =
        [(int)BillStatus.Confirmed];

        /// <summary>
        /// Credits count as returns once confirmed, and they still count after being partly or
        /// fully applied to bills.
        /// </summary>
        private static readonly int[] ReturnVendorCreditStatuses =
        [
            (int)VendorCreditStatus.Confirmed,
            (int)VendorCreditStatus.PartiallyApplied,
            (int)VendorCreditStatus.FullyApplied
        ];

        public PayablesReportRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        protected override PartySide Side => VendorSide;

        /// <summary>
        /// Builds the Dapper parameter object whose property names match the @ names in
        /// MasterFilter and LineFilter. Dapper expands the Statuses and BranchIds lists into the IN
        /// clauses. Time parts of the filter dates are dropped, so the whole last day is covered.
        /// </summary>
        private static object Params(PartyReportFilter f, List<int> branchIds, int[] statuses) => new
        {
            Statuses = statuses,
            BranchIds = branchIds,
            FromDate = f.FromDate.Date,
            ToDateExclusive = f.ToDate.Date.AddDays(1),
            f.PartyId,
            f.ItemId,
            f.CategoryId,
            f.SubCategoryId
        };

        // ---------------------------------------------------------- purchases by vendor

        public async Task<List<SalesByGroupRow>> GetPurchasesByVendorAsync(PartyReportFilter filter, List<int> branchIds)
        {
            // Returns an empty list without querying when there are no branches, so the IN
            // @BranchIds clause never receives an empty list.
            if (!branchIds.Any()) return [];

            // Multiplies each bill's totals by its ExchangeRate, so sums across bills in different
            // currencies are on one scale. Vendor names and codes are read from TblClient through
            // VendorId.
            var billSql = """
                SELECT m.`VendorId` AS GroupId, g.`ClientCode` AS GroupCode, g.`ClientName` AS GroupName,
                       COUNT(*) AS InvoiceCount,
                       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Sales,
                       SUM(m.`TotalTaxAmount` * m.`ExchangeRate`) AS Tax,
                       SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`) AS SalesWithTax
                FROM `TblBillMaster` m
                INNER JOIN `TblClient` g ON g.`Id` = m.`VendorId`
                WHERE {0}
                GROUP BY m.`VendorId`, g.`ClientCode`, g.`ClientName`;
                """.Replace("{0}", MasterFilter);

            // Only the taxable amount of each credit is summed, into Returns, to match the taxable
            // Sales figure of the bill query.
            var creditSql = """
                SELECT m.`VendorId` AS GroupId, g.`ClientCode` AS GroupCode, g.`ClientName` AS GroupName,
                       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Returns
                FROM `TblVendorCreditMaster` m
                INNER JOIN `TblClient` g ON g.`Id` = m.`VendorId`
                WHERE {0}
                GROUP BY m.`VendorId`, g.`ClientCode`, g.`ClientName`;
                """.Replace("{0}", MasterFilter);

            var bills = await GetDataListAsync<SalesByGroupRow>(billSql,
                Params(filter, branchIds, PurchaseBillStatuses));
            var credits = await GetDataListAsync<SalesByGroupRow>(creditSql,
                Params(filter, branchIds, ReturnVendorCreditStatuses));

            // GroupId is unique here because the bill query groups by VendorId.
            var purchases = bills.ToDictionary(r => r.GroupId);
            // A vendor with nothing but acceptances in the period still gets a row
            foreach (var credit in credits)
            {
                if (purchases.TryGetValue(credit.GroupId, out var existing))
                {
                    // Returns has one value per vendor because the credit query is also grouped by
                    // vendor, so assigning is enough.
                    existing.Returns = credit.Returns;
                }
                else
                {
                    purchases[credit.GroupId] = new SalesByGroupRow
                    {
                        GroupId = credit.GroupId,
                        GroupCode = credit.GroupCode,
                        GroupName = credit.GroupName,
                        Returns = credit.Returns
                    };
                }
            }

            foreach (var row in purchases.Values)
            {
                // Bills of 1,000 and credits of 150 give NetSales of 850. A vendor with only
                // credits gets a negative value.
                row.NetSales = row.Sales - row.Returns;
            }

            var grandTotal = purchases.Values.Sum(r => r.NetSales);
            foreach (var row in purchases.Values)
            {
                // A vendor netting 850 out of a grand total of 3,400 gets 25.00. When the net
                // total is zero, every share is 0 rather than a division by zero.
                row.SharePercent = grandTotal != 0 ? Math.Round(row.NetSales / grandTotal * 100, 2) : 0;
            }

            // Largest net purchases come first, and ties are sorted by vendor name.
            return purchases.Values.OrderByDescending(r => r.NetSales).ThenBy(r => r.GroupName).ToList();
        }
        /// <summary>
        /// Purchases and acceptances split by item.
        /// </summary>
        public async Task<List<SalesByItemRow>> GetPurchasesByItemAsync(PartyReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any()) return [];

            // Converts each line quantity to base units by the Pack of the unit used on the line:
            // 3 boxes with Pack 12 count as 36. COALESCE treats a unit with no TblItemUnit row as
            // 1. Category is optional through the left join, but an item without a matching base
            // unit row drops out.
            var billSql = """
                SELECT d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
                       SUM(d.`Qty` * COALESCE(iu.`Pack`, 1)) AS Qty,
                       SUM(d.`LineTaxableAmount` * m.`ExchangeRate`) AS Amount
                FROM `TblBillDetail` d
                INNER JOIN `TblBillMaster` m ON m.`Id` = d.`BillId`
                INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
                LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
                INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
                LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
                WHERE {0}
                GROUP BY d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`;
                """.Replace("{0}", MasterFilter + LineFilter);

            // Mirrors the bill query on vendor credit lines, with the same unit conversion and the
            // same filters, so both sides can be merged per ItemId.
            var creditSql = """
                SELECT d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
                       SUM(d.`Qty` * COALESCE(iu.`Pack`, 1)) AS Qty,
                       SUM(d.`LineTaxableAmount` * m.`ExchangeRate`) AS Amount
                FROM `TblVendorCreditDetail` d
                INNER JOIN `TblVendorCreditMaster` m ON m.`Id` = d.`VendorCreditId`
                INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
                LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
                INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
                LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
                WHERE {0}
                GROUP BY d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`;
                """.Replace("{0}", MasterFilter + LineFilter);

            var purchases = await GetDataListAsync<ItemAggregate>(billSql,
                Params(filter, branchIds, PurchaseBillStatuses));
            var credits = await GetDataListAsync<ItemAggregate>(creditSql,
                Params(filter, branchIds, ReturnVendorCreditStatuses));

            // Keyed by ItemId, so an item bought and returned in the period ends up in one row.
            var rows = new Dictionary<int, SalesByItemRow>();

            // Returns the existing row for the item, or creates and stores one from the
            // aggregate's descriptive columns. An item seen only in credits still gets a row.
            static SalesByItemRow Row(ItemAggregate a, ref Dictionary<int, SalesByItemRow> rows)
            {
                if (!rows.TryGetValue(a.ItemId, out var row))
                {
                    row = new SalesByItemRow
                    {
                        ItemId = a.ItemId,
                        ItemCode = a.ItemCode,
                        ItemName = a.ItemName ?? string.Empty,
                        CategoryName = a.CategoryName,
                        BaseUnitCode = a.BaseUnitCode
                    };
                    rows[a.ItemId] = row;
                }
                return row;
            }

            foreach (var a in purchases)
            {
                var row = Row(a, ref rows);
                // Each item appears once per query because of the GROUP BY, so plain assignment is
                // used rather than adding.
                row.QtySold = a.Qty;
                row.Sales = a.Amount;
            }

            foreach (var a in credits)
            {
                var row = Row(a, ref rows);
                row.QtyReturned = a.Qty;
                row.Returns = a.Amount;
            }

            foreach (var row in rows.Values)
            {
                // Uses gross purchases, not net: 1,000 over 36 units gives 27.7778. An item with
                // only returns gets 0.
                row.AveragePrice = row.QtySold != 0 ? Math.Round(row.Sales / row.QtySold, 4) : 0;
                row.NetQty = row.QtySold - row.QtyReturned;
                row.NetSales = row.Sales - row.Returns;
            }

            var grandTotal = rows.Values.Sum(r => r.NetSales);
            foreach (var row in rows.Values)
            {
                row.SharePercent = grandTotal != 0 ? Math.Round(row.NetSales / grandTotal * 100, 2) : 0;
            }

            // Sorted by net purchase amount, largest first, then by item name.
            return rows.Values.OrderByDescending(r => r.NetSales).ThenBy(r => r.ItemName).ToList();
        }
        /// <summary>
        /// One item's aggregated quantity and amount
        /// </summary>
        private class ItemAggregate
        {
            /// <summary>
            /// Filled by Dapper from the matching column names and aliases of the two item queries.
            /// </summary>
            public int ItemId { get; set; }
            public string? ItemCode { get; set; }
            public string? ItemName { get; set; }
            public string? CategoryName { get; set; }
            public string? BaseUnitCode { get; set; }
            /// <summary>
            /// Already in base units, because the SQL multiplies by the unit's Pack.
            /// </summary>
            public decimal Qty { get; set; }
            public decimal Amount { get; set; }
        }

        public async Task<List<InvoiceDetailsRow>> GetBillDetailsAsync(PartyReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any()) return [];

            // The paid subquery adds up PayAmount per bill over confirmed vendor payments only,
            // then converts it with the bill's ExchangeRate. When all three item filters are null,
            // every bill passes. Otherwise a bill is listed only if at least one of its lines
            // matches, and its full totals are still shown. Vendor names go into the CustomerName
            // column of the shared row type.
            var sql = $"""
                SELECT m.`Id` AS InvoiceId, m.`FullVchNo`, m.`VchDateTime`, m.`DueDate`,
                       c.`ClientName` AS CustomerName, b.`Name` AS BranchName,
                       m.`Status`, m.`PaymentStatus`, cur.`Code` AS CurrencyCode,
                       m.`TotalTaxableAmount` * m.`ExchangeRate` AS Sales,
                       m.`TotalTaxAmount` * m.`ExchangeRate` AS Tax,
                       m.`TotalAmountWithTax` * m.`ExchangeRate` AS Total,
                       COALESCE(paid.`Amount`, 0) * m.`ExchangeRate` AS Paid
                FROM `TblBillMaster` m
                INNER JOIN `TblClient` c ON c.`Id` = m.`VendorId`
                INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
                INNER JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`
                LEFT JOIN (
                    SELECT d.`BillId`, SUM(d.`PayAmount`) AS Amount
                    FROM `TblVendorPaymentDetail` d
                    INNER JOIN `TblVendorPaymentMaster` p ON p.`Id` = d.`PaymentId`
                    WHERE d.`BillId` IS NOT NULL AND p.`Status` = {(int)PaymentStatus.Confirmed}
                    GROUP BY d.`BillId`
                ) paid ON paid.`BillId` = m.`Id`
                WHERE {MasterFilter}
                  AND (@ItemId IS NULL AND @CategoryId IS NULL AND @SubCategoryId IS NULL OR EXISTS (
                        SELECT 1 FROM `TblBillDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
                        WHERE d.`BillId` = m.`Id` {LineFilter}))
                ORDER BY m.`VchDateTime`, m.`Id`;
                """;

            var rows = (await GetDataListAsync<InvoiceDetailsRow>(sql,
                    Params(filter, branchIds, PurchaseBillStatuses))).ToList();

            // Read once, so every row is aged against the same day.
            var today = DateTime.Today;
            foreach (var row in rows)
            {
                // Clamped at zero, so a bill of 500 with 520 paid shows 0 due rather than -20.
                row.BalanceDue = Math.Max(0, row.Total - row.Paid);
                // Counts whole days past the due date, and only for bills still owing. A bill due
                // five days before today with money outstanding shows 5, and a bill without a due
                // date shows 0.
                row.DaysOverdue = row.BalanceDue > 0 && row.DueDate.HasValue && row.DueDate.Value.Date < today
                    ? (today - row.DueDate.Value.Date).Days
                    : 0;
                // Checked in order, so an overdue bill with some payment shows Overdue, not
                // Partially Paid. Total 500 and Paid 200 before the due date gives Partially Paid.
                row.StatusText = row.BalanceDue <= 0
                    ? "Paid"
                    : row.DaysOverdue > 0
                        ? "Overdue"
                        : row.Paid > 0
                            ? "Partially Paid"
                            : "Unpaid";
            }

            return rows;
        }
        public async Task<List<SalesReturnRow>> GetVendorCreditDetailsAsync(PartyReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any()) return [];

            // Repeats the LineFilter conditions inline with the same detail alias d and item alias
            // i. InvoiceNo is null when the credit has no source bill, through the left join.
            // Balance is the remaining unapplied amount converted with the credit's ExchangeRate.
            const string sql = $"""
                SELECT m.`Id` AS CreditNoteId, m.`FullVchNo`, m.`VchDateTime`, c.`ClientName` AS CustomerName,
                       bill.`FullVchNo` AS InvoiceNo, b.`Name` AS BranchName, m.`Reason`, m.`Status`,
                       m.`TotalTaxableAmount` * m.`ExchangeRate` AS Amount,
                       m.`TotalTaxAmount` * m.`ExchangeRate` AS Tax,
                       m.`TotalAmountWithTax` * m.`ExchangeRate` AS Total,
                       m.`RemainingAmount` * m.`ExchangeRate` AS Balance
                FROM `TblVendorCreditMaster` m
                INNER JOIN `TblClient` c ON c.`Id` = m.`VendorId`
                INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
                LEFT JOIN `TblBillMaster` bill ON bill.`Id` = m.`SourceBillId`
                WHERE {MasterFilter}
                  AND (@ItemId IS NULL AND @CategoryId IS NULL AND @SubCategoryId IS NULL OR EXISTS (
                        SELECT 1 FROM `TblVendorCreditDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
                        WHERE d.`VendorCreditId` = m.`Id` 
                  AND (@ItemId IS NULL OR d.`ItemId` = @ItemId)
                  AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
                  AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)))
                ORDER BY m.`VchDateTime`, m.`Id`;
                """;

            var rows = (await GetDataListAsync<SalesReturnRow>(sql,
                    Params(filter, branchIds, ReturnVendorCreditStatuses))).ToList();

            foreach (var row in rows)
            {
                // Only PartiallyApplied gets spaced wording. Every other status uses the enum
                // member name, and a value without a named member shows as its number.
                row.StatusText = row.Status == (int)VendorCreditStatus.PartiallyApplied
                    ? "Partially Applied"
                    : ((VendorCreditStatus)row.Status).ToString();
            }

            return rows;
        }

        /// <summary>
        /// Payments made to vendors. <c>AmountApplied</c> is what reduced vendor balances; unused is
        /// on-account credit waiting to be applied to a later bill.
        /// </summary>
        public async Task<List<PaymentReceivedRow>> GetPaymentsMadeAsync(PartyReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any()) return [];

            // Reuses the receivables row type: AmountReceived holds the amount paid, and
            // DepositAccName holds the account paid from. A missing payment mode or account leaves
            // its name null through the left joins. Only status, branch, date range and vendor
            // narrow the list, and the item and category fields of the filter play no part.
            const string sql = """
                SELECT p.`Id` AS PaymentId, p.`FullVchNo`, p.`VchDateTime`, c.`ClientName` AS CustomerName, b.`Name` AS BranchName,
                       pm.`ModeName` AS PayModeName, acc.`AccName` AS DepositAccName, cur.`Code` AS CurrencyCode,
                       p.`AmountPaid` * p.`ExchangeRate` AS AmountReceived,
                       p.`AmountAdjusted` * p.`ExchangeRate` AS AmountApplied,
                       p.`ExcessAmount` * p.`ExchangeRate` AS Unused,
                       p.`Note`
                FROM `TblVendorPaymentMaster` p
                INNER JOIN `TblClient` c ON c.`Id` = p.`VendorId`
                INNER JOIN `TblBranch` b ON b.`Id` = p.`BranchId`
                INNER JOIN `TblCurrency` cur ON cur.`Id` = p.`CurrencyId`
                LEFT JOIN `TblPaymentMode` pm ON pm.`Id` = p.`PayModeId`
                LEFT JOIN `TblAccount` acc ON acc.`Id` = p.`PaidFromAccId`
                WHERE p.`Status` = @Confirmed
                  AND p.`BranchId` IN @BranchIds
                  AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
                  AND (@PartyId IS NULL OR p.`VendorId` = @PartyId)
                ORDER BY p.`VchDateTime`, p.`Id`;
                """;

            // Builds its own parameter object instead of calling Params, because the SQL uses a
            // single @Confirmed value rather than a status list. The dates are trimmed the same
            // way as in Params.
            var rows = await GetDataListAsync<PaymentReceivedRow>(sql,
                new
                {
                    Confirmed = (int)PaymentStatus.Confirmed,
                    BranchIds = branchIds,
                    FromDate = filter.FromDate.Date,
                    ToDateExclusive = filter.ToDate.Date.AddDays(1),
                    filter.PartyId
                });

            return rows.ToList();
        }
    }
}
