/*
 * Reads and writes the e-invoice record tied to a source transaction, identified by a reference
 * type and a transaction id. Both methods set the inherited SqlQuery property and hand it, with an
 * anonymous parameter object, to base-class helpers that run it against MySQL.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.EInvoicingModels;
using MySqlConnector;

namespace FiscalApp.Lib.Repositories.TransactionRep;

public class EInvoiceRecordRepository : MasterBase, IEInvoiceRecordRepository
{
    public EInvoiceRecordRepository(ITenantContext tenantContext) : base(tenantContext)
    {
    }

    public async Task<EInvoiceRecord?> GetByRefAsync(string refType, int refTrId)
    {
        // The row must match both RefType and RefTrId; the nullable return type leaves room for no
        // matching row.
        SqlQuery = "SELECT * FROM `TblEInvoiceRecord` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;";
        return await GetDataSingleAsync<EInvoiceRecord>(SqlQuery, new { RefType = refType, RefTrId = refTrId });
    }

    public async Task<bool> UpsertAsync(EInvoiceRecord record)
    {
        // A single insert turns into an update when it collides with an existing unique key, so
        // one call creates or refreshes the record. RefType and RefTrId are written only on
        // insert. Icv uses IFNULL, so a null Icv keeps the stored value. Every other column, Pih
        // included, is overwritten even with null.
        SqlQuery = @"
INSERT INTO `TblEInvoiceRecord`
(`RefType`, `RefTrId`, `Uuid`, `Hash`, `QrCode`, `Status`, `SubmittedAt`, `ResponseLog`, `Icv`, `Pih`,
 `Regime`, `CountryCodeSnapshot`, `SellerNameEnSnapshot`, `SellerNameArSnapshot`, `SellerVatNumberSnapshot`)
VALUES
(@RefType, @RefTrId, @Uuid, @Hash, @QrCode, @Status, @SubmittedAt, @ResponseLog, @Icv, @Pih,
 @Regime, @CountryCodeSnapshot, @SellerNameEnSnapshot, @SellerNameArSnapshot, @SellerVatNumberSnapshot)
ON DUPLICATE KEY UPDATE
    `Uuid` = @Uuid, `Hash` = @Hash, `QrCode` = @QrCode, `Status` = @Status, `SubmittedAt` = @SubmittedAt,
    `ResponseLog` = @ResponseLog, `Icv` = IFNULL(@Icv, `Icv`), `Pih` = @Pih, `Regime` = @Regime,
    `CountryCodeSnapshot` = @CountryCodeSnapshot, `SellerNameEnSnapshot` = @SellerNameEnSnapshot,
    `SellerNameArSnapshot` = @SellerNameArSnapshot, `SellerVatNumberSnapshot` = @SellerVatNumberSnapshot;";

        // Status and Regime are enums sent as their integer values, so the columns hold numbers
        // and reordering the enum members changes what stored values mean.
        var affectedRows = await ExecuteAsync(SqlQuery, new
        {
            record.RefType,
            record.RefTrId,
            record.Uuid,
            record.Hash,
            record.QrCode,
            Status = (int)record.Status,
            record.SubmittedAt,
            record.ResponseLog,
            record.Icv,
            record.Pih,
            Regime = (int)record.Regime,
            record.CountryCodeSnapshot,
            record.SellerNameEnSnapshot,
            record.SellerNameArSnapshot,
            record.SellerVatNumberSnapshot
        });
        // The result only says whether any row was affected, not whether the row was inserted or
        // updated.
        return affectedRows > 0;
    }
}
