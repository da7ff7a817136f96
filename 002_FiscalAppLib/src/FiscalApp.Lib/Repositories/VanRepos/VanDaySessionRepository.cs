/*
 * Manages a van's working-day sessions: opening one, closing it with a cash reconciliation,
 * reopening a closed one, and reporting on its sales, payments and returns. A session row is open
 * while Status is 1 and closed when Status is 2. The sequence is GetActiveSessionAsync or
 * OpenSessionAsync to start a day, CloseSessionAsync to end it, then optionally
 * ReopenSessionAsync, which only works on the van's latest business day. Opening, closing and
 * reopening each check their own activity right. Invoices, customer payments and credit notes are
 * tied to a session through their VanDaySessionId column, which the close and report queries
 * filter on.
 */
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.VanSaleModels;
using MySqlConnector;

namespace FiscalApp.Lib.Repositories.VanRepos
{
    public class VanDaySessionRepository : TransactionRepoBase, IVanDaySessionRepository
    {
        public VanDaySessionRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<VanDaySession?> GetActiveSessionAsync(int vanId)
        {
            // Returns the open session, or null when the van has none.
            SqlQuery = "SELECT * FROM `TblVanDaySession` WHERE `VanId` = @VanId AND `Status` = 1;";
            return await GetDataSingleAsync<VanDaySession>(SqlQuery, new { VanId = vanId });
        }

        public async Task<VanDaySession> OpenSessionAsync(int vanId, GpsLocation? location, int userId)
        {
            // Separate right from VanDayClose — who opens and who closes can differ
            await EnsureRightAsync(userId, AppActivity.TblVanDaySession, RightType.Add, "open a van day session");

            // UX pre-check only — the unique index below is the real race guard
            if (await GetActiveSessionAsync(vanId) != null)
                throw new InvalidOperationException("This van already has an open day session. Close it before opening a new one.");

            // BusinessDate = day after the van's most recent closed session (derived, not client-chosen)
            SqlQuery = "SELECT `BusinessDate` FROM `TblVanDaySession` WHERE `VanId` = @VanId AND `Status` = 2 ORDER BY `BusinessDate` DESC LIMIT 1;";
            // Only closed sessions (Status 2) count here. The newest one by BusinessDate decides
            // the next date.
            var lastClosedDate = await GetDataSingleAsync<DateTime?>(SqlQuery, new { VanId = vanId });
            // If the latest closed session is day D, the new session gets D plus one day, whatever
            // today's date is. A van with no closed session starts at today's local date,
            // DateTime.Today.
            var businessDate = lastClosedDate == null ? DateTime.Today : lastClosedDate.Value.Date.AddDays(1);

            SqlQuery = @"
INSERT INTO `TblVanDaySession`
(`VanId`, `BusinessDate`, `OpenedAt`, `OpenedByUserId`, `OpenLat`, `OpenLng`, `OpenAccuracy`, `Status`)
VALUES
(@VanId, @BusinessDate, @OpenedAt, @OpenedByUserId, @OpenLat, @OpenLng, @OpenAccuracy, 1);
SELECT LAST_INSERT_ID();";

            try
            {
                // The batch's trailing SELECT LAST_INSERT_ID() returns the new row's Id as the
                // scalar result. A null location writes nulls into all three open coordinates.
                // OpenedAt is stored in UTC, while BusinessDate comes from local dates.
                var id = await ExecuteScalarAsync<int>(SqlQuery, new
                {
                    VanId = vanId,
                    BusinessDate = businessDate,
                    OpenedAt = DateTime.UtcNow,
                    OpenedByUserId = userId,
                    OpenLat = location?.Lat,
                    OpenLng = location?.Lng,
                    OpenAccuracy = location?.Accuracy
                });
                SqlQuery = "SELECT * FROM `TblVanDaySession` WHERE `Id` = @Id;";
                // The row is read back so the caller receives its database-side values as well,
                // such as column defaults.
                return await GetDataSingleAsync<VanDaySession>(SqlQuery, new { Id = id })
                       ?? throw new InvalidOperationException("Failed to load newly opened session.");
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                // MySQL error 1062 is a duplicate-key violation, raised when a concurrent call
                // inserted the open session first. Any other MySqlException propagates unchanged.
                throw new InvalidOperationException("This van already has an open day session (concurrent open detected). Refresh and try again.");
            }
        }

        public async Task<bool> CloseSessionAsync(int sessionId, GpsLocation? location, decimal cashCollected, string? note, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.TblVanDayClose, RightType.Add, "close a van day session");

            // Filtering on Status 1 makes closing an already closed or unknown session throw
            // instead of updating it again.
            SqlQuery = "SELECT * FROM `TblVanDaySession` WHERE `Id` = @Id AND `Status` = 1;";
            var sess = await GetDataSingleAsync<VanDaySession>(SqlQuery, new { Id = sessionId });
            if (sess == null) throw new InvalidOperationException("Session not found or already closed.");

            // expected cash = cash-mode invoice totals still open for this session;
            // credit invoices settle later via customer payments (IsCash = 0) so never count as cash
            SqlQuery = @"
SELECT COALESCE(SUM(im.`TotalAmountWithTax`), 0)
FROM `TblInvoiceMaster` im
INNER JOIN `TblPaymentMode` pm ON im.`PayModeId` = pm.`Id`
WHERE im.`VanDaySessionId` = @SessionId AND im.`Status` = @OpenStatus AND pm.`IsCash` = 1;";
            // Only invoices still in InvoiceStatus.Open are counted, so invoices in any other
            // status drop out of the expected cash.
            var expected = await ExecuteScalarAsync<decimal>(SqlQuery, new { SessionId = sessionId, OpenStatus = (int)InvoiceStatus.Open });

            // A positive variance means more cash was handed in than expected. For example,
            // collecting 950 against an expected 1000 stores a variance of -50.
            var variance = cashCollected - expected;

            SqlQuery = @"
UPDATE `TblVanDaySession` SET
    `ClosedAt` = @ClosedAt, `ClosedByUserId` = @ClosedByUserId,
    `CloseLat` = @CloseLat, `CloseLng` = @CloseLng, `CloseAccuracy` = @CloseAccuracy,
    `Status` = 2, `CashExpected` = @CashExpected, `CashCollected` = @CashCollected,
    `CashVariance` = @CashVariance, `Note` = @Note
WHERE `Id` = @Id;";
            // The UPDATE filters by Id only, without re-checking Status. It returns true when a
            // row was affected.
            return await ExecuteAsync(SqlQuery, new
            {
                ClosedAt = DateTime.UtcNow,
                ClosedByUserId = userId,
                CloseLat = location?.Lat,
                CloseLng = location?.Lng,
                CloseAccuracy = location?.Accuracy,
                CashExpected = expected,
                CashCollected = cashCollected,
                CashVariance = variance,
                Note = note,
                Id = sessionId
            }) > 0;
        }

        public async Task<bool> ReopenSessionAsync(int sessionId, string reason, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.TblVanDayReopen, RightType.Add, "reopen a van day session");

            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("A reason is required to reopen a day.");

            // Only a closed session (Status 2) can be reopened. Missing or open sessions throw.
            SqlQuery = "SELECT * FROM `TblVanDaySession` WHERE `Id` = @Id AND `Status` = 2;";
            var sess = await GetDataSingleAsync<VanDaySession>(SqlQuery, new { Id = sessionId })
                       ?? throw new InvalidOperationException("Session not found or is not currently closed.");

            // guard: refuse if a later-dated session already exists for this van
            SqlQuery = "SELECT COUNT(*) FROM `TblVanDaySession` WHERE `VanId` = @VanId AND `BusinessDate` > @BusinessDate;";
            // Any session for the same van with a later BusinessDate blocks the reopen, whether
            // that session is open or closed. In practice only the van's most recent business day
            // can be reopened.
            var later = await ExecuteScalarAsync<int>(SqlQuery, new { sess.VanId, sess.BusinessDate });
            if (later > 0)
                throw new InvalidOperationException("Cannot reopen — a later business day already exists for this van.");

            // The close details are cleared and ReopenCount is incremented. CashExpected is not in
            // the reset list, so it keeps its last value until the next close overwrites it.
            SqlQuery = @"
UPDATE `TblVanDaySession` SET
    `Status` = 1, `ClosedAt` = NULL, `ClosedByUserId` = NULL,
    `CloseLat` = NULL, `CloseLng` = NULL, `CloseAccuracy` = NULL,
    `CashCollected` = NULL, `CashVariance` = NULL,
    `ReopenCount` = `ReopenCount` + 1,
    `LastReopenReason` = @Reason, `LastReopenedByUserId` = @UserId, `LastReopenedAt` = UTC_TIMESTAMP()
WHERE `Id` = @Id;";
            var rows = await ExecuteAsync(SqlQuery, new { Reason = reason, UserId = userId, Id = sessionId });
            // explicit standalone audit row
            await Helpers.ActivityLogHelper.LogStandaloneAsync(tenantContext, "VanDaySession", sessionId, "Reopened",
                "Day reopened. Reason: " + reason, userId);
            return rows > 0;
        }

        public async Task<VanDailyReport?> GetDailyReportAsync(int sessionId)
        {
            // session + van info
            SqlQuery = @"
SELECT s.*, v.`VanName`, v.`VanCode`
FROM `TblVanDaySession` s
INNER JOIN `TblVan` v ON s.`VanId` = v.`Id`
WHERE s.`Id` = @SessionId;";
            // A null result, meaning an unknown session id or a van row missing from the join,
            // makes the whole report null.
            var sessionRow = await GetDataSingleAsync<VanDaySessionWithVanInfo>(SqlQuery, new { SessionId = sessionId });
            if (sessionRow == null) return null;

            // Only open-status invoices count. Invoices with InvoiceMode 1 add to the Cash total
            // and those with mode 2 add to the Credit total. This split uses the invoice's mode,
            // not the payment-mode IsCash flag that CloseSessionAsync uses.
            SqlQuery = @"
SELECT COUNT(*), COALESCE(SUM(`TotalAmountWithTax`), 0),
       COALESCE(SUM(CASE WHEN `InvoiceMode` = 1 THEN `TotalAmountWithTax` ELSE 0 END), 0),
       COALESCE(SUM(CASE WHEN `InvoiceMode` = 2 THEN `TotalAmountWithTax` ELSE 0 END), 0),
       COALESCE(SUM(`TotalTaxAmount`), 0)
FROM `TblInvoiceMaster`
WHERE `VanDaySessionId` = @SessionId AND `Status` = @OpenStatus;";
            // The selected columns are unnamed, so Dapper fills the value tuple by position. The
            // order of the SELECT list must match the order of the tuple's fields.
            var salesRow = await GetDataSingleAsync<(int Count, decimal Total, decimal Cash, decimal Credit, decimal Tax)>(
                SqlQuery, new { SessionId = sessionId, OpenStatus = (int)InvoiceStatus.Open });

            SqlQuery = @"
SELECT COUNT(*), COALESCE(SUM(`AmountReceived`), 0)
FROM `TblCustomerPaymentMaster`
WHERE `VanDaySessionId` = @SessionId AND `Status` <> 3 /* Cancelled */;";
            var paymentsRow = await GetDataSingleAsync<(int Count, decimal Total)>(SqlQuery, new { SessionId = sessionId });

            // Credit notes in every status except InvoiceStatus.Void count as returns.
            SqlQuery = @"
SELECT COUNT(*), COALESCE(SUM(cn.`TotalAmountWithTax`), 0)
FROM `TblCreditNoteMaster` cn
WHERE cn.`VanDaySessionId` = @SessionId AND cn.`Status` != @Void;";
            var returnsRow = await GetDataSingleAsync<(int Count, decimal Total)>(
                SqlQuery, new { SessionId = sessionId, Void = (int)InvoiceStatus.Void });

            // VanName and VanCode are copied from the joined session row. Session holds that same
            // row, typed as a VanDaySession.
            return new VanDailyReport
            {
                Session = sessionRow,
                VanName = sessionRow.VanName,
                VanCode = sessionRow.VanCode,
                SalesCount = salesRow.Count,
                TotalSales = salesRow.Total,
                CashSales = salesRow.Cash,
                CreditSales = salesRow.Credit,
                TotalTax = salesRow.Tax,
                PaymentsCount = paymentsRow.Count,
                TotalPaymentsCollected = paymentsRow.Total,
                ReturnsCount = returnsRow.Count,
                TotalReturns = returnsRow.Total
            };
        }

        public async Task<IEnumerable<VanDaySession>> GetByVanIdAsync(int vanId)
        {
            // Returns at most the 90 sessions with the latest business dates, newest first.
            SqlQuery = @"
SELECT * FROM `TblVanDaySession`
WHERE `VanId` = @VanId
ORDER BY `BusinessDate` DESC
LIMIT 90;";
            return await GetDataListAsync<VanDaySession>(SqlQuery, new { VanId = vanId });
        }

        // row type for the report query (session columns + joined van info)
        private class VanDaySessionWithVanInfo : VanDaySession
        {
            public string VanName { get; set; } = "";
            public string VanCode { get; set; } = "";
        }
    }
}
