using System;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// Settings live in a single row of TblPreference, always Id = 1; every read and write here
    /// targets that row.
    /// </summary>
    public class PreferenceRepository : MasterBase, IPreferenceRepository
    {
        public PreferenceRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Whether Arabic is turned on tenant-wide and this user opted in
        /// (<c>UiLanguage</c> = "ar"). Never throws: a caller rendering a page shouldn't die just
        /// because this lookup did.
        /// </summary>
        public async Task<bool> IsArabicForUserAsync(int? userId)
        {
            // No user, or an invalid user id, is simply not opted in.
            if (!userId.HasValue || userId.Value <= 0) return false;

            try
            {
                // The count is non-zero only when the preference row has Arabic enabled and the
                // given user's UiLanguage is 'ar'; either one failing gives 0.
                SqlQuery = @"SELECT COUNT(*) FROM `TblPreference` p JOIN `TblAppUser` u ON u.`Id` = @UserId
WHERE p.`EnableArabicLanguage` = 1 AND u.`UiLanguage` = 'ar';";
                return await ExecuteScalarAsync<int>(SqlQuery, new { userId }) > 0;
            }
            catch
            {
                // Any failure, including a database error, reads as "not opted in".
                return false;
            }
        }

        /// <summary>
        /// Reads the settings row with the display names of its mapped accounts. The LEFT JOINs
        /// keep the row when an account id is null or points to no account; that name then comes
        /// back null.
        /// </summary>
        public async Task<Preference?> GetAsync()
        {
            SqlQuery = @"
SELECT
    p.*,
    ar.`AccName` AS AccReceivableName,
    ap.`AccName` AS AccPayableName,
    ai.`AccName` AS AccSalesIncomeName,
    ac.`AccName` AS AccCogsName,
    aro.`AccName` AS AccRoundOffName,
    ada.`AccName` AS AccDiscountAllowedName,
    adr.`AccName` AS AccDiscountReceivedName,
    arp.`AccName` AS AccRetentionPayableName,
    arr.`AccName` AS AccRetentionReceivableName,
    auf.`AccName` AS AccUndepositedFundsName,
    aobe.`AccName` AS AccOpeningBalanceEquityName
FROM `TblPreference` p
LEFT JOIN `TblAccount` ar ON p.`AccIdReceivable` = ar.`Id`
LEFT JOIN `TblAccount` ap ON p.`AccIdPayable` = ap.`Id`
LEFT JOIN `TblAccount` ai ON p.`AccIdIncome` = ai.`Id`
LEFT JOIN `TblAccount` ac ON p.`AccIdCogs` = ac.`Id`
LEFT JOIN `TblAccount` aro ON p.`AccIdRoundOff` = aro.`Id`
LEFT JOIN `TblAccount` ada ON p.`AccIdDiscountAllowed` = ada.`Id`
LEFT JOIN `TblAccount` adr ON p.`AccIdDiscountReceived` = adr.`Id`
LEFT JOIN `TblAccount` arp ON p.`AccIdRetentionPayable` = arp.`Id`
LEFT JOIN `TblAccount` arr ON p.`AccIdRetentionReceivable` = arr.`Id`
LEFT JOIN `TblAccount` auf ON p.`AccIdUndepositedFunds` = auf.`Id`
LEFT JOIN `TblAccount` aobe ON p.`AccIdOpeningBalanceEquity` = aobe.`Id`
WHERE p.`Id` = 1;";

            var result = await GetDataSingleAsync<Preference?>(SqlQuery);

            // If no preferences exist, create default
            if (result == null)
            {
                // SqlQuery is overwritten by the insert below, so the select is kept for the
                // re-read.
                var selectQuery = SqlQuery;
                SqlQuery = "INSERT INTO `TblPreference` (`Id`) VALUES (1);";
                await ExecuteAsync(SqlQuery);

                // If the re-read still returns nothing, a bare model with Id 1 is returned so
                // callers never get null.
                result = await GetDataSingleAsync<Preference?>(selectQuery) ?? new Preference { Id = 1 };
            }

            return result;
        }

        public async Task<bool> UpdateAsync(Preference model)
        {
            // Must run before the update: it throws on out-of-range values and also rewrites the
            // model (enum fallbacks, dates, CostingMethodFrom) that the update then binds.
            await ValidateAndOptimizeModelAsync(model);
            // CostingMethodFrom must stay before CostingMethod in this SET list. MySQL applies
            // single-table assignments left to right, so the IF compares against the stored
            // method; set after, it would compare the new value with itself and never move the
            // date.
            SqlQuery = @"
UPDATE `TblPreference` SET
    `AccIdReceivable` = @AccIdReceivable, `AccIdPayable` = @AccIdPayable,
    `AccIdIncome` = @AccIdIncome, `AccIdCogs` = @AccIdCogs, `AccIdAsset` = @AccIdAsset,
    `AccIdRoundOff` = @AccIdRoundOff, `AccIdDiscountAllowed` = @AccIdDiscountAllowed,
    `AccIdDiscountReceived` = @AccIdDiscountReceived, `AccIdRetentionPayable` = @AccIdRetentionPayable,
    `AccIdRetentionReceivable` = @AccIdRetentionReceivable, `AccIdUndepositedFunds` = @AccIdUndepositedFunds,
    `AccIdRealizedExchangeGainLoss` = @AccIdRealizedExchangeGainLoss,
    `AccIdInventoryUsage`=@AccIdInventoryUsage,
    `AccIdPDCReceivable`=@AccIdPDCReceivable,
    `AccIdPDCPayable`=@AccIdPDCPayable,
    `AccIdOpeningBalanceEquity` = @AccIdOpeningBalanceEquity,
    `AccIdUnCategorizedExpenses` = @AccIdUnCategorizedExpenses, `AccIdUnCategorizedIncome` = @AccIdUnCategorizedIncome,
    `AccIdExcessPaymentIncome` = @AccIdExcessPaymentIncome,
    `EnableRoundOff` = @EnableRoundOff, `RoundOffMode` = @RoundOffMode, `AllowSaleIfNoStock` = @AllowSaleIfNoStock,
    `AllowNegativeStock` = @AllowNegativeStock, `AllowMultiWarehouseInTransaction` = @AllowMultiWarehouseInTransaction, `AllowZeroCostPosting` = @AllowZeroCostPosting, `AllowEditPostedVoucher` = @AllowEditPostedVoucher,
    `AllowBackdatedEntry` = @AllowBackdatedEntry, `RequireApprovalForCreditInvoice` = @RequireApprovalForCreditInvoice,
    `ShowCostPriceToSalesUser` = @ShowCostPriceToSalesUser, `EnableMultiCurrency` = @EnableMultiCurrency,
    `AutoAllocatePayments` = @AutoAllocatePayments, `CancelJournalMode` = @CancelJournalMode,
    `FirstEstimateNumber` = @FirstEstimateNumber, `FirstInvoiceNumber` = @FirstInvoiceNumber,
    `FirstJournalVoucherNumber` = @FirstJournalVoucherNumber, `FirstPurchaseOrderNumber` = @FirstPurchaseOrderNumber,
    `FirstSalesOrderNumber` = @FirstSalesOrderNumber, `FirstBillNumber` = @FirstBillNumber,
    `AmountDecimalPlaces` = @AmountDecimalPlaces, `QtyDecimalPlaces` = @QtyDecimalPlaces,
    `RateDecimalPlaces` = @RateDecimalPlaces,`AccIdInterBranchClearing`=@AccIdInterBranchClearing,
    `AccIdGoodsReceivedNotInvoiced` = @AccIdGoodsReceivedNotInvoiced,
    `EnableDispatchCenter` = @EnableDispatchCenter, `DispatchStartDate` = @DispatchStartDate,
    `DispatchForInvoice` = @DispatchForInvoice, `DispatchForDeliveryNote` = @DispatchForDeliveryNote,
    `DispatchForVendorCredit` = @DispatchForVendorCredit,
    `BatchAllocationMode` = @BatchAllocationMode, `BatchAllocationRule` = @BatchAllocationRule,
    `SkipExpiredBatches` = @SkipExpiredBatches, `MinShelfLifeDaysForSales` = @MinShelfLifeDaysForSales,
    `AutoCreateBatchOnStockIn` = @AutoCreateBatchOnStockIn,
    `EnableArabicLanguage` = @EnableArabicLanguage,
    `CostingMethodFrom` = IF(`CostingMethod` <> @CostingMethod, @CostingMethodFrom, `CostingMethodFrom`),
    `CostingMethod` = @CostingMethod
WHERE `Id` = 1;";

            var result = await ExecuteAsync(SqlQuery, model);
            // True only when the database reports an affected row for Id 1.
            return result > 0;
        }
        /// <summary>
        /// Always returns true or throws; the work is synchronous and the Task is only for the
        /// interface.
        /// </summary>
        public Task<bool> ValidateAndOptimizeModelAsync(Preference model)
        {
            // Each precision accepts 0 to 6 inclusive; for example, 2 gives amounts like 10.25.
            if (model.AmountDecimalPlaces < 0 || model.AmountDecimalPlaces > 6)
                throw new InvalidOperationException("Amount decimal places must be between 0 and 6.");

            if (model.QtyDecimalPlaces < 0 || model.QtyDecimalPlaces > 6)
                throw new InvalidOperationException("Quantity decimal places must be between 0 and 6.");

            if (model.RateDecimalPlaces < 0 || model.RateDecimalPlaces > 6)
                throw new InvalidOperationException("Rate decimal places must be between 0 and 6.");

            if (model.FirstInvoiceNumber < 1)
                throw new InvalidOperationException("First invoice number must be at least 1.");

            // An enum value that isn't a defined member, such as a cast from an unknown int, falls
            // back silently instead of throwing.
            if (!Enum.IsDefined(model.RoundOffMode))
                model.RoundOffMode = RoundOffMode.Full;

            // Dispatch Center — if enabled, the start date must exist (default = today).
            // Normalised to date-only.
            if (model.EnableDispatchCenter && model.DispatchStartDate == null)
                model.DispatchStartDate = DateTime.Today;
            // Runs even when the dispatch center is off, so any stored start date loses its time
            // part.
            model.DispatchStartDate = model.DispatchStartDate?.Date;

            // Batch & Expiry — enum sanity guards, and a sane range for the sell-by window.
            if (!Enum.IsDefined(model.BatchAllocationMode))
                model.BatchAllocationMode = BatchAllocationMode.Manual;
            if (!Enum.IsDefined(model.BatchAllocationRule))
                model.BatchAllocationRule = BatchAllocationRule.Fifo;
            // 3650 days is about ten years; 0 means no minimum.
            if (model.MinShelfLifeDaysForSales < 0 || model.MinShelfLifeDaysForSales > 3650)
                throw new InvalidOperationException("Minimum shelf life for sales must be between 0 and 3650 days.");

            // Costing mode: anything not a known enum value falls back to FIFO.
            if (!Enum.IsDefined(model.CostingMethod))
                model.CostingMethod = CostingMethod.Fifo;
            // The date from which a switched-to mode is trusted: today on EVERY save — the
            // update stores CostingMethodFrom only when the mode actually changed.
            model.CostingMethodFrom = DateTime.Today;

            return Task.FromResult(true);
        }

        #region  --- E-Invoicing (ZATCA KSA) -------------------------------------------------------

        /// <summary>
        /// Refuse a regime that doesn't fit the company's country: ZATCA only for Saudi Arabia,
        /// Peppol only for the United Arab Emirates.
        /// </summary>
        public async Task EnsureRegimeFitsCountryAsync(int regime)
        {
            // Regime codes: 0 off, 1 or 2 ZATCA, 3 Peppol. Any other value, on any country, ends
            // at the range check below.
            if (regime == 0) return;              // turning it off — fine
            // Only the first company row is consulted. A missing company or country gives null,
            // which fails every non-zero regime.
            SqlQuery = "SELECT c.`Code` FROM `TblTenantCompany` tc LEFT JOIN `TblCountries` c ON c.`Id` = tc.`CountryId` LIMIT 1;";
            // Trimmed and upper-cased, so " sa" is treated as "SA".
            var country = (await ExecuteScalarAsync<string>(SqlQuery))?.Trim().ToUpperInvariant();
            if (regime is 1 or 2 && country != "SA")
                throw new InvalidOperationException("ZATCA e-invoicing is only for companies in Saudi Arabia.");
            if (regime == 3 && country != "AE")
                throw new InvalidOperationException("Peppol e-invoicing is only for companies in the United Arab Emirates.");
            if (regime is < 0 or > 3)
                throw new InvalidOperationException("Choose an e-invoicing option.");
        }

        /// <summary>
        /// Save the chosen regime + gateway. <paramref name="apiKeyEncrypted"/> is only persisted when it's
        /// non-null (a blank entry in the form means "keep the existing key").
        /// </summary>
        public async Task<bool> SaveEInvoiceSettingsAsync(int regime, string? gatewayUrl, string? apiKeyEncrypted, int userId)
        {
            const string sql = @"UPDATE `TblPreference` SET `EInvoiceRegime` = @Regime, `EInvoiceGatewayUrl` = @GatewayUrl, `EInvoiceGatewayApiKeyEncrypted` = @ApiKey WHERE `Id` = 1;";
            const string sqlKeyKept = @"UPDATE `TblPreference` SET `EInvoiceRegime` = @Regime, `EInvoiceGatewayUrl` = @GatewayUrl WHERE `Id` = 1;";

            // Only null keeps the stored key; an empty string is not null and replaces it.
            SqlQuery = apiKeyEncrypted != null ? sql : sqlKeyKept;
            var rows = await ExecuteAsync(SqlQuery,
                new { Regime = regime, GatewayUrl = gatewayUrl, ApiKey = apiKeyEncrypted });
            return rows > 0;
        }

        /// <summary>
        /// Save the UAE Peppol ASP — the secret arrives encrypted by the CALLER (the repository
        /// stores ciphertext only). A blank secret keeps the existing one EXCEPT with Fenrezo, which
        /// takes none: its environment, client id and secret are always cleared.
        /// </summary>
        public async Task<bool> SaveUaeAspAsync(string aspCode, int? environment, string? clientId,
            string? clientSecretEncrypted, DateTime? startDate)
        {
            // aspCode must not be null. It is upper-cased before the known-code check, so
            // "fenrezo" and "FENREZO" are the same ASP.
            aspCode = aspCode.Trim().ToUpperInvariant();
            if (!UaeAspCodes.IsKnown(aspCode))
                throw new InvalidOperationException("Choose the e-invoicing service provider (ASP).");

            var fenrezo = aspCode == "FENREZO";   // nothing to key
            // Environment codes 1 and 2 are sandbox and production.
            if (!fenrezo && environment is not (1 or 2))
                throw new InvalidOperationException("Choose the ASP's environment (sandbox or production).");
            if (!fenrezo && string.IsNullOrWhiteSpace(clientId))
                throw new InvalidOperationException("Enter the API client id your ASP gave you.");

            // A null secret keeps the stored one through IFNULL; Fenrezo always clears it.
            SqlQuery = @"
UPDATE `TblPreference`
SET `UaeAspCode` = @AspCode, `UaeAspEnvironment` = @Environment, `UaeAspClientId` = @ClientId,
    `UaeAspClientSecretEncrypted` = IF(@Fenrezo, NULL, IFNULL(@Secret, `UaeAspClientSecretEncrypted`)),
    `UaeEInvoiceStartDate` = @StartDate
WHERE `Id` = 1;";
            // This update is already applied when the secret check below throws. clientId! holds
            // because the non-Fenrezo branch has checked it above.
            var rows = await ExecuteAsync(SqlQuery, new
            {
                AspCode = aspCode,
                Environment = fenrezo ? (int?)null : environment,
                ClientId = fenrezo ? null : clientId!.Trim(),
                Secret = clientSecretEncrypted,
                Fenrezo = fenrezo,
                StartDate = startDate?.Date
            });

            // Everyone but Fenrezo must end up with a stored secret — just entered or kept from
            // before — otherwise the form could look saved while signing in stays impossible.
            if (!fenrezo && string.IsNullOrEmpty(
                    await ExecuteScalarAsync<string>("SELECT `UaeAspClientSecretEncrypted` FROM `TblPreference` WHERE `Id` = 1;")))
                throw new InvalidOperationException("Enter the API client secret your ASP gave you.");

            return rows > 0;
        }

        /// <summary>
        /// Save the EGS unit's registration — the ids the onboarding produces (the two UIDs are
        /// VALIDATED as guids, not assumed), the Phase-2 go-live date, and optionally the
        /// environment (anything but a known one is stored as none).
        /// </summary>
        public async Task<bool> SaveEgsDeviceAsync(string? clientUid, string? deviceUid, string? computerUniqueId,
            DateTime? phase2StartDate, int? environment)
        {
            // Both UIDs are parsed while the parameter object is built, before the statement runs,
            // so an invalid UID throws with nothing written.
            SqlQuery = @"UPDATE `TblPreference` SET `EgsClientUid` = @ClientUid, `EgsDeviceUid` = @DeviceUid, `EgsComputerUniqueId` = @ComputerUniqueId,
    `ZatcaPhase2StartDate` = @StartDate, `ZatcaEnvironment` = @Environment WHERE `Id` = 1;";

            return await ExecuteAsync(SqlQuery, new
            {
                ClientUid = ParseGuidId(clientUid, "EGS Client UID"),
                DeviceUid = ParseGuidId(deviceUid, "EGS Device UID"),
                ComputerUniqueId = string.IsNullOrWhiteSpace(computerUniqueId) ? null : computerUniqueId.Trim(),
                StartDate = phase2StartDate?.Date,
                Environment = environment is 1 or 2
                    ? environment : null
            }) > 0;
        }

        /// <summary>An id that is either blank or must parse as a guid.</summary>
        internal static Guid? ParseGuidId(string? value, string label)
        {
            // Blank or whitespace-only means "no id" and is stored as NULL; otherwise surrounding
            // spaces are trimmed before parsing.
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (!Guid.TryParse(value.Trim(), out var guid))
                throw new InvalidOperationException(label + " is not a valid id.");
            return guid;
        }

        #endregion



    }
}
