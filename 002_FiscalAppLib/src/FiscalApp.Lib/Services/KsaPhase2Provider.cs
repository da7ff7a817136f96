using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.TransModels;

namespace FiscalApp.Lib.Services;

public partial class KsaPhase2Provider : IEInvoiceProvider
{
    /// <summary>The HttpClient registration in the host (base URL + any api key header + timeout).</summary>
    public const string HttpClientName = "EInvoiceGateway";
    private const string DeviceKeyHeader = "X-Device-Key";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IKsaEgsRepository _egs;
    private readonly IEInvoiceRecordRepository _records;

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public KsaPhase2Provider(IHttpClientFactory httpClientFactory, IKsaEgsRepository egs, IEInvoiceRecordRepository records)
    {
        _httpClientFactory = httpClientFactory;
        _egs = egs;
        _records = records;
    }

    public EInvoiceRegime Regime => EInvoiceRegime.KsaPhase2;

    public async Task<EInvoiceResult> SubmitInvoiceAsync(ITransactionMasterBase document, TenantEInvoiceConfig config)
    {
        EgsDocument? loaded = null;
        // The callback captures the loaded document even when the send fails, so the QR fallback
        // below can use its totals.
        EInvoiceResult result = await SendAsync(document, config, d => loaded = d);

        // Standard invoices come back cleared with a signed QR - that's the one to print.
        // Simplified ones (and standards ZATCA only reported) print the device's signed QR the gateway returns:
        // signature, stamp, public key, no URL - what the paper asks of a simplified reading.
        // Only an accepted one that came back without any QR gets a basic seller QR built here.
        if (loaded is { IsStandard: false } && result.Success && string.IsNullOrWhiteSpace(result.QrCodeBase64))
        {
            try
            {
                // Phase 1 TLV built from the document's own figures. A blank VAT number makes it
                // throw, and the result keeps no QR.
                result.QrCodeBase64 = KsaPhase1Provider.BuildTlvBase64(
                    config.SellerNameEn ?? "Company", config.SellerVatNumber ?? "",
                    loaded.VchDateTime, loaded.TotalAmountWithTax, loaded.TotalTaxAmount);
            }
            catch { /* leave whatever the gateway returned */ }
        }

        return result;
    }

    public async Task<EInvoiceTestResult> TestConnectionAsync(TenantEInvoiceConfig config)
    {
        string gateway = await TestGatewayAsync(config);
        var (warning, environmentNote) = await CheckEnvironmentAsync(config);
        return new EInvoiceTestResult { Message = gateway, Warning = warning, EnvironmentNote = environmentNote };
    }

    /// <summary>
    /// Phase 2's only real failure mode after onboarding is signing against the wrong half of
    /// ZATCA - the signature is right, the URLs point at the other cluster. The certificate
    /// embedded in any ZatcaResponse (the signed xml's X509IssuerName) says which one signed
    /// that invoice, so the last accepted document settles it - only authoritative once at
    /// least one accepted response exists.
    /// </summary>
    private async Task<(string? Warning, string? EnvironmentNote)> CheckEnvironmentAsync(TenantEInvoiceConfig config)
    {
        (string documentId, string? responseLog) = await _egs.GetLatestAcceptedResponseAsync();
        // With no accepted response yet, this returns only an informational note and no warning.
        if (string.IsNullOrWhiteSpace(responseLog))
            return (null, "The environment is checked against the device's certificate once ZATCA has accepted a document. None has been accepted yet.");

        string? certificate = ReadCertificateIssuer(responseLog);
        // Simulation markers are tested before production ones. An issuer matching neither leaves
        // the environment unknown.
        ZatcaEnvironment? signing = certificate is null ? null
            : certificate.Contains("PEZEINVOICESCA", StringComparison.OrdinalIgnoreCase)
              || certificate.Contains("einvoicing-sim", StringComparison.OrdinalIgnoreCase) ? ZatcaEnvironment.Simulation
            : certificate.Contains("PRZEINVOICESCA", StringComparison.OrdinalIgnoreCase)
              || certificate.Contains("einvoicing-prod", StringComparison.OrdinalIgnoreCase) ? ZatcaEnvironment.Production
            : null;

        if (signing is null)
        {
            // An issuer that mentions eInvoicing but matches neither cluster is treated as a test
            // certificate and returned as a warning.
            return certificate is not null && certificate.Contains("eInvoicing", StringComparison.OrdinalIgnoreCase)
                ? ($"Document {documentId} was signed with a ZATCA developer portal (test) certificate, which is neither simulation nor production. Onboard the device again.", null)
                : (null, $"The environment couldn't be read from document {documentId}'s certificate" + (certificate is null ? "" : $" ({certificate})") + ".");
        }

        string actual = signing == ZatcaEnvironment.Simulation ? "Simulation" : "Production";
        if (config.ZatcaEnvironment is null)
            return ($"The device's certificate is a {actual} one (document {documentId}), but no ZATCA Environment is set here. Set it to {actual}.", null);
        if (config.ZatcaEnvironment != signing)
            return ($"The ZATCA Environment here is {config.ZatcaEnvironment}, but the device's certificate is a {actual} one (document {documentId} was signed with it). " +
                    $"Set it to {actual}, or onboard the device again in {config.ZatcaEnvironment}.", null);

        return (null, $"Environment checked: the device's certificate is a {actual} one, as set here (document {documentId}).");
    }

    private static string? ReadCertificateIssuer(string responseLog)
    {
        // A stored response log can start with a totals note before the JSON, so parsing starts at
        // the first brace.
        int brace = responseLog.IndexOf('{');
        if (brace < 0) return null;
        EgsZatcaResponse? response;
        try { response = JsonSerializer.Deserialize<EgsZatcaResponse>(responseLog[brace..], Json); }
        catch { return null; }

        // Uses the signed XML, or the cleared invoice when that is absent. Either one may be raw
        // XML or Base64.
        string? signedXml = ReadXml(response?.SingedXML) ?? ReadXml(response?.ClearedInvoice);
        if (signedXml is null) return null;
        // Tolerates any namespace prefix and surrounding whitespace. The issuer is entity-decoded
        // because it sits inside XML.
        Match match = Regex.Match(signedXml, @"<(?:\w+:)?X509IssuerName>\s*([^<]+?)\s*</");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    private async Task<string> TestGatewayAsync(TenantEInvoiceConfig config)
    {
        if (config.Regime != EInvoiceRegime.KsaPhase2)
            throw new InvalidOperationException("Select ZATCA Phase 2 and save the settings first.");
        EnsureConfigured(config);

        // The gateway has no ping. A deliberately unbuildable document still meets the
        // credentials on the way in ('Invalid Transaction Id' = client known, device paired,
        // onboarding id and VAT match) and dies before reaching ZATCA - which tells us it's
        // wired up without filing anything.
        var probe = new EgsInvoiceRequest
        {
            ComputerUniqueId = config.EgsComputerUniqueId,
            SellerTaxId = config.SellerVatNumber,
            TrId = 0,
            FullVchNo = "TEST",
            VchDateTime = DateTime.Now,
            InvoiceType = 388,
            InvoiceTypeCode = 2,
            invoiceDtls = { new EgsInvoiceLine { ItemName = "Test", Qty = 1, Price = 1, TaxRate = 15, ExcludeVat = true } }
        };

        using HttpClient http = CreateClient(config);
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync("api/Invoice/ReportInvoiceSingle", probe);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("The gateway at " + config.GatewayUrl + " did not answer: " + ex.Message);
        }

        // The gateway answers with a JSON string, so the quotes are stripped before matching text.
        string body = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("The gateway refused the device key: " + body);

        // Only this rejection proves the credentials passed. Any other answer, including 200, is
        // thrown as unexpected.
        if (response.StatusCode == HttpStatusCode.BadRequest
            && body.Contains("Invalid Transaction Id", StringComparison.OrdinalIgnoreCase))
        {
            string? gatewayClient = await GetGatewayClientNameAsync(http, probe);
            return gatewayClient is null
                ? "Connected. The gateway accepted this company's client, device, onboarding id and VAT number."
                : $"Connected to the gateway's client \"{gatewayClient}\". It accepted this company's device, onboarding id and VAT number.";
        }

        // Anything else that reached the gateway's own logic is proof enough.
        throw new InvalidOperationException($"The gateway answered {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// Each gateway partner business has its own client and device uid, so 'Invalid Transaction
    /// Id' can mean a whole client mismatch rather than bad onboarding data - and the gateway's
    /// own answer names the one it's hosting. This only runs when a probe has already reached it,
    /// and a VAT number full of zeros can't match anything, so nothing is filed anywhere.
    /// </summary>
    private static async Task<string?> GetGatewayClientNameAsync(HttpClient http, EgsInvoiceRequest probe)
    {
        try
        {
            // Reuses the probe and overwrites its VAT number, so this must run after the real
            // probe has been sent.
            probe.SellerTaxId = "000000000000000";
            HttpResponseMessage response = await http.PostAsJsonAsync("api/Invoice/ReportInvoiceSingle", probe);
            string body = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
            Match match = Regex.Match(body, @"VAT Registration number of (.+?) which is used for CSR", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Sends one invoice or credit note through the gateway. Sends are one at a time per
    /// company and in ICV order: a document waits while one numbered before it is still
    /// unsettled, and a credit note waits for ZATCA to accept its invoice. A document ZATCA
    /// already holds is not filed again.
    /// </summary>
    private async Task<EInvoiceResult> SendAsync(ITransactionMasterBase document, TenantEInvoiceConfig config, Action<EgsDocument> onLoaded)
    {
        EnsureConfigured(config);
        // Only CreditNoteMaster is sent as a credit note. Every other document type goes as an
        // invoice.
        string refType = document is FiscalApp.Models.TransModels.SalesModels.CreditNoteMaster ? "CreditNote" : "Invoice";
        EgsDocument? doc = refType == "CreditNote"
            ? await _egs.LoadCreditNoteAsync(document.Id)
            : await _egs.LoadInvoiceAsync(document.Id);
        // Returned before the callback runs, so the QR fallback never sees a missing document.
        if (doc == null) return Failed($"The {(refType == "CreditNote" ? "credit note" : "invoice")} was not found.", null);
        onLoaded(doc);

        // The send state is read before the lock check, so a held document still reports the ICV
        // it already has.
        await using IAsyncDisposable? sendLock = await _egs.AcquireSendLockAsync(30);
        EgsSendState state = await _egs.GetSendStateAsync(refType, doc.Id) ?? new EgsSendState();
        if (sendLock is null)
            return Hold(state, "another document that is being sent to ZATCA. Resend this one in a moment.");

        // An accepted document is never resent. The stored record is returned, with the ICV from
        // the send state.
        if (state.Status is EInvoiceStatus.Cleared or EInvoiceStatus.Reported)
        {
            var accepted = await _records.GetByRefAsync(refType, doc.Id);
            return new EInvoiceResult
            {
                Success = true, Status = state.Status, Uuid = accepted?.Uuid, Hash = accepted?.Hash, Pih = accepted?.Pih,
                QrCodeBase64 = accepted?.QrCode, Icv = state.Icv, RawResponse = accepted?.ResponseLog
            };
        }

        if (refType == "CreditNote")
        {
            List<string> problems = await SourceInvoiceProblemsAsync(doc);
            // A credit note whose source invoice is not accepted fails before an ICV is assigned
            // to it.
            if (problems.Count > 0) return Failed(string.Join(" ", problems), state.Icv);
        }

        // Numbered first: a document held back keeps its place in the ICV chain.
        int icv = await _egs.AssignIcvAsync(refType, doc.Id);
        // The held result carries the newly assigned ICV but keeps the earlier status.
        EgsBlockingDocument? blocking = await _egs.GetBlockingDocumentAsync(refType, doc.Id);
        if (blocking != null)
            return Hold(new EgsSendState { Status = state.Status, Icv = icv },
                $"the pending document {blocking.FullVchNo ?? blocking.RefType + " " + blocking.RefTrId} to be accepted by ZATCA first.");

        EgsInvoiceRequest request = BuildRequest(doc, icv, config);

        using HttpClient http = CreateClient(config);
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync("api/Invoice/ReportInvoiceSingle", request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A network failure or timeout is retryable and keeps the ICV, so a resend reuses its
            // place in the chain.
            return Pending("The gateway at " + config.GatewayUrl + " did not answer: " + ex.Message + " Resend this document.", icv);
        }

        string body = await response.Content.ReadAsStringAsync();
        return ReadResponse(response.StatusCode, body, doc, icv);
    }

    private static EgsInvoiceRequest BuildRequest(EgsDocument doc, int icv, TenantEInvoiceConfig config)
    {
        // A blank currency means SAR. The exchange rate is sent only for other currencies.
        string currency = string.IsNullOrWhiteSpace(doc.CurrencyCode) ? "SAR" : doc.CurrencyCode.Trim().ToUpperInvariant();
        // Advance invoices take 30 regardless of pay mode. Otherwise cash gives 10 and anything
        // else gives 48.
        int paymentCode = doc.InvoiceMode == InvoiceMode.Advance ? 30 : (doc.PayModeIsCash ? 10 : 48);

        var request = new EgsInvoiceRequest
        {
            ComputerUniqueId = config.EgsComputerUniqueId,
            SellerTaxId = config.SellerVatNumber?.Trim(),
            TrId = doc.Id,
            VchNo = icv,
            FullVchNo = doc.FullVchNo,
            RefNo = string.IsNullOrWhiteSpace(doc.RefNumber) ? null : doc.RefNumber.Trim(),
            VchDateTime = doc.VchDateTime,
            InvoiceType = doc.RefType == "CreditNote" ? 381 : 388,
            InvoiceTypeCode = doc.IsStandard ? 1 : 2,
            PaymentCode = paymentCode,
            CurCode = currency,
            TaxCurCode = "SAR",
            ExchangeRate = currency == "SAR" ? null : doc.ExchangeRate,
            Actual_DeliveryDate = doc.VchDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            // Standard invoices must say where the goods went (>=24h older is allowed).
            DeliveryDate = doc.IsStandard ? doc.VchDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            CustomerId = doc.CustomerCode,
            CustomerRegistrationName = doc.CustomerName,
            // VAT error 3001 territory: a buyer TIN ZATCA can't parse (spaces, dashes, short
            // numbers from messy customer records) is sent blank instead - the invoice stays
            // simplified - rather than rejected by ZATCA on every confirm.
            CustomerTaxID = ZatcaPhase2Rules.IsValidSaudiVat(doc.CustomerVat) ? doc.CustomerVat!.Trim() : null,
            CustomerStreeName = doc.CustomerStreet,
            CustomerBuilding_Num = doc.CustomerBuilding,
            CustomerPlotNum = doc.CustomerAdditionalNo,
            CustomerSubDivision = doc.CustomerDistrict,
            CustomerCity = doc.CustomerCity,
            CustomerPostalZone = doc.CustomerPostalCode,
            CustomerCountry = string.IsNullOrWhiteSpace(doc.CustomerCountryCode) ? "SA" : doc.CustomerCountryCode.Trim().ToUpperInvariant(),
        };

        if (doc.RefType == "CreditNote")
        {
            request.Ref_VchNo = doc.SourceInvoiceNo;
            request.Ref_VchDateTime = doc.SourceInvoiceDate;
            request.PaymentNote = string.IsNullOrWhiteSpace(doc.Reason) ? "Returned goods" : doc.Reason!.Trim();
        }

        foreach (EgsDocumentLine line in doc.Lines)
        {
            // Exempt and out-of-scope lines go up at 0%, with the gateway's RATE field
            // carrying ZATCA's own exemption code (KSA-10) and reason text (BT-120) instead
            // of being empty, so the gateway writes the right TaxCategory for the reason.
            bool noVat = line.TaxRate == 0;
            request.invoiceDtls.Add(new EgsInvoiceLine
            {
                TrId = line.Id,
                ItemName = string.IsNullOrWhiteSpace(line.ItemName) ? $"Line {line.LineNo}" : line.ItemName!.Trim(),
                Qty = line.Qty,
                Price = Math.Round(line.Rate, 4),
                Discount = Math.Round(line.TotalDiscount, 4),
                TaxRate = line.TaxRate,
                ExcludeVat = line.TaxType != TaxType.VatInclusive,
                TaxExcemptReasonCode = noVat ? (line.ZatcaExemptionCode?.Trim() ?? "") : "",
                TaxExcemptReason = noVat ? (line.ZatcaExemptionReason?.Trim()
                    ?? ZatcaExemptionCodes.DefaultText(line.ZatcaExemptionCode) ?? "") : "",
            });
        }

        return request;
    }

    /// <summary>
    /// ZATCA only lets a credit note through if the invoice it cancels was reported and
    /// cleared first. A supplement for a document that hasn't been reported yet would just
    /// fail at the gateway with a confusing error - this says what to do instead.
    /// </summary>
    private async Task<List<string>> SourceInvoiceProblemsAsync(EgsDocument creditNote)
    {
        var problems = new List<string>();
        // Both a null and a non-positive source id count as missing. The lookup is skipped.
        if (creditNote.SourceInvoiceId is null or <= 0) { problems.Add("The credit note has no source invoice."); return problems; }

        var record = await _records.GetByRefAsync("Invoice", creditNote.SourceInvoiceId.Value);
        // A Phase 1 record, or one that is only generated or failed, does not count as accepted.
        if (record is not { Regime: EInvoiceRegime.KsaPhase2, Status: EInvoiceStatus.Cleared or EInvoiceStatus.Reported })
            problems.Add($"Invoice {creditNote.SourceInvoiceNo} hasn't been accepted by ZATCA yet. Send it first.");
        return problems;
    }

    private static EInvoiceResult ReadResponse(HttpStatusCode status, string body, EgsDocument doc, int? icv)
    {
        bool standard = doc.IsStandard;
        // A gateway 400 goes through Failed(), which gives status Rejected. Pending() gives status
        // Failed. Both keep the ICV.
        if (status == HttpStatusCode.BadRequest)
            return Failed(CleanText(body), icv);

        if (status == HttpStatusCode.Unauthorized)
            return Failed("The gateway refused the device key: " + CleanText(body), icv);

        // 206 is parsed like 200. Any other status is retryable.
        if (status != HttpStatusCode.OK && status != HttpStatusCode.PartialContent)
            return Pending($"The gateway answered {(int)status}. Resend this document. {CleanText(body)}", icv);

        EgsZatcaResponse? zatcaResponse;
        try { zatcaResponse = JsonSerializer.Deserialize<EgsZatcaResponse>(body, Json); }
        catch { zatcaResponse = null; }

        if (zatcaResponse is null)
            return Pending("The gateway's answer could not be read. Resend this document. " + CleanText(body), icv);

        // Simplified documents need success and a 200 or 202. Standard ones also need
        // ClearanceStatus CLEARED.
        bool cleared = zatcaResponse.IsSuccess && zatcaResponse.StatusCode is 200 or 202
            && (!standard || string.Equals(zatcaResponse.ClearanceStatus, "CLEARED", StringComparison.OrdinalIgnoreCase));

        // Error and warning texts are used only to build the failure message below.
        string warnings = string.Join(" ", new[] { zatcaResponse.ErrorMessage, zatcaResponse.WarningMessage }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        if (cleared)
        {
            string? totalsNote = CompareTotals(doc, zatcaResponse);
            return new EInvoiceResult
            {
                Success = true,
                Status = standard ? EInvoiceStatus.Cleared : EInvoiceStatus.Reported,
                Uuid = zatcaResponse.ZatcaInvoiceUID,
                Hash = zatcaResponse.ZatcaInvoiceHash,
                Pih = zatcaResponse.ZatcaPIH,
                QrCodeBase64 = zatcaResponse.QRCode,
                Icv = icv,
                // ZATCA signed the issuer's own totals - if they differ, the printed document
                // won't match the digital invoice (BR-CO-15). Nothing failed, so this is only
                // a warning to act on.
                ErrorMessage = totalsNote,
                RawResponse = totalsNote is null ? body : totalsNote + "\n\n" + body,
            };
        }

        string message = string.IsNullOrWhiteSpace(warnings) ? $"ZATCA answered {zatcaResponse.StatusCode}." : warnings;

        // 400 = ZATCA rejected the document itself (content, credentials, business rule).
        // Anything else = it never got an answer, or the answer wasn't a clearance.
        // Both stay retryable - resending a corrected document is the remedy.
        return zatcaResponse.StatusCode == 400
            ? new EInvoiceResult { Success = false, Status = EInvoiceStatus.Rejected, Icv = icv, ErrorMessage = "Rejected by ZATCA: " + message, RawResponse = "Rejected by ZATCA: " + message + "\n\n" + body }
            : new EInvoiceResult { Success = false, Status = EInvoiceStatus.Failed, Icv = icv, ErrorMessage = "Not accepted yet: " + message + " Resend this document.", RawResponse = "Not accepted yet: " + message + " Resend this document.\n\n" + body };
    }

    /// <summary>
    /// The issuer's own totals, ZATCA's XML against the document's, tax-inclusive total
    /// in BT-112 and the total VAT across the TaxTotal(s) in BT-110 - the exact figures
    /// ZATCA's BR-CO-15 formula checks. Returns a warning (or null when they agree),
    /// starting with this prefix.
    /// </summary>
    public const string TotalsDifferPrefix = "Totals differ from ZATCA's";

    private static string? CompareTotals(EgsDocument doc, EgsZatcaResponse zatca)
    {
        string? xml = ReadXml(zatca.SingedXML) ?? ReadXml(zatca.ClearedInvoice);
        if (xml is null) return null;

        try
        {
            var root = XDocument.Parse(xml);
            XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
            XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
            if (root.Root is not XElement r) return null;

            string? total = r.Element(cac + "LegalMonetaryTotal")?.Element(cbc + "TaxInclusiveAmount")?.Value;
            string? currency = r.Element(cbc + "DocumentCurrencyCode")?.Value;
            // When there are several TaxTotals, the amount in the document currency is used. If no
            // currency is given, the first amount is used.
            string? vat = r.Elements(cac + "TaxTotal").Select(t => t.Element(cbc + "TaxAmount"))
                .FirstOrDefault(a => a != null && (currency is null || (string?)a.Attribute("currencyID") == currency))?.Value;

            // An unreadable total gives no warning at all. An unreadable VAT stays 0.
            if (!decimal.TryParse(total, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal zatcaTotal)) return null;
            decimal.TryParse(vat, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal zatcaVat);

            // Round-off is taken out before comparing. For example, 100.00 with round-off 0.03 is
            // compared as 99.97.
            decimal documentTotal = Math.Round(doc.TotalAmountWithTax - doc.RoundOffAmount, 2);
            decimal documentVat = Math.Round(doc.TotalTaxAmount, 2);
            // Differences under half a cent count as equal after rounding both sides to 2
            // decimals.
            bool totalOk = Math.Abs(zatcaTotal - documentTotal) < 0.005m;
            // VAT is compared only when ZATCA's XML contained a matching VAT amount.
            if (totalOk && (vat is null || Math.Abs(zatcaVat - documentVat) < 0.005m))
                return null;

            return $"{TotalsDifferPrefix}: ZATCA has {zatcaTotal:N2} (VAT {zatcaVat:N2}), Fiscal has {documentTotal:N2} (VAT {documentVat:N2}). " +
                   "The printed document won't match what ZATCA holds: correct it with a credit note and a new document.";
        }
        catch { return null; }
    }

    private static string? ReadXml(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        // Raw XML passes through. Anything else is decoded as Base64 UTF-8, and a decode failure
        // gives null.
        if (trimmed.StartsWith('<')) return trimmed;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(trimmed)); }
        catch { return null; }
    }

    private static EInvoiceResult Hold(EgsSendState state, string waitingFor)
    {
        string message = "Waiting for " + waitingFor;
        // With an ICV, an earlier Failed or Rejected status is kept and anything else becomes
        // Failed. Without an ICV, the result is Rejected.
        return state.Icv is > 0
            ? new EInvoiceResult { Success = false, Status = state.Status is EInvoiceStatus.Failed or EInvoiceStatus.Rejected ? state.Status : EInvoiceStatus.Failed, Icv = state.Icv, ErrorMessage = message, RawResponse = message }
            : Failed(message, null);
    }

    private static EInvoiceResult Failed(string message, int? icv) =>
        new() { Success = false, Status = EInvoiceStatus.Rejected, ErrorMessage = message, RawResponse = message, Icv = icv };

    private static EInvoiceResult Pending(string message, int? icv) =>
        new() { Success = false, Status = EInvoiceStatus.Failed, ErrorMessage = message, RawResponse = message, Icv = icv };

    /// <summary>The gateway wraps its own messages in markup ("&lt;br&gt;...&lt;/br&gt;") and
    /// wraps .NET errors in the exception type - the message a person reads is the part after that.</summary>
    private static string CleanText(string body)
    {
        // Replaces literal backslash-n sequences, not newlines, and keeps at most 2000 characters.
        string text = body.Trim().Trim('"').Replace("\\n", " ").Replace("Controller Error:", "").Trim();
        return text.Length > 2000 ? text[..2000] : text;
    }

    private static void EnsureConfigured(TenantEInvoiceConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.GatewayUrl))
            throw new InvalidOperationException("ZATCA gateway URL is not configured. Set it in Settings › E-Invoicing.");
        // Both ids must parse as GUIDs. A blank or malformed id stops the send before any request.
        if (!Guid.TryParse(config.EgsClientUid, out _) || !Guid.TryParse(config.EgsDeviceUid, out _))
            throw new InvalidOperationException("The EGS client and device of this company are not set. Set them in Settings › E-Invoicing.");
        if (string.IsNullOrWhiteSpace(config.EgsComputerUniqueId))
            throw new InvalidOperationException("The device's onboarding id (Computer Unique ID) is not set. Set it in Settings › E-Invoicing.");
        if (string.IsNullOrWhiteSpace(config.SellerVatNumber))
            throw new InvalidOperationException("Seller VAT Number is not configured. Set it on the Company profile first.");
    }

    private HttpClient CreateClient(TenantEInvoiceConfig config)
    {
        HttpClient http = _httpClientFactory.CreateClient(HttpClientName);

        // Relative path so a per-tenant gateway URL wins over the registered default.
        string gateway = config.GatewayUrl!.Trim();
        // "…/api" becomes "…/api/" and then "…/", because every request path already starts with
        // "api/".
        if (!gateway.EndsWith('/')) gateway += "/";
        if (gateway.EndsWith("/api/", StringComparison.OrdinalIgnoreCase)) gateway = gateway[..^4];
        http.BaseAddress = new Uri(gateway);

        // Each call creates a new client from the factory, so these headers are added once per
        // client.
        http.DefaultRequestHeaders.Add("ClientUID", config.EgsClientUid);
        http.DefaultRequestHeaders.Add("DeviceUID", config.EgsDeviceUid);
        if (!string.IsNullOrWhiteSpace(config.GatewayApiKey))
            http.DefaultRequestHeaders.Add(DeviceKeyHeader, config.GatewayApiKey);

        return http;
    }
}
