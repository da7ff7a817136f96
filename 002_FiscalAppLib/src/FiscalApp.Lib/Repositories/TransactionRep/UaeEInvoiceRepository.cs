/*
 * Loads a sales invoice or credit note from the tenant database into a UaeDocument for UAE
 * e-invoicing, and records each document's ASP submission state in TblEInvoiceRecord. Both loaders
 * build their header query from the shared customer column and join fragments. If the header row
 * is missing they return null; otherwise they fill the lines and then the seller over the same
 * open connection. SetAspStateAsync upserts the record row for a document. GetRetryListAsync reads
 * back pending UAE records whose source document is still in normal status, at most 200 per call.
 */
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Each public method opens its own connection through the inherited DapperConnection and
    /// disposes it when the method ends, so no connection is shared between calls.
    /// </summary>
    public class UaeEInvoiceRepository : MasterBase, IUaeEInvoiceRepository
    {
        public UaeEInvoiceRepository(ITenantContext tenantContext)
            : base(tenantContext)
        {
        }

        /// <summary>
        /// The aliases match the Customer* property names on UaeDocument, which Dapper maps by
        /// name. The aliases c, ct, rg and co only exist once CustomerJoins is appended, so the two
        /// fragments must be used together.
        /// </summary>
        private const string CustomerColumns = @"
       c.`ClientCode` AS CustomerCode, c.`ClientName` AS CustomerName, c.`CompanyName` AS CustomerCompanyName, c.`VatRegNo` AS CustomerTrn,
       c.`PeppolEndpointId` AS CustomerPeppolId, c.`CompanyRegNumber` AS CustomerLicenseNo, c.`eInvoiceType` AS CustomerEInvoiceType,
       c.`StreetName` AS CustomerStreet, c.`BuildingNo` AS CustomerBuilding, c.`District` AS CustomerDistrict, c.`PostalCode` AS CustomerPostalCode,
       c.`PhoneNo` AS CustomerPhone, c.`Email` AS CustomerEmail, c.`ContactPerson` AS CustomerContact,
       ct.`Name` AS CustomerCity, rg.`Name` AS CustomerRegionName, rg.`SubdivisionCode` AS CustomerSubdivision, co.`Code` AS CustomerCountryCode";

        /// <summary>
        /// The client is an INNER JOIN, so a document whose client row is missing yields no header
        /// and the loader returns null. City, region, country and currency are LEFT JOINs, so gaps
        /// there only leave those fields null. The fragment starts with a newline so it can be
        /// appended straight after the master alias.
        /// </summary>
        private const string CustomerJoins = @"
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN `TblCities` ct ON ct.`Id` = c.`CityId`
LEFT JOIN `TblRegions` rg ON rg.`Id` = ct.`RegionId`
LEFT JOIN `TblCountries` co ON co.`Id` = c.`CountryId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`";

        /// <summary>
        /// The fragment holds only the SELECT list. Each caller appends its own FROM clause using
        /// the aliases d, i, u and t. Because those joins are INNER, a line whose item, unit or tax
        /// template row is missing is silently left out of Lines.
        /// </summary>
        private const string LineColumns = @"
SELECT d.`Id`, d.`LineNo`, i.`ItemCode`, i.`ItemName`, i.`TypeId` AS ItemTypeId, d.`Description`, d.`Qty`, d.`Rate`, d.`TotalDiscount`,
       d.`LineTaxableAmount`, d.`LineTaxAmount`, u.`UneceCode`, u.`Code` AS UnitCode,
       t.`Type` AS TaxType, t.`Rate` AS TaxRate, t.`Name` AS TaxName, t.`UaeTaxCategory`";

        public async Task<UaeDocument> LoadInvoiceAsync(int invoiceId)
        {
            using var cn = DapperConnection();
            var doc = await cn.QuerySingleOrDefaultAsync<UaeDocument>($@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, m.`DueDate`, m.`RefNumber`, m.`Note`, m.`ExchangeRate`, cur.`Code` AS CurrencyCode,
       m.`PosOrderId` IS NOT NULL AS IsPos, m.`RoundOffAmount`, m.`TotalAdjustmentWithTax`, m.`TotalTaxableAmount`, m.`TotalTaxAmount`,
       m.`TotalAmountWithTax`, m.`EInvoiceType` AS InvoiceEInvoiceType, m.`UaeTransactionType`,
       {CustomerColumns}
FROM `TblInvoiceMaster` m{CustomerJoins}
WHERE m.`Id` = @Id;", new { Id = invoiceId });
            // An unknown id returns null before the line and seller queries run.
            if (doc == null) return null;
            // The type is set here rather than read from the table. It matches the 'Invoice'
            // literal that GetRetryListAsync and the credit-note subqueries use against
            // TblEInvoiceRecord.RefType.
            doc.RefType = "Invoice";
            doc.Lines = (await cn.QueryAsync<UaeDocumentLine>($@"{LineColumns}
FROM `TblInvoiceDetail` d
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
INNER JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
INNER JOIN `TblTaxTemplate` t ON t.`Id` = d.`TaxId`
WHERE d.`InvoiceId` = @Id ORDER BY d.`LineNo`;", new { Id = invoiceId })).ToList();
            // The seller is loaded on the same connection, so the whole load uses a single open
            // connection.
            doc.Seller = await LoadSellerAsync(cn);
            return doc;
        }

        public async Task<UaeDocument> LoadCreditNoteAsync(int creditNoteId)
        {
            using var cn = DapperConnection();
            // Credit notes have no due date, reference or adjustment, so those columns are
            // returned as NULL or 0. The e-invoice type and transaction type come from the source
            // invoice. The sale counts as PoS if either the source invoice came from a PoS order
            // or the credit note has a terminal. The two scalar subqueries read the source
            // invoice's record row, and MySQL raises an error if either finds more than one row.
            var doc = await cn.QuerySingleOrDefaultAsync<UaeDocument>($@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, NULL AS DueDate, NULL AS RefNumber, m.`Reason` AS Note, m.`ExchangeRate`, cur.`Code` AS CurrencyCode,
       (inv.`PosOrderId` IS NOT NULL OR m.`PosTerminalId` IS NOT NULL) AS IsPos, m.`RoundOffAmount`, 0 AS TotalAdjustmentWithTax,
       m.`TotalTaxableAmount`, m.`TotalTaxAmount`, m.`TotalAmountWithTax`,
       inv.`EInvoiceType` AS InvoiceEInvoiceType, inv.`UaeTransactionType`,
       inv.`Id` AS SourceInvoiceId, inv.`FullVchNo` AS SourceInvoiceNo, inv.`VchDateTime` AS SourceInvoiceDate,
       (SELECT sr.`Status` FROM `TblEInvoiceRecord` sr WHERE sr.`RefType` = 'Invoice' AND sr.`RefTrId` = inv.`Id` AND sr.`Regime` = 3) AS SourceEInvoiceStatus,
       (SELECT sr.`Uuid` FROM `TblEInvoiceRecord` sr WHERE sr.`RefType` = 'Invoice' AND sr.`RefTrId` = inv.`Id` AND sr.`Regime` = 3) AS SourceAspUuid,
       {CustomerColumns}
FROM `TblCreditNoteMaster` m
INNER JOIN `TblInvoiceMaster` inv ON inv.`Id` = m.`SourceInvoiceId`{CustomerJoins}
WHERE m.`Id` = @Id;", new { Id = creditNoteId });
            // The INNER JOIN to the source invoice also makes this null when the linked invoice no
            // longer exists.
            if (doc == null) return null;
            doc.RefType = "CreditNote";
            doc.Lines = (await cn.QueryAsync<UaeDocumentLine>($@"{LineColumns}
FROM `TblCreditNoteDetail` d
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
INNER JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
INNER JOIN `TblTaxTemplate` t ON t.`Id` = d.`TaxId`
WHERE d.`CreditNoteId` = @Id ORDER BY d.`LineNo`;", new { Id = creditNoteId })).ToList();
            doc.Seller = await LoadSellerAsync(cn);
            return doc;
        }

        /// <summary>
        /// Takes the tenant company row with the lowest Id. The region comes from the company's own
        /// RegionId, or from its city's region when that is null. With no company row, an empty
        /// UaeParty is returned, so Seller is never null.
        /// </summary>
        private static async Task<UaeParty> LoadSellerAsync(System.Data.IDbConnection cn)
        {
            var seller = await cn.QueryFirstOrDefaultAsync<UaeParty>(@"
SELECT tc.`CompanyRegName` AS Name, tc.`Name` AS TradeName, tc.`CompanyVatRegNumber` AS Trn, tc.`CompanyRegNumber` AS LicenseNo,
       tc.`StreetName` AS Street, tc.`BuildingNo` AS Building, tc.`District`, tc.`PostalCode`,
       ct.`Name` AS City, rg.`Name` AS RegionName, rg.`SubdivisionCode` AS Subdivision, co.`Code` AS CountryCode
FROM `TblTenantCompany` tc
LEFT JOIN `TblCities` ct ON ct.`Id` = tc.`CityId`
LEFT JOIN `TblRegions` rg ON rg.`Id` = IFNULL(tc.`RegionId`, ct.`RegionId`)
LEFT JOIN `TblCountries` co ON co.`Id` = tc.`CountryId`
ORDER BY tc.`Id` LIMIT 1;");
            return seller ?? new UaeParty();
        }

        /// <summary>
        /// A new row is inserted with Pending status and the UAE regime. When the insert hits an
        /// existing unique key, only AspCode, AspStatus and LastCheckedAt change, and Status is
        /// kept. A null aspStatus keeps the stored value, but AspCode is overwritten even with
        /// null. LastCheckedAt is set to UTC now only when statusChecked is true; otherwise it
        /// stays as it was, or null on insert.
        /// </summary>
        public async Task SetAspStateAsync(string refType, int refTrId, string aspCode, string aspStatus, bool statusChecked)
        {
            using var cn = DapperConnection();
            await cn.ExecuteAsync(@"
INSERT INTO `TblEInvoiceRecord` (`RefType`, `RefTrId`, `Status`, `Regime`, `AspCode`, `AspStatus`, `LastCheckedAt`)
VALUES (@RefType, @RefTrId, @Pending, @Regime, @AspCode, @AspStatus, IF(@Checked, UTC_TIMESTAMP(), NULL))
ON DUPLICATE KEY UPDATE `AspCode` = @AspCode, `AspStatus` = IFNULL(@AspStatus, `AspStatus`),
    `LastCheckedAt` = IF(@Checked, UTC_TIMESTAMP(), `LastCheckedAt`);",
                new
                {
                    RefType = refType, RefTrId = refTrId, Pending = (int)EInvoiceStatus.Pending,
                    Regime = (int)EInvoiceRegimeFlag.Uae, AspCode = aspCode, AspStatus = aspStatus,
                    Checked = statusChecked
                });
        }

        /// <summary>
        /// Each LEFT JOIN is restricted by RefType, so at most one of i or n matches a record. AND
        /// binds tighter than OR, so a row passes when its invoice exists and is open, or its
        /// credit note exists and is open. Rows come in record Id order and are capped at 200, so a
        /// larger backlog is drained across several calls.
        /// </summary>
        public async Task<System.Collections.Generic.List<UaeRetryItem>> GetRetryListAsync()
        {
            using var cn = DapperConnection();
            var rows = await cn.QueryAsync<UaeRetryItem>(@"
SELECT r.`RefType`, r.`RefTrId`, r.`Uuid`
FROM `TblEInvoiceRecord` r
LEFT JOIN `TblInvoiceMaster` i ON r.`RefType` = 'Invoice' AND i.`Id` = r.`RefTrId`
LEFT JOIN `TblCreditNoteMaster` n ON r.`RefType` = 'CreditNote' AND n.`Id` = r.`RefTrId`
WHERE r.`Regime` = @Uae AND r.`Status` = @Pending
  AND (i.`Id` IS NOT NULL AND i.`Status` = @InvoiceOpen OR n.`Id` IS NOT NULL AND n.`Status` = @CreditNoteOpen)
ORDER BY r.`Id`
LIMIT 200;",
                new
                {
                    Uae = (int)EInvoiceRegimeFlag.Uae, Pending = (int)EInvoiceStatus.Pending,
                    InvoiceOpen = (int)OperationStatus.NormalOperation, CreditNoteOpen = (int)InvoiceStatus.NormalOperation
                });
            return rows.ToList();
        }
    }

    /// <summary>
    /// One pending record from GetRetryListAsync. Uuid is null when the record has none yet.
    /// </summary>
    public class UaeRetryItem
    {
        public string RefType { get; set; } = "";
        public int RefTrId { get; set; }
        public string Uuid { get; set; }
    }
}
