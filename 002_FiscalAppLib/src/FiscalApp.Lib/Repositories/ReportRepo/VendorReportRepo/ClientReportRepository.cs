/*
 * Builds vendor reports for the current tenant by running SQL through the base class's
 * GetDataSingleAsync and GetDataListAsync helpers. The ledger starts from an opening payable sum
 * and adds dated journal rows to keep a running balance. Pending bills and the balance summary
 * both take a posted bill's outstanding amount as its total minus payment allocations from
 * payments that are not cancelled, then age it against today's date in C#. Payment history is a
 * single filtered query. The methods share no state other than the tenant context given to the
 * base constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.VendorReportRepo
{
    public class ClientReportRepository : MasterBase, IVendorReportRepository
    {
        public ClientReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Returns an opening-balance row followed by one row per journal entry on the payable
        /// account, so the last row's RunningBalance is the balance at toDate.
        /// </summary>
        public async Task<List<VendorLedgerRow>> GetVendorLedgerAsync(int vendorId, DateTime fromDate, DateTime toDate)
        {
            // Takes the payable account from the preference row with Id 1 and sums credits minus
            // debits before fromDate. COALESCE yields 0 when the vendor has no earlier entries,
            // and a positive result means money is owed to the vendor.
            const string openingSql = @"
SELECT COALESCE(SUM(je.`CrAmount`) - SUM(je.`DrAmount`), 0)
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` p ON p.`Id` = 1
WHERE je.`AccId` = p.`AccIdPayable` AND je.`ClientId` = @VendorId AND je.`TranDate` < @FromDate;";
            var openingBalance = await GetDataSingleAsync<decimal>(openingSql, new { VendorId = vendorId, FromDate = fromDate });

            const string rowsSql = @"
SELECT je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`DrAmount`, je.`CrAmount`, je.`Narration`
FROM `TblJournalEntry` je
INNER JOIN `TblPreference` p ON p.`Id` = 1
WHERE je.`AccId` = p.`AccIdPayable` AND je.`ClientId` = @VendorId
  AND je.`TranDate` BETWEEN @FromDate AND @ToDate
ORDER BY je.`TranDate` ASC, je.`Id` ASC;";
            // The tuple is filled by column position, so the SELECT column order must match the
            // tuple's element order.
            var rows = (await GetDataListAsync<(DateTime TranDate, string RefType, int RefTrId, decimal DrAmount, decimal CrAmount, string Narration)>(
                rowsSql, new { VendorId = vendorId, FromDate = fromDate, ToDate = toDate })).ToList();

            var result = new List<VendorLedgerRow>
            {
                new VendorLedgerRow
                {
                    // The synthetic row is dated one day before fromDate and splits the signed
                    // balance into one side. For example, an opening balance of -150 gives
                    // DrAmount 150, CrAmount 0 and RunningBalance -150.
                    TranDate = fromDate.AddDays(-1), RefType = "OpeningBalance", FullVchNo = "Opening Balance",
                    CrAmount = openingBalance > 0 ? openingBalance : 0, DrAmount = openingBalance < 0 ? -openingBalance : 0,
                    RunningBalance = openingBalance
                }
            };

            var runningBalance = openingBalance;
            foreach (var row in rows)
            {
                // Each Bill, VendorPayment or VendorCreditRefund row runs its own lookup on the
                // matching master table. Any other RefType gets a label built from the type and
                // id, such as "Journal #42".
                string fullVchNo = row.RefType switch
                {
                    "Bill" => await GetDataSingleAsync<string>("SELECT `FullVchNo` FROM `TblBillMaster` WHERE `Id` = @Id;", new { Id = row.RefTrId }),
                    "VendorPayment" => await GetDataSingleAsync<string>("SELECT `FullVchNo` FROM `TblVendorPaymentMaster` WHERE `Id` = @Id;", new { Id = row.RefTrId }),
                    "VendorCreditRefund" => await GetDataSingleAsync<string>("SELECT `FullVchNo` FROM `TblVendorCreditRefund` WHERE `Id` = @Id;", new { Id = row.RefTrId }),
                    _ => $"{row.RefType} #{row.RefTrId}"
                };

                // Credits raise the balance and debits lower it, matching the opening sum. For
                // example, 500 plus a row with Cr 200 and Dr 0 gives 700.
                runningBalance += (row.CrAmount - row.DrAmount);
                result.Add(new VendorLedgerRow
                {
                    TranDate = row.TranDate, RefType = row.RefType, FullVchNo = fullVchNo,
                    DrAmount = row.DrAmount, CrAmount = row.CrAmount, RunningBalance = runningBalance, Narration = row.Narration
                });
            }
            return result;
        }

        public async Task<IEnumerable<PendingBillRow>> GetPendingBillsAsync(int? vendorId)
        {
            // Payments with status 3 are left out of the paid sum. Bills whose remaining amount is
            // zero or less are excluded, and the earliest due bills come first.
            const string sql = @"
SELECT b.`VendorId`, c.`ClientName` AS VendorName, b.`FullVchNo`, b.`VchDateTime`, b.`DueDate`,
       b.`TotalAmountWithTax` AS BillAmount, COALESCE(paid.`Amount`, 0) AS PaidAmount,
       (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) AS BalanceDue
FROM `TblBillMaster` b
INNER JOIN `TblClient` c ON b.`VendorId` = c.`Id`
LEFT JOIN (
    SELECT d.`BillId`, SUM(d.`PayAmount`) AS Amount FROM `TblVendorPaymentDetail` d INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> 3 /* Cancelled */ GROUP BY d.`BillId`
) paid ON paid.`BillId` = b.`Id`
WHERE b.`Status` = @OpenStatus
  AND (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0
  AND (@VendorId IS NULL OR b.`VendorId` = @VendorId)
ORDER BY b.`DueDate` ASC, b.`VchDateTime` ASC;";
            var results = (await GetDataListAsync<PendingBillRow>(sql, new { OpenStatus = (int)DocumentStatus.Posted, VendorId = vendorId })).ToList();
            var today = DateTime.Today;
            foreach (var r in results)
            {
                // When DueDate is null, the bill date is used instead. A bill due five days from
                // now gets -5, so values of zero or less mean the bill is not yet overdue.
                r.DaysOverdue = (today - (r.DueDate ?? r.VchDateTime).Date).Days;
            }
            return results;
        }

        public async Task<IEnumerable<VendorPaymentHistoryRow>> GetPaymentHistoryAsync(DateTime fromDate, DateTime toDate, int? vendorId)
        {
            // BETWEEN includes both ends and compares full date-time values in VchDateTime.
            const string sql = @"
SELECT vp.`VendorId`, c.`ClientName` AS VendorName, vp.`FullVchNo`, vp.`VchDateTime`,
       vp.`AmountPaid`, vp.`CreditApplied`, a.`AccName` AS PaidFromAccName
FROM `TblVendorPaymentMaster` vp
INNER JOIN `TblClient` c ON vp.`VendorId` = c.`Id`
LEFT JOIN `TblAccount` a ON vp.`PaidFromAccId` = a.`Id`
WHERE vp.`Status` = @Confirmed AND vp.`VchDateTime` BETWEEN @FromDate AND @ToDate
  AND (@VendorId IS NULL OR vp.`VendorId` = @VendorId)
ORDER BY vp.`VchDateTime` DESC;";
            // The parameter named Confirmed carries the Posted status value, so only posted
            // payments are listed.
            return await GetDataListAsync<VendorPaymentHistoryRow>(sql, new
            {
                Confirmed = (int)DocumentStatus.Posted, FromDate = fromDate, ToDate = toDate, VendorId = vendorId
            });
        }

        public async Task<IEnumerable<VendorReportRow>> GetVendorBalanceSummaryAsync()
        {
            // Ages each vendor's open bills into buckets relative to today's date and adds the
            // vendor's unused credit, which is shown separately and not subtracted.
            var today = DateTime.Today;
            // Outstanding per open bill (Posted) = total - sum of non-cancelled payment allocations.
            const string billsSql = @"
SELECT b.`VendorId`, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode,
       b.`DueDate`, b.`VchDateTime`,
       (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) AS BalanceDue
FROM `TblBillMaster` b
INNER JOIN `TblClient` c ON b.`VendorId` = c.`Id`
LEFT JOIN (
    SELECT d.`BillId`, SUM(d.`PayAmount`) AS Amount
    FROM `TblVendorPaymentDetail` d
    INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> 3 /* Cancelled */
    GROUP BY d.`BillId`
) paid ON paid.`BillId` = b.`Id`
WHERE b.`Status` = @OpenStatus
  AND (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0;";
            var rawItems = (await GetDataListAsync<(int VendorId, string VendorName, string VendorCode, DateTime? DueDate, DateTime VchDateTime, decimal BalanceDue)>(billsSql, new { OpenStatus = (int)DocumentStatus.Posted })).ToList();

            // Sums RemainingAmount per vendor over all credit rows. GROUP BY gives one row per
            // vendor, so the dictionary keys cannot collide.
            const string creditsSql = "SELECT `VendorId`, SUM(`RemainingAmount`) AS Amount FROM `TblVendorCredit` GROUP BY `VendorId`;";
            var creditsList = await GetDataListAsync<(int VendorId, decimal Amount)>(creditsSql);
            var credits = creditsList.ToDictionary(r => r.VendorId, r => r.Amount);

            // The grouping key includes the vendor's name and code so they can be copied onto the
            // row without a second lookup.
            var grouped = from i in rawItems group i by (i.VendorId, i.VendorName, i.VendorCode);
            var results = new List<VendorReportRow>();

            foreach (var g in grouped)
            {
                var row = new VendorReportRow
                {
                    VendorId = g.Key.VendorId, VendorName = g.Key.VendorName, VendorCode = g.Key.VendorCode,
                    AvailableCredit = credits.GetValueOrDefault(g.Key.VendorId, 0m)
                };
                foreach (var item in g)
                {
                    var due = item.DueDate ?? item.VchDateTime;
                    var days = (today - due.Date).Days;
                    // Days counts whole days since the due date. A bill 45 days past due goes to
                    // Days31To60, and a bill due today or later goes to Current.
                    if (days <= 0) row.Current += item.BalanceDue;
                    else if (days <= 30) row.Days1To30 += item.BalanceDue;
                    else if (days <= 60) row.Days31To60 += item.BalanceDue;
                    else if (days <= 90) row.Days61To90 += item.BalanceDue;
                    else row.Over90 += item.BalanceDue;
                }
                // The total covers only the aging buckets, so every vendor with open bills ends up
                // with a positive total.
                row.TotalOutstanding = row.Current + row.Days1To30 + row.Days31To60 + row.Days61To90 + row.Over90;
                results.Add(row);
            }

            // Surface vendors with only unused credit (no outstanding bills) too
            foreach (var kv in credits.Where(c => !results.Any(r => r.VendorId == c.Key)))
            {
                // Vendors that have credit but no open bills get a row with every bucket at zero.
                // Their name and code come from a separate query for each such vendor.
                const string meta = "SELECT `ClientName`, `ClientCode` FROM `TblClient` WHERE `Id` = @Id;";
                var m = await GetDataSingleAsync<(string ClientName, string ClientCode)>(meta, new { Id = kv.Key });
                results.Add(new VendorReportRow { VendorId = kv.Key, VendorName = m.ClientName, VendorCode = m.ClientCode, AvailableCredit = kv.Value });
            }

            // Credit-only rows have a total of 0 and therefore sort after all vendors with
            // outstanding bills.
            return results.OrderByDescending(r => r.TotalOutstanding);
        }
    }
}
