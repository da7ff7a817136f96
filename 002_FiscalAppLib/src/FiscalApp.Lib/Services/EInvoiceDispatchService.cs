/*
 * Sends a transaction document to the e-invoicing provider that matches the tenant's configured
 * regime, and builds that configuration from stored preferences and company data.
 * GetTenantConfigAsync reads both repositories afresh on each call and decrypts the stored
 * secrets, and each instance operation starts from it. ProcessDocumentAsync picks the provider
 * whose Regime matches. The exception is a KSA Phase 2 tenant with a document dated before the
 * Phase 2 start, which goes to the Phase 1 provider. ResendAndRecordAsync rebuilds a minimal
 * document from its stored date and totals, submits it by that path, and upserts the outcome with
 * a snapshot of seller details.
 */
using FiscalApp.Lib.Repositories;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Services;

public class EInvoiceDispatchService : IEInvoiceDispatchService
{
    /// <summary>
    /// Providers are chosen by matching Regime, with the first match in enumeration order winning,
    /// or for UAE status refresh by concrete type.
    /// </summary>
    private readonly IEnumerable<IEInvoiceProvider> _providers;
    private readonly IPreferenceRepository _preferenceRepo;
    private readonly ITenantCompanyRepository _tenantCompanyRepo;
    private readonly IEmailCredentialProtector _protector;
    private readonly IEInvoiceRecordRepository _records;
    private readonly ITenantContext _tenantContext;

    public EInvoiceDispatchService(
        IEnumerable<IEInvoiceProvider> providers,
        IPreferenceRepository preferenceRepo,
        ITenantCompanyRepository tenantCompanyRepo,
        IEmailCredentialProtector protector,
        IEInvoiceRecordRepository records,
        ITenantContext tenantContext)
    {
        _providers = providers;
        _preferenceRepo = preferenceRepo;
        _tenantCompanyRepo = tenantCompanyRepo;
        _protector = protector;
        _records = records;
        _tenantContext = tenantContext;
    }

    public async Task<EInvoiceResult> RefreshUaeStatusAsync(string refType, int id)
    {
        var config = await GetTenantConfigAsync();
        // Under any other regime this returns a failed result with status None instead of
        // throwing.
        if (config.Regime != EInvoiceRegime.UaeFta)
            return new EInvoiceResult { Success = false, Status = EInvoiceStatus.None, ErrorMessage = "UAE e-invoicing is not on." };

        // This is selected by concrete type, not by Regime, so it throws unless a
        // UaePeppolProvider itself is registered.
        var provider = _providers.OfType<UaePeppolProvider>().FirstOrDefault()
            ?? throw new InvalidOperationException("The UAE e-invoicing provider is not registered.");
        return await provider.RefreshStatusAsync(refType, id, config);
    }

    public async Task<EInvoiceResult> ResendAndRecordAsync(string refType, int id)
    {
        var config = await GetTenantConfigAsync();
        // Any refType other than "CreditNote" is treated as an invoice, and only Id is set at this
        // point.
        ITransactionMasterBase doc = refType == "CreditNote" ? new CreditNoteMaster { Id = id } : new InvoiceMaster { Id = id };
        // The date and totals decide the Phase 1 path and go into its QR.
        var egs = new KsaEgsRepository(_tenantContext);
        // If no stored row is found, VchDateTime stays default. IsBeforePhase2Start rejects a
        // default date, so the document takes the provider of the configured regime.
        if (await (refType == "CreditNote" ? egs.LoadCreditNoteAsync(id) : egs.LoadInvoiceAsync(id)) is { } stored)
            (doc.VchDateTime, doc.TotalAmountWithTax, doc.TotalTaxAmount) = (stored.VchDateTime, stored.TotalAmountWithTax, stored.TotalTaxAmount);
        // ProcessDocumentAsync loads the configuration again, while the snapshot fields below use
        // the copy loaded at the top of this method.
        var result = await ProcessDocumentAsync(doc);

        // The record is written whether the submission succeeded or failed. ResponseLog falls back
        // to the error message, and Regime falls back to the configured regime only when the
        // provider left it null.
        await _records.UpsertAsync(new EInvoiceRecord
        {
            RefType = refType,
            RefTrId = id,
            Uuid = result.Uuid,
            Hash = result.Hash,
            QrCode = result.QrCodeBase64,
            Status = result.Status,
            SubmittedAt = DateTime.UtcNow,
            ResponseLog = result.RawResponse ?? result.ErrorMessage,
            Icv = result.Icv,
            Pih = result.Pih,
            Regime = result.Regime ?? config.Regime,
            CountryCodeSnapshot = config.CountryCode,
            SellerNameEnSnapshot = config.SellerNameEn,
            SellerNameArSnapshot = config.SellerNameAr,
            SellerVatNumberSnapshot = config.SellerVatNumber,
        });

        return result;
    }

    /// <summary>
    /// Resolves the configured regime, loads its provider, and submits the document.
    /// Returns the provider's result (a successful empty result when no regime is configured).
    /// </summary>
    public async Task<EInvoiceResult> ProcessDocumentAsync(ITransactionMasterBase document)
    {
        var config = await GetTenantConfigAsync();

        // A tenant with no regime gets a successful empty result, so callers cannot tell
        // "disabled" apart from "submitted" by Success alone.
        if (config.Regime == EInvoiceRegime.None)
            return new EInvoiceResult { Success = true, Status = EInvoiceStatus.None };

        // ZATCA Phase 2: documents dated before the configured Phase 2
        // start date take the Phase 1 QR rule set even when Phase 2 is the regime.
        // Null start date = no boundary (at-go-live tenant).
        if (config.Regime == EInvoiceRegime.KsaPhase2 && IsBeforePhase2Start(config, document.VchDateTime))
        {
            // Only the date parts are compared. A document timed late on the day before the start
            // date takes Phase 1, and one on the start day itself takes Phase 2. First throws if
            // no Phase 1 provider is registered.
            var phase1Result = await _providers.First(p => p.Regime == EInvoiceRegime.KsaPhase1).SubmitInvoiceAsync(document, config);
            // Without this, ResendAndRecordAsync would fall back to the configured KsaPhase2
            // regime when recording the document.
            phase1Result.Regime = EInvoiceRegime.KsaPhase1; // recorded under Phase 1
            return phase1Result;
        }

        // If several providers share a regime, the first one enumerated is used.
        var provider = _providers.FirstOrDefault(p => p.Regime == config.Regime)
            ?? throw new InvalidOperationException($"No e-invoice provider registered for regime '{config.Regime}'.");

        return await provider.SubmitInvoiceAsync(document, config);
    }

    /// <summary>
    /// True when a ZATCA KSA Phase 2 tenant's document must take the Phase 1 path:
    /// Phase 2 has a recorded start date and the invoice is dated before it.
    /// </summary>
    public static bool IsBeforePhase2Start(TenantEInvoiceConfig config, DateTime vchDate)
        => config.ZatcaPhase2StartDate.HasValue
        && vchDate != default
        && vchDate.Date < config.ZatcaPhase2StartDate.Value.Date;

    /// <summary>
    /// The preference row is dereferenced without a null check, whereas a missing company only
    /// leaves the seller and country fields null.
    /// </summary>
    public async Task<TenantEInvoiceConfig> GetTenantConfigAsync()
    {
        var pref = await _preferenceRepo.GetAsync();
        var company = await _tenantCompanyRepo.Get();

        // The regime is cast without range checking. ZatcaEnvironment keeps only 1 or 2, and any
        // other value, or null, becomes null. UaeAspCode is trimmed and upper-cased, so " abc "
        // becomes "ABC". Blank ciphertexts yield null without calling Decrypt.
        return new TenantEInvoiceConfig
        {
            Regime = (EInvoiceRegime)pref.EInvoiceRegime,
            CountryCode = company?.country?.Code,
            SellerNameEn = company?.CompanyRegName,
            SellerNameAr = company?.CompanyRegRegionalName,
            SellerVatNumber = company?.CompanyVatRegNumber,
            GatewayUrl = pref.EInvoiceGatewayUrl,
            GatewayApiKey = string.IsNullOrWhiteSpace(pref.EInvoiceGatewayApiKeyEncrypted)
                ? null
                : _protector.Decrypt(pref.EInvoiceGatewayApiKeyEncrypted),
            EgsClientUid = pref.EgsClientUid?.ToString(),
            EgsDeviceUid = pref.EgsDeviceUid?.ToString(),
            EgsComputerUniqueId = pref.EgsComputerUniqueId,
            ZatcaPhase2StartDate = pref.ZatcaPhase2StartDate,
            ZatcaEnvironment = pref.ZatcaEnvironment is 1 or 2 ? (ZatcaEnvironment)pref.ZatcaEnvironment.Value : null,
            CompanyId = _tenantContext.CompanyId,
            UaeAspCode = string.IsNullOrWhiteSpace(pref.UaeAspCode) ? null : pref.UaeAspCode.Trim().ToUpperInvariant(),
            UaeAspEnvironment = pref.UaeAspEnvironment,
            UaeAspClientId = pref.UaeAspClientId,
            UaeAspClientSecret = string.IsNullOrWhiteSpace(pref.UaeAspClientSecretEncrypted)
                ? null
                : _protector.Decrypt(pref.UaeAspClientSecretEncrypted),
            UaeEInvoiceStartDate = pref.UaeEInvoiceStartDate,
        };
    }
}
