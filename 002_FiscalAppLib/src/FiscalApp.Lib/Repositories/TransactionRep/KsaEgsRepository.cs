/*
 * Loads invoices and credit notes, with their customer, currency, payment mode and item lines,
 * into EgsDocument objects for Phase 2 submission, and reads and writes the per-document rows of
 * TblEInvoiceRecord, keyed by RefType and RefTrId. AssignIcvAsync gives each document a counter
 * from one sequence shared by invoices and credit notes. GetBlockingDocumentAsync and
 * GetRetryListAsync order open work by record Id. AcquireSendLockAsync holds a per-database MySQL
 * named lock on a connection that stays open until the returned handle is disposed. Every other
 * method opens and closes its own connection.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    // The KSA (ZATCA Phase 2) e-invoicing repository: loads the documents to send and
    // keeps their submission records in TblEInvoiceRecord.
    public class KsaEgsRepository : MasterBase, IKsaEgsRepository
    {
        /// <summary>
        /// The tenant context is passed to MasterBase, and each method below gets its connection
        /// from DapperConnection.
        /// </summary>
        public KsaEgsRepository(ITenantContext tenantContext) : base(tenantContext) { }

        private const string CustomerColumns = @"
       c.`ClientCode` AS CustomerCode, c.`ClientName` AS CustomerName, c.`VatRegNo` AS CustomerVat, c.`eInvoiceType` AS CustomerEInvoiceType,
       c.`StreetName` AS CustomerStreet, c.`BuildingNo` AS CustomerBuilding, c.`District` AS CustomerDistrict, c.`PostalCode` AS CustomerPostalCode,
       c.`AdditionalNo` AS CustomerAdditionalNo, ct.`Name` AS CustomerCity, co.`Code` AS CustomerCountryCode";

        private const string CustomerJoins = @"
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN `TblCities` ct ON ct.`Id` = c.`CityId`
LEFT JOIN `TblCountries` co ON co.`Id` = c.`CountryId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`";

        /// <summary>
        /// Shared SELECT head for both line queries; the tax template aliases map onto
        /// EgsDocumentLine, and each loader appends its own FROM, joins and WHERE.
        /// </summary>
        private const string LineColumns = @"
SELECT d.`Id`, d.`LineNo`, i.`ItemName`, d.`Qty`, d.`Rate`, d.`TotalDiscount`,
       t.`Type` AS TaxType, t.`Rate` AS TaxRate, t.`Name` AS TaxName, t.`ZatcaExemptionCode`, t.`ZatcaExemptionReason`";

        /// <summary>
        /// Returns null when no header row matches; otherwise reads the header, then its lines
        /// ordered by LineNo on the same connection.
        /// </summary>
        public async Task<EgsDocument?> LoadInvoiceAsync(int invoiceId)
        {
            using var cn = DapperConnection();
            // IsPos is true when the invoice has a PosOrderId; a missing payment mode row makes
            // PayModeIsCash 1, counting as cash. Because the client join is INNER, an invoice
            // whose client row is missing also yields null.
            var doc = await cn.QuerySingleOrDefaultAsync<EgsDocument>(@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, m.`InvoiceMode`, m.`RefNumber`, m.`ExchangeRate`, cur.`Code` AS CurrencyCode,
       m.`PosOrderId` IS NOT NULL AS IsPos, IFNULL(pm.`IsCash`, 1) AS PayModeIsCash, m.`RoundOffAmount`, m.`TotalAdjustmentWithTax`,
       m.`TotalAmountWithTax`, m.`TotalTaxAmount`, m.`EInvoiceType` AS InvoiceEInvoiceType,
       c.`ClientCode` AS CustomerCode, c.`ClientName` AS CustomerName, c.`VatRegNo` AS CustomerVat, c.`eInvoiceType` AS CustomerEInvoiceType,
       c.`StreetName` AS CustomerStreet, c.`BuildingNo` AS CustomerBuilding, c.`District` AS CustomerDistrict, c.`PostalCode` AS CustomerPostalCode,
       c.`AdditionalNo` AS CustomerAdditionalNo, ct.`Name` AS CustomerCity, co.`Code` AS CustomerCountryCode
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN `TblCities` ct ON ct.`Id` = c.`CityId`
LEFT JOIN `TblCountries` co ON co.`Id` = c.`CountryId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`
LEFT JOIN `TblPaymentMode` pm ON pm.`Id` = m.`PayModeId`
WHERE m.`Id` = @Id;", new { Id = invoiceId });
            if (doc == null) return null;
            // RefType is set here, not read from SQL, and must match the 'Invoice' literal the
            // record queries join on.
            doc.RefType = "Invoice";
            // The INNER joins to item and tax template drop any detail line whose item or tax row
            // is missing.
            doc.Lines = (await cn.QueryAsync<EgsDocumentLine>($@"{LineColumns}
FROM `TblInvoiceDetail` d
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
INNER JOIN `TblTaxTemplate` t ON t.`Id` = d.`TaxId`
WHERE d.`InvoiceId` = @Id ORDER BY d.`LineNo`;", new { Id = invoiceId })).ToList();
            return doc;
        }

        /// <summary>
        /// Like LoadInvoiceAsync, but InvoiceMode, payment mode and the header eInvoiceType come
        /// from the source invoice, Reason replaces RefNumber, and TotalAdjustmentWithTax is fixed
        /// at 0.
        /// </summary>
        public async Task<EgsDocument?> LoadCreditNoteAsync(int creditNoteId)
        {
            using var cn = DapperConnection();
            // IsPos holds when either the source invoice came from POS or the credit note has a
            // POS terminal. SourceEInvoiceStatus is the source invoice's Phase 2 record status, or
            // null when it has none, and IsStandard depends on it. A credit note without a
            // matching source invoice returns null.
            var doc = await cn.QuerySingleOrDefaultAsync<EgsDocument>(@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, inv.`InvoiceMode`, m.`Reason`, m.`ExchangeRate`, cur.`Code` AS CurrencyCode,
       (inv.`PosOrderId` IS NOT NULL OR m.`PosTerminalId` IS NOT NULL) AS IsPos, IFNULL(pm.`IsCash`, 1) AS PayModeIsCash, m.`RoundOffAmount`, 0 AS TotalAdjustmentWithTax,
       m.`TotalAmountWithTax`, m.`TotalTaxAmount`,
       inv.`Id` AS SourceInvoiceId, inv.`FullVchNo` AS SourceInvoiceNo, inv.`VchDateTime` AS SourceInvoiceDate, inv.`EInvoiceType` AS InvoiceEInvoiceType,
       (SELECT sr.`Status` FROM `TblEInvoiceRecord` sr WHERE sr.`RefType` = 'Invoice' AND sr.`RefTrId` = inv.`Id` AND sr.`Regime` = 2) AS SourceEInvoiceStatus, -- Phase 2 only
       c.`ClientCode` AS CustomerCode, c.`ClientName` AS CustomerName, c.`VatRegNo` AS CustomerVat, c.`eInvoiceType` AS CustomerEInvoiceType,
       c.`StreetName` AS CustomerStreet, c.`BuildingNo` AS CustomerBuilding, c.`District` AS CustomerDistrict, c.`PostalCode` AS CustomerPostalCode,
       c.`AdditionalNo` AS CustomerAdditionalNo, ct.`Name` AS CustomerCity, co.`Code` AS CustomerCountryCode
FROM `TblCreditNoteMaster` m
INNER JOIN `TblInvoiceMaster` inv ON inv.`Id` = m.`SourceInvoiceId`
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN `TblCities` ct ON ct.`Id` = c.`CityId`
LEFT JOIN `TblCountries` co ON co.`Id` = c.`CountryId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`
LEFT JOIN `TblPaymentMode` pm ON pm.`Id` = inv.`PayModeId`
WHERE m.`Id` = @Id;", new { Id = creditNoteId });
            if (doc == null) return null;
            // Must match the 'CreditNote' literal used by the record queries.
            doc.RefType = "CreditNote";
            // Detail rows are tied to the note by CreditNoteId, with the same INNER joins and
            // LineNo order as invoice lines.
            doc.Lines = (await cn.QueryAsync<EgsDocumentLine>($@"{LineColumns}
FROM `TblCreditNoteDetail` d
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
INNER JOIN `TblTaxTemplate` t ON t.`Id` = d.`TaxId`
WHERE d.`CreditNoteId` = @Id ORDER BY d.`LineNo`;", new { Id = creditNoteId })).ToList();
            return doc;
        }

        // Assigns the document's ICV, recording it as Pending if it has no record yet.
        // An existing record keeps its ICV once set. The 1062 catch covers a race on the
        // unique key; the next attempt reads the value back.
        public async Task<int> AssignIcvAsync(string refType, int refTrId)
        {
            using var cn = DapperConnection();

            // Up to five rounds. A value is returned only by the read at the top, so even a
            // successful insert loops once more to read the stored ICV back. Example: Phase 2 ICVs
            // 1 to 41 exist, so 42 is inserted and the next round returns 42.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var existing = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `Icv` FROM `TblEInvoiceRecord` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;",
                    new { RefType = refType, RefTrId = refTrId });
                // A null result (no row) or a row whose Icv is NULL compares false, so both fall
                // through to assigning a new value.
                if (existing > 0) return existing.Value;

                // The maximum is taken over all Phase 2 records of either type, so invoices and
                // credit notes share one sequence; an empty table gives 1.
                var icv = await cn.ExecuteScalarAsync<int>(
                    "SELECT IFNULL(MAX(`Icv`), 0) + 1 FROM `TblEInvoiceRecord` WHERE `Regime` = @Regime;",
                    new { Regime = (int)Regime.Phase2 });

                try
                {
                    // The ICV stays write-once (IFNULL).
                    await cn.ExecuteAsync(@"
INSERT INTO `TblEInvoiceRecord` (`RefType`, `RefTrId`, `Status`, `Regime`, `Icv`)
VALUES (@RefType, @RefTrId, @Pending, @Regime, @Icv)
ON DUPLICATE KEY UPDATE `Icv` = IFNULL(`Icv`, @Icv);",
                        new
                        {
                            RefType = refType,
                            RefTrId = refTrId,
                            Pending = (int)EInvoiceStatus.Pending,
                            Regime = (int)Regime.Phase2,
                            Icv = icv
                        });
                }
                catch (MySqlConnector.MySqlException ex) when (ex.Number == 1062) { }
            }

            // Reached only when five rounds pass without reading back a positive ICV.
            throw new InvalidOperationException("Could not assign the ZATCA counter for this document. Try again.");
        }

        /// <summary>
        /// The connection is not in a using block because a MySQL named lock belongs to the session
        /// that took it. It must stay open until SendLock releases it. Returns null, after
        /// disposing the connection, when GET_LOCK times out (0) or errors (NULL).
        /// </summary>
        public async Task<IAsyncDisposable?> AcquireSendLockAsync(int waitSeconds)
        {
            var cn = DapperConnection();
            // Opened explicitly so that the name query and GET_LOCK run on one session that
            // persists.
            if (cn.State != ConnectionState.Open) cn.Open();
            // DATABASE() is the tenant database the sender service's connections point at,
            // so two tenants never wait on one another's lock.
            var name = await cn.ExecuteScalarAsync<string>("SELECT CONCAT('fiscal_egs_send_', DATABASE());") ?? "fiscal_egs_send";

            var got = await cn.ExecuteScalarAsync<int?>("SELECT GET_LOCK(@Name, @Wait);", new { Name = name, Wait = waitSeconds });
            if (got != 1) { cn.Dispose(); return null; }

            return new SendLock(cn, name);
        }

        /// <summary>
        /// Releases the lock on the very connection that acquired it, since only the owning session
        /// can release it. The finally disposes the connection even if the release fails, and
        /// ending the session frees the lock anyway.
        /// </summary>
        private sealed class SendLock(IDbConnection cn, string name) : IAsyncDisposable
        {
            public async ValueTask DisposeAsync()
            {
                try { await cn.ExecuteAsync("SELECT RELEASE_LOCK(@Name);", new { Name = name }); }
                finally { cn.Dispose(); }
            }
        }

        /// <summary>
        /// Returns null when nothing blocks. The subquery yields this document's own record Id only
        /// when it already has an ICV; otherwise the 2147483647 cap lets every other pending or
        /// failed Phase 2 record with an ICV qualify. Example: own record Id 50, a Failed record 12
        /// and a Pending record 40 returns record 12.
        /// </summary>
        public async Task<EgsBlockingDocument?> GetBlockingDocumentAsync(string refType, int refTrId)
        {
            using var cn = DapperConnection();
            // The earliest pending or failed record with an ICV that was created before this
            // document's own record blocks it.
            return await cn.QueryFirstOrDefaultAsync<EgsBlockingDocument>(@"
SELECT r.`RefType`, r.`RefTrId`, COALESCE(i.`FullVchNo`, n.`FullVchNo`) AS FullVchNo
FROM `TblEInvoiceRecord` r
LEFT JOIN `TblInvoiceMaster` i ON r.`RefType` = 'Invoice' AND i.`Id` = r.`RefTrId`
LEFT JOIN `TblCreditNoteMaster` n ON r.`RefType` = 'CreditNote' AND n.`Id` = r.`RefTrId`
WHERE r.`Regime` = @Phase2 AND r.`Icv` IS NOT NULL AND r.`Status` IN (@Pending, @Failed)
  AND NOT (r.`RefType` = @RefType AND r.`RefTrId` = @RefTrId)
  AND r.`Id` < IFNULL((SELECT x.`Id` FROM `TblEInvoiceRecord` x WHERE x.`RefType` = @RefType AND x.`RefTrId` = @RefTrId AND x.`Icv` IS NOT NULL), 2147483647)
ORDER BY r.`Id`
LIMIT 1;",
                new
                {
                    Phase2 = (int)Regime.Phase2,
                    Pending = (int)EInvoiceStatus.Pending,
                    Failed = (int)EInvoiceStatus.Failed,
                    RefType = refType,
                    RefTrId = refTrId
                });
        }

        /// <summary>
        /// With no record, a new EgsSendState is returned, so Status holds the enum's default and
        /// Icv is null.
        /// </summary>
        public async Task<EgsSendState> GetSendStateAsync(string refType, int refTrId)
        {
            using var cn = DapperConnection();
            return await cn.QueryFirstOrDefaultAsync<EgsSendState>(
                "SELECT `Status`, `Icv` FROM `TblEInvoiceRecord` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;",
                new { RefType = refType, RefTrId = refTrId }) ?? new EgsSendState();
        }

        /// <summary>
        /// The newest cleared or reported Phase 2 record that has a response log, by SubmittedAt
        /// and then by highest Id. With none, the default tuple has both values null.
        /// </summary>
        public async Task<(string? FullVchNo, string? ResponseLog)> GetLatestAcceptedResponseAsync()
        {
            using var cn = DapperConnection();
            return await cn.QueryFirstOrDefaultAsync<(string?, string?)>(@"
SELECT COALESCE(i.`FullVchNo`, n.`FullVchNo`) AS FullVchNo, r.`ResponseLog`
FROM `TblEInvoiceRecord` r
LEFT JOIN `TblInvoiceMaster` i ON r.`RefType` = 'Invoice' AND i.`Id` = r.`RefTrId`
LEFT JOIN `TblCreditNoteMaster` n ON r.`RefType` = 'CreditNote' AND n.`Id` = r.`RefTrId`
WHERE r.`Regime` = @Phase2 AND r.`Status` IN (@Cleared, @Reported) AND r.`ResponseLog` IS NOT NULL
ORDER BY r.`SubmittedAt` DESC, r.`Id` DESC
LIMIT 1;", new { Phase2 = (int)Regime.Phase2, Cleared = (int)EInvoiceStatus.Cleared, Reported = (int)EInvoiceStatus.Reported });
        }

        // Open documents only. Pending is always retried; Failed only when it was left
        // waiting for a blocking or pending document, never on a rejection.
        public async Task<List<(string RefType, int RefTrId)>> GetRetryListAsync()
        {
            // AND binds tighter than OR, so the master filter reads as an open invoice or an open
            // credit note. A Failed record qualifies only when its ResponseLog starts with
            // WaitingPrefix or contains "pending document". Sorting on Icv IS NULL puts records
            // that have an ICV first, in Id order, and those without one last.
            using var cn = DapperConnection();
            return (await cn.QueryAsync<(string, int)>(@"
SELECT r.`RefType`, r.`RefTrId`
FROM `TblEInvoiceRecord` r
LEFT JOIN `TblInvoiceMaster` i ON r.`RefType` = 'Invoice' AND i.`Id` = r.`RefTrId`
LEFT JOIN `TblCreditNoteMaster` n ON r.`RefType` = 'CreditNote' AND n.`Id` = r.`RefTrId`
WHERE r.`Regime` = @Phase2
  AND (i.`Id` IS NOT NULL AND i.`Status` = @InvoiceOpen OR n.`Id` IS NOT NULL AND n.`Status` = @CreditNoteOpen)
  AND (r.`Status` = @Pending
       OR r.`Status` = @Failed AND (r.`ResponseLog` LIKE CONCAT(@Waiting, '%') OR r.`ResponseLog` LIKE '%pending document%'))
ORDER BY r.`Icv` IS NULL, r.`Id`;",
                new
                {
                    Phase2 = (int)Regime.Phase2,
                    Pending = (int)EInvoiceStatus.Pending,
                    Failed = (int)EInvoiceStatus.Failed,
                    InvoiceOpen = (int)TblInvoiceMaster.DocumentStatus.Open,
                    CreditNoteOpen = (int)TblCreditNoteMaster.DocumentStatus.Open,
                    Waiting = WaitingPrefix
                })).ToList();
        }

        /// <summary>
        /// GetRetryListAsync matches this text as a prefix of ResponseLog; a failure logged with
        /// different wording is not retried.
        /// </summary>
        public const string WaitingPrefix = "Waiting for ";
    }

    // A pending or failed document that has to be sent before another one.
    public class EgsBlockingDocument
    {
        public string RefType { get; set; } = "";
        public int RefTrId { get; set; }
        public string? FullVchNo { get; set; }
    }

    /// <summary>
    /// A document's record status and ICV, read by GetSendStateAsync.
    /// </summary>
    public class EgsSendState
    {
        public EInvoiceStatus Status { get; set; }
        public int? Icv { get; set; }
    }

    /// <summary>
    /// Filled by Dapper from the column aliases of the two header queries; RefType and Lines are
    /// assigned after the query.
    /// </summary>
    public class EgsDocument
    {
        public int Id { get; set; }
        public string RefType { get; set; } = ""; // "Invoice" or "CreditNote"
        public string FullVchNo { get; set; } = "";
        public DateTime VchDateTime { get; set; }
        /// <summary>
        /// For credit notes this is the source invoice's mode.
        /// </summary>
        public InvoiceMode InvoiceMode { get; set; }
        public string? RefNumber { get; set; }
        public string? Reason { get; set; }
        public decimal ExchangeRate { get; set; }
        public string? CurrencyCode { get; set; }
        public bool IsPos { get; set; }
        /// <summary>
        /// True when the payment mode is cash or when no payment mode row matches.
        /// </summary>
        public bool PayModeIsCash { get; set; }
        public decimal RoundOffAmount { get; set; }
        /// <summary>
        /// Always 0 for credit notes.
        /// </summary>
        public decimal TotalAdjustmentWithTax { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public decimal TotalTaxAmount { get; set; }

        // Credit notes only: the source invoice.
        public int? SourceInvoiceId { get; set; }
        public string? SourceInvoiceNo { get; set; }
        public DateTime? SourceInvoiceDate { get; set; }
        /// <summary>
        /// Null when the source invoice has no Phase 2 record, which sends IsStandard to its
        /// customer-based branch.
        /// </summary>
        public EInvoiceStatus? SourceEInvoiceStatus { get; set; }

        // The Invoice header's own eInvoiceType override, on both document types.
        public eInvoiceType? InvoiceEInvoiceType { get; set; }

        // Customer.
        public string? CustomerCode { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerVat { get; set; }
        public eInvoiceType CustomerEInvoiceType { get; set; }
        public string? CustomerStreet { get; set; }
        public string? CustomerBuilding { get; set; }
        public string? CustomerDistrict { get; set; }
        public string? CustomerPostalCode { get; set; }
        public string? CustomerAdditionalNo { get; set; }
        public string? CustomerCity { get; set; }
        public string? CustomerCountryCode { get; set; }

        /// <summary>
        /// Starts empty and is replaced by the line query's results.
        /// </summary>
        public List<EgsDocumentLine> Lines { get; set; } = new();

        // A cleared source invoice makes the document standard, a reported one simplified;
        // otherwise a non-POS sale to a B2B customer is standard.
        public bool IsStandard =>
            SourceEInvoiceStatus switch
            {
                EInvoiceStatus.Cleared => true,
                EInvoiceStatus.Reported => false,
                _ => !IsPos && ZatcaCustomerKind.IsB2B(InvoiceEInvoiceType, CustomerEInvoiceType, CustomerVat)
            };
    }

    /// <summary>
    /// One detail row, read through LineColumns, in LineNo order.
    /// </summary>
    public class EgsDocumentLine
    {
        public int Id { get; set; }
        public int LineNo { get; set; }
        public string? ItemName { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal TotalDiscount { get; set; }
        /// <summary>
        /// Read from the tax template's Type column.
        /// </summary>
        public TaxType TaxType { get; set; }
        public decimal TaxRate { get; set; }
        public string? TaxName { get; set; }
        public string? ZatcaExemptionCode { get; set; }
        public string? ZatcaExemptionReason { get; set; }
    }
}
