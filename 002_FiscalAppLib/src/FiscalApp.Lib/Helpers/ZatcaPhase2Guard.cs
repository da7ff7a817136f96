using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// ZATCA Phase 2 checks run before saving, printing, editing or cancelling a document. The Phase 2
/// ones do nothing unless EInvoiceRegime in TblPreference row 1 is 2.
/// </summary>
public static class ZatcaPhase2Guard
{
    /// <summary>
    /// Passed to DocumentStamp with every not-cleared stamp, so all of them share one marker.
    /// </summary>
    private const string NotClearedMarker = "zatca-not-cleared";

    /// <summary>True when the e-invoice regime in preferences is ZATCA Phase 2.</summary>
    public static async Task<bool> IsActiveAsync(IDbConnection cn, IDbTransaction transaction)
    {
        var (active, _) = await SettingsAsync(cn, transaction);
        return active;
    }

    /// <summary>
    /// Reads the regime and the Phase 2 start date. Where the preferences table has no
    /// ZatcaPhase2StartDate column, the regime is read alone and there is no start date.
    /// </summary>
    private static async Task<(bool Active, DateTime? Start)> SettingsAsync(IDbConnection cn, IDbTransaction transaction)
    {
        // Tries the two-column read first and falls back only on an unknown-column error. Any
        // other MySQL error propagates.
        try
        {
            const string sql = "SELECT `EInvoiceRegime`, `ZatcaPhase2StartDate` FROM `TblPreference` WHERE `Id` = 1;";
            // With no preference row the tuple is default, so the regime is null and Phase 2
            // counts as inactive.
            var r = await cn.QueryFirstOrDefaultAsync<(int? EInvoiceRegime, DateTime? ZatcaPhase2StartDate)>(sql, transaction: transaction);
            // The start date is cut to its day, so every BeforeStart comparison is by calendar
            // date.
            return (r.EInvoiceRegime == 2, r.ZatcaPhase2StartDate?.Date);
        }
        catch (MySqlConnector.MySqlException ex) when (ex.ErrorCode == MySqlConnector.MySqlErrorCode.BadFieldError)
        {
            const string sql = "SELECT `EInvoiceRegime` FROM `TblPreference` WHERE `Id` = 1;";
            var regime = await cn.ExecuteScalarAsync<int?>(sql, transaction: transaction);
            return (regime == 2, null);
        }
    }

    /// <summary>
    /// True when the document is dated before the Phase 2 start date, so Phase 2 doesn't apply to it.
    /// </summary>
    private static bool BeforeStart(DateTime? start, DateTime vchDate) => start.HasValue && vchDate.Date < start.Value;

    /// <summary>
    /// Refuses dating a document before the Phase 2 start, unless the stored document was already
    /// dated before it.
    /// </summary>
    public static async Task EnsureDateAllowedAsync(IDbConnection cn, IDbTransaction transaction, string table, int? id, DateTime vchDate, string noun)
    {
        var (active, start) = await SettingsAsync(cn, transaction);
        // With no start date BeforeStart is false, so every date is allowed.
        if (!active || !BeforeStart(start, vchDate))
            return;

        // A new document (null or non-positive id) has no stored date and is refused. An existing
        // one already dated before the start may keep such a date.
        if (id is > 0)
        {
            // Backticks in the table name are doubled so it stays one quoted identifier.
            var existing = await cn.ExecuteScalarAsync<DateTime?>($"SELECT `VchDateTime` FROM `{table?.Replace("`", "``")}` WHERE `Id` = @Id;", new { Id = id }, transaction);
            if (existing.HasValue && BeforeStart(start, existing.Value))
                return;
        }

        throw new InvalidOperationException(
            $"ZATCA Phase 2 started on {start:dd/MM/yyyy}, so this {noun} can't be dated before that (it would never be sent to ZATCA).");
    }

    /// <summary>
    /// Throws with every problem joined when the document can't be sent under Phase 2. Otherwise
    /// returns the e-invoice type to store: derived for non-POS invoices, the passed invoiceType
    /// for everything else. Nothing is checked when Phase 2 is off or vchDate is before the start.
    /// </summary>
    public static async Task<eInvoiceType?> EnsureReadyAsync(
        System.Data.IDbConnection cn,
        System.Data.IDbTransaction? transaction,
        string refType,
        int customerId,
        IEnumerable<int> taxIds,
        bool isPos,
        decimal roundOff,
        decimal adjustments,
        int currencyId,
        decimal exchangeRate,
        int? sourceInvoiceId = null,
        eInvoiceType? invoiceType = null,
        DateTime? vchDate = null)
    {
        var (active, start) = await SettingsAsync(cn, transaction);
        if (!active)
            return invoiceType;
        // Documents dated before the switch aren't under Phase 2, so its rules don't apply to them.
        if (vchDate.HasValue && BeforeStart(start, vchDate.Value))
            return invoiceType;

        const string customerSql = @"
SELECT c.`ClientName` AS CustomerName, c.`VatRegNo` AS CustomerVat, c.`eInvoiceType` AS CustomerEInvoiceType,
       c.`StreetName` AS CustomerStreet, c.`BuildingNo` AS CustomerBuilding, c.`District` AS CustomerDistrict, c.`PostalCode` AS CustomerPostalCode,
       ct.`Name` AS CustomerCity, co.`Code` AS CustomerCountryCode,
       (SELECT cur.`Code` FROM `TblCurrency` cur WHERE cur.`Id` = @CurrencyId) AS CurrencyCode
FROM `TblClient` c
LEFT JOIN `TblCities` ct ON ct.`Id` = c.`CityId`
LEFT JOIN `TblCountries` co ON co.`Id` = c.`CountryId`
WHERE c.`Id` = @CustomerId;";
        // A missing customer throws before any rule is checked.
        var doc = await cn.QuerySingleOrDefaultAsync<EgsDocument>(customerSql, new { CustomerId = customerId, CurrencyId = currencyId }, transaction)
            ?? throw new InvalidOperationException("Customer not found.");
        doc.RefType = refType;
        doc.IsPos = isPos;
        // Only an invoice takes the caller's type; a credit note gets its type from the source
        // invoice below.
        if (refType == "Invoice")
            doc.InvoiceEInvoiceType = invoiceType;
        doc.RoundOffAmount = roundOff;
        doc.TotalAdjustmentWithTax = adjustments;
        doc.ExchangeRate = exchangeRate;

        // Duplicates are dropped so each template is read once. With no tax ids no query runs and
        // Lines stays empty, which Check reports as no lines.
        var ids = taxIds.Distinct().ToList();
        doc.Lines = ids.Any()
            ? (await cn.QueryAsync<EgsDocumentLine>(@"
SELECT `Type` AS TaxType, `Rate` AS TaxRate, `Name` AS TaxName, `ZatcaExemptionCode`, `ZatcaExemptionReason`
FROM `TblTaxTemplate` WHERE `Id` IN @Ids;", new { Ids = ids }, transaction)).ToList()
            : new List<EgsDocumentLine>();

        string? sourceProblem = null;
        // A credit note takes its e-invoice type from its source invoice, which ZATCA must
        // already have accepted.
        if (refType == "CreditNote" && sourceInvoiceId is > 0)
        {
            const string sourceSql = @"
SELECT m.`FullVchNo`, m.`PosOrderId` IS NOT NULL, r.`Status`, r.`Regime`, m.`EInvoiceType`, m.`VchDateTime`, m.`CustomerId`
FROM `TblInvoiceMaster` m
LEFT JOIN `TblEInvoiceRecord` r ON r.`RefType` = 'Invoice' AND r.`RefTrId` = m.`Id`
WHERE m.`Id` = @Id;";
            var source = await cn.QuerySingleOrDefaultAsync<(string FullVchNo, bool IsPos, int? Status, int? Regime, int? EInvoiceType, DateTime VchDateTime, int CustomerId)>(sourceSql, new { Id = sourceInvoiceId }, transaction);
            // The source invoice's type replaces any caller value, so the credit note is B2B
            // exactly when its invoice was.
            doc.InvoiceEInvoiceType = source.EInvoiceType is { } t ? (eInvoiceType)t : null;
            // The credit note counts as POS if either it or its source invoice is.
            doc.IsPos = doc.IsPos || source.IsPos;

            if (source.CustomerId != customerId)
                // The credit note has to name the same party as the original invoice.
                sourceProblem = $"A credit note must be for the customer of invoice {source.FullVchNo}.";
            else if (!BeforeStart(start, source.VchDateTime))
            {
                // A missing e-invoice record joins as null Regime and Status, which fails this
                // check. Sources dated before the start skip it entirely.
                if (source.Regime != 2 || source.Status is not (int)EInvoiceStatus.Cleared and not (int)EInvoiceStatus.Reported)
                    sourceProblem = $"Invoice {source.FullVchNo} hasn't been accepted by ZATCA yet. Send it first (E-Invoice Queue).";
                else
                    doc.SourceEInvoiceStatus = (EInvoiceStatus)source.Status!.Value;
            }
        }

        // Rule problems come first; the source-invoice problem is appended last.
        var problems = ZatcaPhase2Rules.Check(doc);
        if (sourceProblem is not null)
            problems.Add(sourceProblem);

        if (problems.Any())
            throw new InvalidOperationException(ZatcaPhase2Rules.Describe(problems));

        // Credit notes and POS documents return the caller's value unchanged.
        if (refType != "Invoice" || isPos)
            return invoiceType;

        return doc.IsStandard ? eInvoiceType.Standard : eInvoiceType.Simplified;
    }

    /// <summary>
    /// A posted B2B document under Phase 2 isn't a valid tax invoice until ZATCA clears it.
    /// Returns why it can't be printed yet, or null when it can.
    /// </summary>
    public static async Task<string?> PrintBlockReasonAsync(System.Data.IDbConnection cn, string refType, int id)
    {
        // Runs without a transaction, reading committed data only.
        var (active, start) = await SettingsAsync(cn, null);
        if (!active)
            return null;

        // A credit note is a Simplified (reported) or Standard (cleared) document depending
        // on its source invoice, like the invoice itself.
        const string invoiceSql = @"
SELECT m.`Status` AS DocStatus, m.`VchDateTime`, (m.`PosOrderId` IS NULL AND {0}) AS IsStandard, r.`Status` AS EStatus
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN `TblEInvoiceRecord` r ON r.`RefType` = 'Invoice' AND r.`RefTrId` = m.`Id`
WHERE m.`Id` = @Id;";
        // A credit note is B2B if its source's Phase 2 record is Cleared (1) and B2C if Reported
        // (0). With neither, it is worked out from POS use and the customer like an invoice.
        const string creditNoteSql = @"
SELECT m.`Status` AS DocStatus, m.`VchDateTime`,
       CASE sr.`Status` WHEN @Cleared THEN 1 WHEN @Reported THEN 0
            ELSE (inv.`PosOrderId` IS NULL AND m.`PosTerminalId` IS NULL AND {0}) END AS IsStandard,
       r.`Status` AS EStatus
FROM `TblCreditNoteMaster` m
INNER JOIN `TblInvoiceMaster` inv ON inv.`Id` = m.`SourceInvoiceId`
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN `TblEInvoiceRecord` sr ON sr.`RefType` = 'Invoice' AND sr.`RefTrId` = inv.`Id` AND sr.`Regime` = @Phase2
LEFT JOIN `TblEInvoiceRecord` r ON r.`RefType` = 'CreditNote' AND r.`RefTrId` = m.`Id`
WHERE m.`Id` = @Id;";
        // {0} is filled by string.Format, so any other literal brace added to these queries must
        // be doubled.
        var sql = refType == "CreditNote"
            ? string.Format(creditNoteSql, ZatcaCustomerKind.IsB2BInvoiceSql("inv"))
            : string.Format(invoiceSql, ZatcaCustomerKind.IsB2BInvoiceSql("m"));

        // With no matching row the tuple is default, Status 0, and the document is treated as
        // printable.
        var d = await cn.QueryFirstOrDefaultAsync<(int Status, DateTime VchDateTime, bool IsStandard, int? EStatus)>(sql,
            new { Id = id, Phase2 = 2, Cleared = (int)EInvoiceStatus.Cleared, Reported = (int)EInvoiceStatus.Reported });
        // Unposted documents, documents dated before the switch, B2C documents and cleared
        // ones can be printed.
        if (d.Status != 2 || BeforeStart(start, d.VchDateTime) || !d.IsStandard || d.EStatus == (int)EInvoiceStatus.Cleared)
            return null;

        var noun = refType == "CreditNote" ? "credit note" : "invoice";
        return $"This B2B {noun} hasn't been cleared by ZATCA yet, so it can't be printed, shared or emailed. Send it again (Resend, or the E-Invoice Queue) first.";
    }

    public static string StampNotCleared(string html, string reason)
        => DocumentStamp.Apply(html, NotClearedMarker, "PREVIEW ONLY — NOT A VALID TAX INVOICE", reason, "NOT CLEARED");

    /// <summary>
    /// Under Phase 2 only drafts, or documents dated before the switch, can be cancelled;
    /// a posted document is corrected as <paramref name="correction"/> says instead.
    /// </summary>
    public static async Task EnsureCancelAllowedAsync(IDbConnection cn, System.Data.IDbTransaction transaction, bool isDraft, DateTime vchDate, string noun, string correction)
    {
        // Drafts return before the settings are even read.
        if (isDraft)
            return;
        var (active, start) = await SettingsAsync(cn, transaction);
        if (!active || BeforeStart(start, vchDate))
            return;

        throw new InvalidOperationException(
            $"Under ZATCA Phase 2 a posted {noun} can't be cancelled, even if it hasn't reached ZATCA yet. " +
            $"{correction} once ZATCA has accepted it (see the E-Invoice Queue). Only drafts can be cancelled.");
    }

    /// <summary>
    /// A document that is queued, cleared or reported at ZATCA, or that has reached the UAE
    /// e-invoicing network, can't be edited.
    /// </summary>
    public static async Task EnsureEditableAsync(IDbConnection cn, System.Data.IDbTransaction transaction, string refType, int id, string noun)
    {
        var record = await cn.QueryFirstOrDefaultAsync<(int Status, int Regime, string? Uuid)>(
            "SELECT `Status`, `Regime`, `Uuid` FROM `TblEInvoiceRecord` WHERE `RefType` = @RefType AND `RefTrId` = @Id;",
            new { RefType = refType, Id = id }, transaction);
        // The UAE regime (3) is checked before Phase 2 and ends the method either way.
        if (record.Regime == 3)
        {
            EnsureNotWithUaeAsp(record.Status, record.Uuid, noun, "edited");
            return;
        }
        // With no record the tuple is default, Regime 0, so the document stays editable.
        if (record.Regime != 2)
            return;

        // Any status other than Queued, Cleared or Reported leaves the document editable.
        switch ((EInvoiceStatus)record.Status)
        {
            case EInvoiceStatus.Queued:
                throw new InvalidOperationException(
                    $"This {noun} was sent to ZATCA and the answer isn't known yet. Resend it from the E-Invoice Queue; it can't be edited meanwhile.");
            case EInvoiceStatus.Cleared:
            case EInvoiceStatus.Reported:
                throw new InvalidOperationException(
                    $"This {noun} has already been cleared/reported to ZATCA and cannot be edited. Issue a credit note for any correction instead.");
        }
    }

    /// <summary>
    /// Refuses cancelling a document that has reached, or is being sent to, the UAE
    /// e-invoicing network.
    /// </summary>
    public static async Task EnsureUaeCancelAllowedAsync(IDbConnection cn, System.Data.IDbTransaction? transaction, string refType, int id, string noun)
    {
        // Only UAE-regime records (3) are checked; ZATCA cancel rules are in
        // EnsureCancelAllowedAsync.
        var record = await cn.QueryFirstOrDefaultAsync<(int Status, int Regime, string? Uuid)>(
            "SELECT `Status`, `Regime`, `Uuid` FROM `TblEInvoiceRecord` WHERE `RefType` = @RefType AND `RefTrId` = @Id;",
            new { RefType = refType, Id = id }, transaction);
        if (record.Regime == 3)
            EnsureNotWithUaeAsp(record.Status, record.Uuid, noun, "cancelled");
    }

    /// <summary>
    /// A network id or Cleared status is tested first, so a document with a Uuid is reported as
    /// sent even while its status is Queued.
    /// </summary>
    private static void EnsureNotWithUaeAsp(int status, string? uuid, string noun, string action)
    {
        // A network id or an accepted status means the document was sent; a queued one
        // means the answer isn't known yet.
        if (!string.IsNullOrWhiteSpace(uuid) || status == (int)EInvoiceStatus.Cleared)
            throw new InvalidOperationException($"This {noun} has already been sent to the e-invoicing network and can't be {action}. " +
                (noun == "invoice" ? "Issue a credit note for any correction instead." : "Issue a new invoice for any correction instead."));
        // Any other status, with no Uuid, allows the action.
        if (status == (int)EInvoiceStatus.Queued)
            throw new InvalidOperationException($"This {noun} is being sent to the e-invoicing network and the answer isn't known yet. " +
                $"It can't be {action} meanwhile; see the E-Invoice Queue.");
    }
}
