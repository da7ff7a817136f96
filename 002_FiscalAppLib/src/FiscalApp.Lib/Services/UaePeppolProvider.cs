using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services.UaeAsp;
using FiscalApp.Models;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.TransModels.SalesModels;
using Microsoft.Extensions.Caching.Memory;

namespace FiscalApp.Lib.Services;

/// <summary>
/// The UAE 5-corner (PEPPOL) e-invoicing provider. Documents go through an
/// accredited e-invoicing service provider (ASP): Fenrezo's route with the
/// credentials assigned to the company, or a partner ASP with its own OAuth
/// client. The record stays ours.
///
/// Acceptance by the ASP is not delivery: it is not delivery to the customer
/// and not a report to the FTA, so an accepted document stays Submitted until
/// the network reports it delivered.
/// </summary>
public class UaePeppolProvider : IEInvoiceProvider
{
    /// <summary>
    /// Cache key for a company's Fenrezo route from the master DB, held five
    /// minutes, so a document isn't held up by lookups.
    /// </summary>
    public static string RouteCacheKey(int companyId) => $"uae_route_{companyId}";

    private readonly IUaeEInvoiceRepository _uae;
    private readonly IEInvoiceRecordRepository _records;
    private readonly IEnumerable<IUaeAspConnector> _connectors;
    private readonly ICompanyRepository _master;
    private readonly IEmailCredentialProtector _protector;
    private readonly IMemoryCache _cache;
    public UaePeppolProvider(IUaeEInvoiceRepository uae, IEInvoiceRecordRepository records,
        IEnumerable<IUaeAspConnector> connectors, ICompanyRepository master,
        IEmailCredentialProtector protector, IMemoryCache cache) { _uae = uae; _records = records; _connectors = connectors; _master = master; _protector = protector; _cache = cache; }

    public EInvoiceRegime Regime => EInvoiceRegime.UaePeppol;

    public async Task<EInvoiceResult> SubmitInvoiceAsync(ITransactionMasterBase document, TenantEInvoiceConfig config)
    {
        var refType = document is CreditNoteMaster ? "CreditNote" : "Invoice";
        var fenrezoRouted = config.UaeAspCode == "FENREZO";
        string? submittedId = null;
        try
        {
            var doc = document is CreditNoteMaster ? await _uae.LoadCreditNoteAsync(document.Id) : await _uae.LoadInvoiceAsync(document.Id);
            if (doc == null) return Failed("Document not found.");
            if (config.UaeEInvoiceStartDate is { } start && doc.VchDateTime.Date < start.Date)
                return NotSent("Dated before the UAE e-invoicing start date: not sent.");
            if (!doc.IsB2B) return NotSent("B2C document: not sent (UAE e-invoicing covers B2B and B2G).");

            // Resolved before the already-held check below: that check asks the
            // status API through the same route the document was submitted by.
            var route = await ResolveAsync(config);
            var problems = UaeDocumentRules.Check(doc);
            if (problems.Any()) return Failed(UaeDocumentRules.Describe(problems));

            // Already held by the network. Don't submit again: every resubmission
            // would create another document, and the same invoice would live on
            // the network two or three times under different ids. The question
            // belongs to the status API.
            var existing = await _records.GetByRefAsync(refType, doc.Id);
            if (existing != null && existing.Regime == EInvoiceRegime.UaePeppol
                && !string.IsNullOrWhiteSpace(existing.Uuid))
            {
                submittedId = existing.Uuid;
                return await StatusResultAsync(route, refType, doc.Id, doc.FullVchNo, existing.Uuid);
            }

            var result = await route.Connector.SubmitAsync(route.Credentials, doc);
            submittedId = result.DocumentId;

            // Recorded before the outcome is read. Fenrezo-routed documents are
            // stamped FENREZO; a partner's carry its connector's code.
            await _uae.SetAspStateAsync(refType, doc.Id, fenrezoRouted ? "FENREZO" : route.Connector.AspCode, result.AspStatus, false);

            // Fenrezo only: the submission is recorded in the master DB, so where
            // the invoice stands is visible there too.
            if (fenrezoRouted)
                await _master.RecordEInvoiceSubmissionAsync(route.Fenrezo!.CompanyId, route.Fenrezo.PartnerAspId,
                    refType, doc.Id, doc.FullVchNo, result.DocumentId, result.AspStatus,
                    result.RawResponse ?? string.Join(" ", result.Messages));

            var detail = Message(route, result.Messages);
            var raw = fenrezoRouted ? detail : Join(detail, result.RawResponse);
            return result.Outcome switch
            {
                AspOutcome.Delivered => new EInvoiceResult { Success = true, Status = EInvoiceStatus.Delivered, Uuid = result.DocumentId, RawResponse = fenrezoRouted ? "Delivered and reported." : result.RawResponse },
                AspOutcome.Accepted => new EInvoiceResult { Success = true, Status = EInvoiceStatus.Submitted, Uuid = result.DocumentId, RawResponse = fenrezoRouted ? AcceptedText : Join(AcceptedText, result.RawResponse) },
                AspOutcome.Rejected => new EInvoiceResult { Success = false, Status = EInvoiceStatus.Error, ErrorMessage = detail, RawResponse = raw },
                _ => new EInvoiceResult { Success = false, Status = EInvoiceStatus.Submitted, Uuid = result.DocumentId, ErrorMessage = detail, RawResponse = raw },
            };
        }
        catch (Exception ex)
        {
            var failed = Failed(fenrezoRouted ? FenrezoMessageFilter.Filter(new[] { ex.Message }) : ex.Message);
            failed.Uuid = submittedId;
            return failed;
        }
    }

    /// <summary>
    /// Asks the ASP where a submitted document stands and writes the answer to
    /// the record. Same interpretation as the submission outcome: acceptance by
    /// the ASP is reported as Submitted, not as delivered.
    /// </summary>
    public async Task<EInvoiceResult> RefreshStatusAsync(string refType, int id, TenantEInvoiceConfig config)
    {
        var record = await _records.GetByRefAsync(refType, id);
        if (record == null || string.IsNullOrWhiteSpace(record.Uuid))
            return new EInvoiceResult { Success = false, Status = record?.Status ?? EInvoiceStatus.NotSent,
                ErrorMessage = "Not held by the e-invoicing service yet." };
        EInvoiceResult result;
        try
        {
            var route = await ResolveAsync(config);
            result = await StatusResultAsync(route, refType, id, null, record.Uuid);
        }
        catch (Exception ex)
        {
            // No new status is written: a check that can't be made says so,
            // and the record keeps what it knew.
            var err = config.UaeAspCode == "FENREZO" ? FenrezoMessageFilter.Filter(new[] { ex.Message }) : ex.Message;
            return new EInvoiceResult { Success = false, Status = record.Status, ErrorMessage = err };
        }
        record.Status = result.Status;
        record.ResponseLog = result.RawResponse ?? result.ErrorMessage ?? record.ResponseLog;
        await _records.UpsertAsync(record);
        return result;
    }

    /// <param name="documentNo">
    /// The submitted document's own number, passed on to the master DB record;
    /// null when the status is refreshed on its own.
    /// </param>
    private async Task<EInvoiceResult> StatusResultAsync(Route route, string refType, int id, string? documentNo, string uuid)
    {
        var status = await route.Connector.GetStatusAsync(route.Credentials, uuid);
        await _uae.SetAspStateAsync(refType, id, route.Fenrezo != null ? "FENREZO" : route.Connector.AspCode, status.AspStatus, true);

        // Fenrezo only: where the invoice stands is recorded in the master DB.
        // Status the network could not understand is left out rather than guessed.
        if (route.Fenrezo != null && status.Outcome != AspOutcome.Unknown)
            await _master.RecordEInvoiceSubmissionAsync(route.Fenrezo.CompanyId, route.Fenrezo.PartnerAspId, refType, id,
                documentNo, uuid, status.AspStatus, status.RawResponse);

        var detail = Message(route, status.Messages);
        return status.Outcome switch
        {
            AspOutcome.Delivered => new EInvoiceResult { Success = true, Status = EInvoiceStatus.Delivered, Uuid = uuid,
                RawResponse = route.Fenrezo != null ? "Delivered to the customer and reported to the FTA." : status.RawResponse },
            AspOutcome.Rejected => new EInvoiceResult { Success = false, Status = EInvoiceStatus.Error, Uuid = uuid,
                ErrorMessage = detail, RawResponse = route.Fenrezo != null ? detail : Join(detail, status.RawResponse) },
            AspOutcome.Accepted => new EInvoiceResult { Success = true, Status = EInvoiceStatus.Submitted, Uuid = uuid,
                RawResponse = route.Fenrezo != null ? AcceptedText : Join(AcceptedText, status.RawResponse) },
            _ => new EInvoiceResult { Success = false, Status = EInvoiceStatus.Submitted, Uuid = uuid, ErrorMessage = detail,
                RawResponse = route.Fenrezo != null ? AcceptedText : Join(detail, status.RawResponse) },
        };
    }

    /// <summary>Reachability and credentials, short of an invoice.</summary>
    public async Task<string> TestConnectionAsync(TenantEInvoiceConfig config)
    {
        var route = await ResolveAsync(config);
        try { await route.Connector.TestAsync(route.Credentials); }
        catch (Exception ex) when (route.Fenrezo != null) { throw new InvalidOperationException(FenrezoMessageFilter.Filter(new[] { ex.Message })); }
        return route.Fenrezo != null
            ? "Connected to Fenrezo e-invoicing."
            : $"Connected to {UaeAspCodes.NameOf(route.Connector.AspCode)}.";
    }

    /// <summary>
    /// Who to submit to and with which credentials. A partner ASP uses the
    /// client the tenant configured; for Fenrezo, what Fenrezo assigned this
    /// company comes from the master DB, cached, with the secret stored there
    /// as ciphertext and decrypted here.
    /// </summary>
    private async Task<Route> ResolveAsync(TenantEInvoiceConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.UaeAspCode))
            throw new InvalidOperationException("No e-invoicing service provider is chosen. Choose one in Settings › E-Invoicing.");
        if (config.UaeAspCode != "FENREZO")
        {
            // A partner ASP, with the OAuth client configured for the tenant and
            // the connector's base URL for the chosen environment.
            var connector = Connector(config.UaeAspCode!);
            return new Route(connector, new AspCredentials
            {
                BaseUrl = connector.DefaultBaseUrl(config.UaeAspEnvironment ?? 1),
                ClientId = config.UaeAspClientId ?? "",
                ClientSecret = config.UaeAspClientSecret ?? "",
                Trn = config.SellerVatNumber,
            }, null);
        }

        // Fenrezo: the route the master DB holds for this company; the secret is
        // ciphertext there and is decrypted here. A missing route is cached too,
        // for five minutes.
        if (config.CompanyId is not { } companyId || companyId <= 0)
            throw new InvalidOperationException("The company isn't known for Fenrezo e-invoicing.");
        var fenrezo = await _cache.GetOrCreateAsync(RouteCacheKey(companyId), async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5);
            var (route, enc) = await _master.GetFenrezoAspRouteAsync(companyId);
            if (route != null && !string.IsNullOrEmpty(enc)) route.ClientSecret = _protector.Decrypt(enc);
            return route;
        });
        if (fenrezo == null)
            throw new InvalidOperationException("Fenrezo e-invoicing isn't activated for this company yet. Contact Fenrezo support.");
        if (fenrezo.Status != EInvoiceLinkStatus.Approved || string.IsNullOrEmpty(fenrezo.ClientId) || string.IsNullOrEmpty(fenrezo.ClientSecret))
            throw new InvalidOperationException("Fenrezo e-invoicing isn't active for this company. Contact Fenrezo support.");
        var fenrezoConnector = Connector(fenrezo.AspCode);
        return new Route(fenrezoConnector, new AspCredentials
        {
            BaseUrl = string.IsNullOrWhiteSpace(fenrezo.BaseUrl) ? fenrezoConnector.DefaultBaseUrl(fenrezo.Environment) : fenrezo.BaseUrl,
            SubmitPath = fenrezo.SubmitPath, ClientId = fenrezo.ClientId, ClientSecret = fenrezo.ClientSecret, Trn = fenrezo.Trn,
        }, fenrezo);
    }

    private IUaeAspConnector Connector(string code) => _connectors.FirstOrDefault(c => c.AspCode == code)
        ?? throw new InvalidOperationException($"E-invoicing with {UaeAspCodes.NameOf(code)} isn't available yet.");

    private static string Message(Route route, List<string> messages) => route.Fenrezo != null
        ? FenrezoMessageFilter.Filter(messages)
        : (messages.Count > 0 ? string.Join(" ", messages) : "Refused by the e-invoicing service.");

    /// <summary>What an acceptance by the ASP means, stated plainly for the user.</summary>
    public const string AcceptedText = "Accepted by the e-invoicing network. Delivery to the customer and reporting to the FTA are in progress.";

    /// <summary>The record wants messages; a wire body joins them when there is one.</summary>
    private static string Join(string first, string? raw) => string.IsNullOrWhiteSpace(raw) ? first : first + "\n\n" + raw;

    private static EInvoiceResult Failed(string message) =>
        new() { Success = false, Status = EInvoiceStatus.Error, ErrorMessage = message, RawResponse = message };

    private static EInvoiceResult NotSent(string message) =>
        new() { Success = true, Status = EInvoiceStatus.NotSent, RawResponse = message };

    /// <summary>Who to ask, and how to be asked — resolved once per submission and handed whole to each step.</summary>
    private sealed record Route(IUaeAspConnector Connector, AspCredentials Credentials, FenrezoAspRoute? Fenrezo);
}
