/*
 * Sends UAE e-invoices and credit notes to an external e-invoicing service over HTTP, polls their
 * delivery status, checks API credentials and registers a seller's TRN with a new API user.
 * SubmitAsync builds the JSON body through BuildPayload and Party. Every call except the sign-in
 * goes through SendAsync, which gets a bearer token from GetTokenAsync and tries each known route
 * for the operation until one answers like the API. Two static dictionaries are shared by all
 * instances: signed-in tokens per base URL and client id, and the route index that last worked per
 * base URL. Answers are read loosely by FindString and CollectMessages, which search the whole
 * JSON tree, and are mapped to an AspOutcome.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Services.UaeAsp
{
    /// <summary>
    /// Connector for Zalraro Tax Solutions (UAE e-Invoicing).
    /// </summary>
    public class ZalraroConnector : IUaeAspConnector, IUaeAspPartnerOnboarding
    {
        /// <summary>The named <see cref="IHttpClientFactory"/> client this connector uses.</summary>
        public const string HttpClientName = "UaeAsp";

        /// <summary>
        /// Signed-in bearer tokens with their UTC expiry, keyed by TokenKey. The field is static,
        /// so the cache is shared by every connector instance. SendAsync drops an entry on a 401,
        /// and TestAsync drops it before each test.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string Token, DateTime Expiry)> Tokens = new();

        private readonly IHttpClientFactory _httpClientFactory;

        public ZalraroConnector(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public string AspCode => "ZALRARO";

        /// <summary>
        /// Environment 2 selects the non-sandbox host; any other value selects the sandbox host.
        /// </summary>
        public string DefaultBaseUrl(int environment) =>
            environment == 2 ? "https://uae.zalrarotax.com" : "https://sandbox-uae.zalrarotax.com";

        /// <summary>
        /// The index of the route style that last answered, per base URL. Each operation has more than one known route,
        /// and they are tried in turn until one answers like the API.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> PathStyles = new();

        /// <summary>
        /// The route arrays that go through SendAsync list the same two route styles at the same
        /// index, because SendAsync remembers one preferred index per base URL and applies it to
        /// whichever operation comes next. A new style must go at the same position in each of
        /// those arrays. AuthPaths is not tied to that index and is always tried in its listed
        /// order.
        /// </summary>
        private static readonly string[] AuthPaths = ["api/partner/auth/authenticate", "partner/api/auth/authenticate"];
        private static readonly string[] SubmitPaths = ["api/partner/sales-invoice/invoice", "partner/api/invoicerequest"];
        private static readonly string[] StatusPaths = ["api/partner/sales-invoice/get-document-status/{0}", "partner/api/getDocumentStatus/{0}"];
        private static readonly string[] AddVatPaths = ["api/partner/api/add-vat", "partner/api/add-vat"];
        private static readonly string[] AddUserPaths = ["api/partner/api/add-user", "partner/api/add-user"];

        /// <summary>
        /// Turns the document into the service's JSON, posts it and maps the reply to Delivered,
        /// Accepted, Rejected or Unknown.
        /// </summary>
        public async Task<AspSubmitResult> SubmitAsync(AspCredentials credentials, UaeDocument document)
        {
            // The body is serialized once, and the same string is reused whenever SendAsync has to
            // send again on another route or after a token refresh.
            var payload = BuildPayload(document);
            var body = payload.ToJsonString();
            // If the partner registered an override, it is the only route we will ever send to.
            var paths = string.IsNullOrWhiteSpace(credentials.SubmitPath) ? SubmitPaths : [credentials.SubmitPath.Trim().TrimStart('/')];

            HttpResponseMessage response;
            string responseBody;
            // Only network failures and timeouts are caught here. A refused credential or a failed
            // sign-in comes out of SendAsync or GetTokenAsync as InvalidOperationException and
            // reaches the caller.
            try
            {
                (response, responseBody) = await SendAsync(credentials, HttpMethod.Post, paths, () =>
                    new StringContent(body, Encoding.UTF8, "application/json"));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network trouble says nothing about whether the service has it, so it is sent again.
                return new AspSubmitResult
                {
                    Outcome = AspOutcome.Unknown,
                    Messages = { "The e-invoicing service did not answer (" + ex.Message + "). It is sent again automatically." }
                };
            }

            var json = TryParse(responseBody);
            var messages = CollectMessages(json);
            // The service's id is read from uuid, or from messageUuid when no uuid is found, at
            // any depth of the answer.
            var documentId = FindString(json, "uuid") ?? FindString(json, "messageUuid");
            var aspStatus = FindString(json, "documentStatus")?.ToUpperInvariant();

            // With an id but no status, the document is recorded as QUEUED; with neither, the
            // status stays null.
            var result = new AspSubmitResult { RawResponse = responseBody, DocumentId = documentId, AspStatus = aspStatus ?? (documentId != null ? "QUEUED" : null) };

            // All four checks must hold. A 200 answer with a uuid and documentStatus SUCCESS
            // becomes Delivered, and one with PROCESSING or no status becomes Accepted. A 200
            // answer without any uuid falls through to the code below.
            if (response.IsSuccessStatusCode && documentId != null && aspStatus != "FAILED" && !IsFailureFlag(json))
            {
                result.Outcome = aspStatus == "SUCCESS" ? AspOutcome.Delivered : AspOutcome.Accepted;
                return result;
            }

            result.Messages = messages.Count > 0 ? messages : [$"The e-invoicing service answered {(int)response.StatusCode}."];
            // Server errors and 429 leave the outcome Unknown so the document is sent again. Any
            // other status is a rejection, including a 2xx that failed the checks above. Example:
            // 503 gives Unknown, while 400 or a 200 without an id gives Rejected with AspStatus
            // REJECTED.
            result.Outcome = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests
                ? AspOutcome.Unknown
                : AspOutcome.Rejected;
            if (result.Outcome == AspOutcome.Rejected)
            {
                result.AspStatus = "REJECTED";
            }
            return result;
        }

        /// <summary>
        /// Maps the service's documentStatus for one document to an outcome and reads the print and
        /// compliance links from anywhere in the answer.
        /// </summary>
        public async Task<AspStatusResult> GetStatusAsync(AspCredentials credentials, string documentId)
        {
            // Each status route receives the document id escaped as a single path segment, so an
            // id containing a slash or a space cannot change the route.
            var oneRoute = Array.ConvertAll(StatusPaths, p => string.Format(CultureInfo.InvariantCulture, p, Uri.EscapeDataString(documentId)));

            HttpResponseMessage response;
            string body;
            try
            {
                (response, body) = await SendAsync(credentials, HttpMethod.Get, oneRoute);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // As in SubmitAsync, only network trouble becomes Unknown; refused credentials
                // still throw.
                return new AspStatusResult { Outcome = AspOutcome.Unknown, Messages = { "The e-invoicing service did not answer (" + ex.Message + ")." } };
            }

            var json = TryParse(body);
            // The status is uppercased so the cases below match whatever letter case the service
            // uses.
            var aspStatus = FindString(json, "documentStatus")?.ToUpperInvariant();

            var result = new AspStatusResult
            {
                RawResponse = body,
                AspStatus = aspStatus,
                PdfUrl = FindString(json, "print_url"),
                ComplianceUrl = FindString(json, "compliance_url")
            };

            // QUEUED and PROCESSING count as still in progress. Any other or missing status is
            // Unknown, including an answer that could not be parsed, and its messages are kept.
            switch (aspStatus)
            {
                case "SUCCESS":
                    result.Outcome = AspOutcome.Delivered;
                    break;

                case "FAILED":
                    result.Outcome = AspOutcome.Rejected;
                    // On failure the service's own reasons are reported, and a generic line is
                    // added only when none can be found.
                    result.Messages = CollectMessages(json);
                    if (result.Messages.Count == 0)
                    {
                        result.Messages.Add("Delivery failed on the e-invoicing network.");
                    }
                    break;

                case "QUEUED":
                case "PROCESSING":
                    result.Outcome = AspOutcome.Accepted;
                    break;

                default:
                    result.Outcome = AspOutcome.Unknown;
                    result.Messages = CollectMessages(json);
                    if (result.Messages.Count == 0)
                    {
                        result.Messages.Add($"The e-invoicing service answered {(int)response.StatusCode}.");
                    }
                    break;
            }
            return result;
        }

        /// <summary>Signs in to confirm the API client id and secret. Throws if it cannot.</summary>
        public async Task TestAsync(AspCredentials credentials)
        {
            // A stale token can survive a credential change, so always try a fresh sign-in for a test.
            Tokens.TryRemove(TokenKey(credentials), out _);
            // The token itself is not used here: a successful sign-in caches it, and any failure
            // surfaces as an exception.
            await GetTokenAsync(credentials);
        }

        /// <summary>
        /// Registers a seller TRN with Zalraro, then creates an API user for it and returns that user's client id and secret.
        ///
        /// A TRN that already exists is taken as "already done, carry on". Anything else that is not accepted stops here
        /// with the service's own reason.
        /// </summary>
        public async Task<AspOnboardResult> OnboardCompanyAsync(AspCredentials partner, AspOnboardRequest request)
        {
            // The seller is registered first. The API user below is created only when registration
            // succeeded or the TRN already existed.
            var result = new AspOnboardResult();

            // company_name falls back to the legal name when no trade name is given. company_addr
            // joins the non-blank parts, so Street "Main St", no city and Emirate "Dubai" give
            // "Main St, Dubai". The separate fields send an empty string for each missing part.
            var vat = new JsonObject
            {
                ["vat"] = request.Trn,
                ["vat_name"] = request.LegalName,
                ["company_name"] = string.IsNullOrWhiteSpace(request.TradeName) ? request.LegalName : request.TradeName,
                ["company_addr"] = string.Join(", ", new[] { request.Street, request.City, request.Emirate }.Where(s => !string.IsNullOrWhiteSpace(s))),
                ["company_street"] = request.Street ?? "",
                ["company_city"] = request.City ?? "",
                ["company_state"] = request.Emirate ?? "",
                ["company_zip"] = request.PostalCode ?? "",
            };
            // The plan is only sent when there is one.
            if (!string.IsNullOrWhiteSpace(request.PlanRef))
            {
                vat["plan_ref"] = request.PlanRef.Trim();
            }

            // Exceptions from SendAsync are not caught in this method, so network failures and
            // refused partner credentials reach the caller unchanged.
            var (added, addedBody) = await SendAsync(partner, HttpMethod.Post, AddVatPaths, () =>
                new StringContent(vat.ToJsonString(), Encoding.UTF8, "application/json"));
            var addedJson = TryParse(addedBody);
            // The service's message serves both as the step text and to recognise a duplicate TRN.
            // An answer without a message falls back to the HTTP status text, so it can only be
            // treated as a failure.
            var addedMessage = FindString(addedJson, "message") ?? $"answered {(int)added.StatusCode}";

            if (IsSuccess(added, addedJson))
            {
                // vatid is read from anywhere in the answer and stays null when the service does
                // not return one.
                result.AspVatId = FindString(addedJson, "vatid");
                result.Steps.Add($"TRN {request.Trn} registered ({addedMessage}).");
            }
            else if (addedMessage.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                // Normal for a seller who has been through this once: the user still has to be created.
                result.Steps.Add($"TRN {request.Trn} was already registered.");
            }
            else
            {
                // Any failure other than a duplicate TRN stops onboarding before a user is
                // created.
                throw new InvalidOperationException($"Registering TRN {request.Trn} failed: {addedMessage}");
            }

            // vats is sent as a JSON-encoded string, not as a JSON array: a TRN T1 becomes the
            // text ["T1"] inside the object.
            var user = new JsonObject
            {
                ["name"] = request.UserName,
                ["email"] = request.UserEmail,
                ["role"] = "supervisor",
                ["vats"] = JsonSerializer.Serialize(new[] { request.Trn }),
            };

            var (invited, invitedBody) = await SendAsync(partner, HttpMethod.Post, AddUserPaths, () =>
                new StringContent(user.ToJsonString(), Encoding.UTF8, "application/json"));
            var invitedJson = TryParse(invitedBody);
            var invitedMessage = FindString(invitedJson, "message") ?? $"answered {(int)invited.StatusCode}";

            // The client id and secret are read before success is checked, so a success answer
            // that lacks either one still counts as a failure below.
            result.ClientId = FindString(invitedJson, "client_id");
            result.ClientSecret = FindString(invitedJson, "client_secret");

            if (!IsSuccess(invited, invitedJson) || string.IsNullOrEmpty(result.ClientId) || string.IsNullOrEmpty(result.ClientSecret))
            {
                // An extra hint is appended only when the service's message says the e-mail
                // already exists.
                throw new InvalidOperationException(
                    $"TRN registered, but creating the API user {request.UserEmail} failed: {invitedMessage}" +
                    (invitedMessage.Contains("Email exists", StringComparison.OrdinalIgnoreCase)
                        ? " Use another e-mail address, or enter that user's client id and secret by hand."
                        : ""));
            }

            result.Steps.Add($"API user {request.UserEmail} created.");
            return result;
        }

        /// <summary>
        /// The JSON payload the Zalraro partner API asks for: an invoice (380) or a credit note (381) with its lines,
        /// tax subtotals and totals in AED.
        /// </summary>
        private static JsonObject BuildPayload(UaeDocument d)
        {
            // Any RefType other than exactly CreditNote, including null, is sent as an invoice.
            var isCreditNote = d.RefType == "CreditNote";

            var lines = new JsonArray();
            // Subtotals are grouped by tax category and percent. Each group sums the already
            // rounded line amounts, so the subtotals and the document totals are built from the
            // same figures.
            var categories = new Dictionary<(string Code, decimal Percent), (decimal Taxable, decimal Tax)>();
            decimal taxable = 0, vat = 0;

            foreach (var line in d.Lines)
            {
                // Quantities and amounts are taken as absolute values. A credit note held with
                // negative figures is therefore sent with positive ones, and its direction is
                // carried only by the type code.
                var qty = Math.Abs(line.Qty);
                var lineTaxable = Math.Round(Math.Abs(line.LineTaxableAmount), 2);
                var lineVat = Math.Round(Math.Abs(line.LineTaxAmount), 2);
                // A missing category counts as S. Only S gets 5 percent and every other category
                // gets 0, whatever the line's own tax rate.
                var classification = line.TaxCategory ?? "S";
                var percent = classification == "S" ? 5m : 0m;

                // A discount on a tax-inclusive line includes tax, so the tax is taken out to match the ex-tax line amount.
                var discount = Math.Abs(line.TotalDiscount);
                if (line.TaxType == FiscalApp.Models.TaxType.Inclusive && line.TaxRate != 0)
                {
                    // Example: a discount of 10.50 on a line with a 5 percent inclusive rate
                    // becomes 10.50 / 1.05 = 10.00.
                    discount /= 1 + line.TaxRate / 100;
                }
                discount = Math.Round(discount, 2);
                // The gross is the ex-tax amount before the discount, so a line amount of 90.00
                // with a discount of 10.00 gives 100.00. That figure is also the allowance base.
                // With quantity 3 the price becomes 33.333333, and with quantity 0 it is 0.
                var gross = lineTaxable + discount;

                // The price is rounded on its own to six decimal places, independently of the line amount.
                var price = qty == 0 ? 0 : Math.Round(gross / qty, 6);

                taxable += lineTaxable;
                vat += lineVat;
                // Adds the line to its running group or starts a new one. For example, two S lines
                // of 90.00/4.50 and 10.00/0.50 end up as one subtotal of 100.00/5.00.
                categories[(classification, percent)] =
                    categories.TryGetValue((classification, percent), out var acc)
                        ? (acc.Taxable + lineTaxable, acc.Tax + lineVat)
                        : (lineTaxable, lineVat);

                // Note and Item Description both come from the line description cut to 300
                // characters. The item name falls back to "Line n" when blank. The category is
                // written both on the item and inside ClassifiedTaxCategory.
                var entry = new JsonObject
                {
                    ["ID"] = line.LineNo.ToString(CultureInfo.InvariantCulture),
                    ["Note"] = Trim(line.Description, 300) ?? "",
                    ["InvoicedQuantity"] = Num(qty, 4),
                    ["InvoicedUniteCode"] = line.Unit,
                    ["LineExtensionAmount"] = Num(lineTaxable),
                    ["LineExtensionAmountCurrencyCode"] = "AED",
                    ["Item"] = new JsonObject
                    {
                        ["Description"] = Trim(line.Description, 300) ?? Trim(line.ItemName, 300) ?? "",
                        ["Name"] = Trim(line.ItemName, 200) ?? $"Line {line.LineNo}",
                        ["SellersItemID"] = line.ItemCode ?? "",
                        ["TaxCategoryID"] = classification,
                        ["TaxCategoryPercent"] = Num(percent, 0),
                        ["TaxCategorySchemeID"] = "VAT",
                        ["ClassifiedTaxCategory"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["TaxCategoryID"] = classification,
                                ["TaxCategoryPercent"] = Num(percent, 0),
                                ["TaxCategorySchemeID"] = "VAT"
                            }
                        }
                    },
                    ["Price"] = new JsonObject
                    {
                        ["PriceAmount"] = Num(price, 6),
                        ["PriceAmountCurrencyCode"] = "AED",
                        ["BaseQuantity"] = "1",
                        ["BaseUnitCode"] = line.Unit
                    },
                    ["ItemPriceExtension"] = new JsonObject
                    {
                        ["Amount"] = Num(lineTaxable),
                        ["CurrencyCode"] = "AED",
                        ["TaxAmount"] = Num(lineVat),
                        ["TaxAmountCurrencyCode"] = "AED"
                    }
                };

                // An allowance is sent only when the rounded discount is above zero, so a discount
                // that rounds to 0.00 leaves the line without one.
                if (discount > 0)
                {
                    entry["Allowance"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["AllowanceReasonCode"] = "95",
                            ["AllowanceReason"] = "Discount",
                            ["AmountCurrencyCode"] = "AED",
                            ["AmountValue"] = Num(discount),
                            ["BaseAmountCurrencyCode"] = "AED",
                            ["BaseAmountValue"] = Num(gross)
                        }
                    };
                }

                lines.Add(entry);
            }

            // Totals come from the rounded line sums, not from the document's own totals, and the
            // round-off is added only to the payable amount. Example: taxable 90.00, VAT 4.50 and
            // round-off 0.50 give a tax-inclusive amount of 94.50 and a payable amount of 95.00.
            var roundOff = Math.Round(d.RoundOffAmount, 2);
            var total = taxable + vat;
            var due = total + roundOff;

            // Date and time are written from VchDateTime in invariant culture, and a missing due
            // date is sent as an empty string.
            var invoice = new JsonObject
            {
                ["InvoiceNumber"] = d.FullVchNo,
                ["IssueDate"] = d.VchDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["IssueTime"] = d.VchDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                ["DueDate"] = d.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                ["InvoiceTypeCode"] = isCreditNote ? "381" : "380",
                ["TransactionType"] = UaeTransactionTypes.Normalize(d.UaeTransactionType),
                ["Note"] = Trim(d.Note, 500) ?? (isCreditNote ? "Credit note" : "Tax invoice"),
                ["DocumentCurrencyCode"] = "AED",
            };

            // BuyerReference is the reference number cut to 100 characters, or the customer code
            // when the reference is blank, or an empty string when both are missing.
            var payload = new JsonObject
            {
                ["Invoice"] = invoice,
                ["BuyerReference"] = Trim(d.RefNumber, 100) ?? d.CustomerCode ?? "",
                ["AccountingSupplierParty"] = Party(d.Seller, isSeller: true),
                ["AccountingCustomerParty"] = Party(d.Buyer, isSeller: false),
                ["PaymentMeans"] = new JsonArray
                {
                    new JsonObject { ["PaymentMeansCode"] = "30" }
                },
                ["TaxTotal"] = new JsonObject
                {
                    ["TaxAmount"] = Num(vat),
                    ["TaxAmountCurrencyCode"] = "AED",
                    ["DocumentTaxSubtotal"] = new JsonArray(categories.Select(s => (JsonNode)new JsonObject
                    {
                        ["TaxableAmount"] = Num(s.Value.Taxable),
                        ["TaxableAmountCurrencyCode"] = "AED",
                        ["TaxAmount"] = Num(s.Value.Tax),
                        ["TaxAmountCurrencyCode"] = "AED",
                        ["TaxCategoryID"] = s.Key.Code,
                        ["TaxCategoryPercent"] = Num(s.Key.Percent, 0),
                        ["TaxCategorySchemeID"] = "VAT"
                    }).ToArray())
                },
                ["LegalMonetaryTotal"] = new JsonObject
                {
                    ["LineExtensionAmount"] = Num(taxable),
                    ["LineExtensionAmountCurrencyCode"] = "AED",
                    ["TaxExclusiveAmount"] = Num(taxable),
                    ["TaxExclusiveAmountCurrencyCode"] = "AED",
                    ["TaxInclusiveAmount"] = Num(total),
                    ["TaxInclusiveAmountCurrencyCode"] = "AED",
                    ["PayableRoundingAmount"] = roundOff == 0 ? "" : Num(roundOff),
                    ["PayableRoundingAmountCurrencyCode"] = roundOff == 0 ? "" : "AED",
                    ["PayableAmount"] = Num(due),
                    ["PayableAmountCurrencyCode"] = "AED"
                },
                ["InvoiceLine"] = lines
            };

            // Only credit notes carry a billing reference to the source invoice. A missing source
            // number or date becomes an empty string.
            if (isCreditNote)
            {
                payload["BillingReference"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["ID"] = d.SourceInvoiceNo ?? "",
                        ["IssueDate"] = d.SourceInvoiceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
                    }
                };
            }

            return payload;
        }

        /// <summary>
        /// Builds the party block for the seller or the buyer. Each text is trimmed and cut to its
        /// own length, and every missing text is sent as an empty string rather than being left
        /// out.
        /// </summary>
        private static JsonObject Party(UaeParty p, bool isSeller)
        {
            // AdditionalStreetName joins the non-blank building and district. The country defaults
            // to AE when blank and is otherwise trimmed and uppercased.
            var party = new JsonObject
            {
                ["schemeID"] = "0235",
                ["EndpointID"] = p.EndpointId ?? "",
                ["PartyName"] = Trim(p.Name, 200) ?? "",
                ["PostalAddress"] = new JsonObject
                {
                    ["StreetName"] = Trim(p.Street, 150) ?? "",
                    ["AdditionalStreetName"] = Trim(string.Join(", ", new[] { p.Building, p.District }.Where(s => !string.IsNullOrWhiteSpace(s))), 150) ?? "",
                    ["CityName"] = Trim(p.City, 100) ?? "",
                    ["PostalZone"] = Trim(p.PostalCode, 20) ?? "",
                    ["CountrySubentity"] = p.EmirateCode ?? "",
                    ["CountryCode"] = string.IsNullOrWhiteSpace(p.CountryCode) ? "AE" : p.CountryCode.Trim().ToUpperInvariant()
                },
                ["PartyTaxCompanyID"] = p.CleanTrn ?? "",
                ["PartyTaxCode"] = "VAT",
                ["PartyLegalEntity"] = new JsonObject
                {
                    ["RegistrationName"] = Trim(p.Name, 200) ?? "",
                    // The licence number, or failing that the buyer's TRN.
                    ["CompanyID"] = Trim(p.LicenseNo, 50) ?? (isSeller ? "" : p.CleanTrn ?? ""),
                    ["schemeAgencyID"] = string.IsNullOrWhiteSpace(p.LicenseNo) ? "" : "TL"
                },
                ["Contact"] = new JsonObject
                {
                    ["Name"] = Trim(p.Contact, 100) ?? "",
                    ["Telephone"] = Trim(p.Phone, 30) ?? "",
                    ["Email"] = Trim(p.Email, 100) ?? ""
                }
            };

            // The party identification is only sent for the buyer.
            if (!isSeller)
            {
                party["PartyIdentificationCode"] = "0235";
                party["PartyIdentificationNumber"] = p.CleanTrn ?? "";
            }

            return party;
        }

        /// <summary>
        /// Rounds with Math.Round's default to-even rule before formatting: 2.345 gives 2.34 and
        /// 2.355 gives 2.36. With two decimals both digits are always printed; any other count
        /// drops trailing zeros, so Num(5m, 0) is 5 and Num(1.5m, 4) is 1.5.
        /// </summary>
        private static string Num(decimal value, int decimals = 2) =>
            Math.Round(value, decimals).ToString(decimals == 2 ? "0.00" : "0.######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Blank input gives null so callers can chain ?? fallbacks. Otherwise the trimmed text is
        /// cut to max characters, so "  abcdef " with max 3 gives "abc".
        /// </summary>
        private static string? Trim(string? value, int max) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim() is var t && t.Length <= max ? t : t[..max];

        // ---------------------------------------------------------------- plumbing

        /// <summary>
        /// Sends a request with a bearer token, trying each known route until one answers like the API.
        /// </summary>
        private async Task<(HttpResponseMessage Response, string Body)> SendAsync(
            AspCredentials credentials, HttpMethod method, string[] paths, Func<HttpContent?>? content = null)
        {
            // The trailing slash lets the relative routes join by plain concatenation, whether or
            // not the configured URL ended with one.
            var baseUrl = credentials.BaseUrl.Trim().TrimEnd('/') + "/";

            // The route style that worked last time for this base URL goes first.
            var order = Enumerable.Range(0, paths.Length).ToList();
            // Example: with two routes and a remembered index of 1, the order becomes 1, 0. A
            // remembered index that is out of range for this array is ignored.
            if (paths.Length > 1 && PathStyles.TryGetValue(baseUrl, out var preferred) && preferred < paths.Length)
            {
                order.Remove(preferred);
                order.Insert(0, preferred);
            }

            (HttpResponseMessage Response, string Body)? first = null;

            foreach (var index in order)
            {
                HttpResponseMessage? response = null;
                string body = "";
                // Each route gets at most two attempts, and the second happens only after a 401 on
                // the first.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    var token = await GetTokenAsync(credentials);
                    // The request and its content are disposed after each attempt, which is why
                    // content is a factory that is called again for every send.
                    using var http = _httpClientFactory.CreateClient(HttpClientName);
                    using var request = new HttpRequestMessage(method, baseUrl + paths[index]);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (content != null)
                    {
                        request.Content = content()!;
                    }

                    // Network errors and timeouts here are not caught, so they end the whole call
                    // instead of moving on to the next route.
                    response = await http.SendAsync(request);
                    body = await response.Content.ReadAsStringAsync();

                    // A stale token is the common cause: drop it and sign in once more before deciding anything.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    {
                        Tokens.TryRemove(TokenKey(credentials), out _);
                        continue;
                    }
                    break;
                }

                // A 401 that persists after a fresh sign-in ends the call for all routes.
                if (response!.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new InvalidOperationException("The e-invoicing service refused the API credentials.");
                }

                // No such path, a refused method, or a success that is not the API's own answer: try the next route.
                // Anything else is the service speaking, so this route is remembered and its answer returned.
                if (!(response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
                    || (response.IsSuccessStatusCode && !LooksLikeApiAnswer(body))))
                {
                    // A call with a single path, such as one using a SubmitPath override, never
                    // changes the remembered style.
                    if (paths.Length > 1)
                    {
                        PathStyles[baseUrl] = index;
                    }
                    return (response, body);
                }

                (HttpResponseMessage Response, string Body)? best = first ?? (response, body);
                // Keeps the earliest non-API answer. If no route answers like the API, the caller
                // gets the reply from the first route tried, not the last. A body that starts with
                // [ also counts as a non-API answer, because LooksLikeApiAnswer requires a leading
                // {.
                first = best;
                response = null;
            }

            return first!.Value;
        }

        /// <summary>
        /// Whether the body reads as the API's own JSON answer rather than a gateway's HTML page.
        /// </summary>
        private static bool LooksLikeApiAnswer(string body) =>
            body.TrimStart().StartsWith('{') && !body.Contains("<html", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a cached bearer token, or signs in for a new one and caches it. Throws
        /// InvalidOperationException when the id or secret is missing or the sign-in fails.
        /// </summary>
        private async Task<string> GetTokenAsync(AspCredentials credentials)
        {
            var key = TokenKey(credentials);
            // A cached token is reused only while more than two minutes remain, so one expiring in
            // 90 seconds is renewed before it can lapse mid-request.
            if (Tokens.TryGetValue(key, out var cached) && cached.Expiry > DateTime.UtcNow.AddMinutes(2))
            {
                return cached.Token;
            }

            // The id and secret are checked only when a new sign-in is needed, not when a cached
            // token is reused.
            if (string.IsNullOrWhiteSpace(credentials.ClientId) || string.IsNullOrWhiteSpace(credentials.ClientSecret))
            {
                throw new InvalidOperationException("The e-invoicing API client id and secret are not set.");
            }

            var baseUrl = credentials.BaseUrl.Trim().TrimEnd('/') + "/";
            // The trimmed client id and secret are sent as HTTP Basic credentials with a
            // client_credentials form post.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.ClientId.Trim()}:{credentials.ClientSecret.Trim()}"));

            string? lastError = null;
            foreach (var path in AuthPaths)
            {
                using var http = _httpClientFactory.CreateClient(HttpClientName);
                using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + path)
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "client_credentials"
                    })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await http.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();

                // A misdirected path is answered by a gateway with HTML or a bare status, so move to the next guess rather than
                // reporting "invalid client" for something that is not the right address.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed && !LooksLikeApiAnswer(body))
                {
                    continue;
                }

                var json = TryParse(body);
                var token = FindString(json, "access_token");

                if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(token))
                {
                    // expires_in is read as text, so a numeric 1800 gives 1800 seconds. A missing,
                    // non-integer, zero or negative value falls back to 3600.
                    var secondsOfLife = int.TryParse(FindString(json, "expires_in"), out var s) && s > 0 ? s : 3600;
                    Tokens[key] = (token, DateTime.UtcNow.AddSeconds(secondsOfLife));
                    return token;
                }

                // The most specific reason available is kept for the exception message:
                // error_description first, then message, then the status code.
                lastError = FindString(json, "error_description") ?? FindString(json, "message") ?? $"answered {(int)response.StatusCode}";
                // The address answered properly, so another address would not help.
                break;
            }

            // Reached both after a refused sign-in and when every sign-in route answered 404 or
            // 405 without an API answer; in the second case lastError is null.
            throw new InvalidOperationException("Sign-in to the e-invoicing service failed: " + (lastError ?? "its sign-in address was not found") + ".");
        }

        /// <summary>
        /// Tokens are cached per base URL and client id.
        /// </summary>
        private static string TokenKey(AspCredentials c) => $"{c.BaseUrl.Trim().TrimEnd('/')}|{c.ClientId.Trim()}";

        /// <summary>
        /// Blank or non-JSON text, such as a gateway's HTML page, gives null. FindString and
        /// CollectMessages treat null as an answer with no fields and no messages.
        /// </summary>
        private static JsonNode? TryParse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return JsonNode.Parse(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Success needs a 2xx status and a success flag that is absent, 1, or true in any letter
        /// case. So success false or 0 turns a 200 into a failure.
        /// </summary>
        private static bool IsSuccess(HttpResponseMessage response, JsonNode? json)
        {
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            var flag = FindString(json, "success");
            return flag == null || flag == "1" || flag.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFailureFlag(JsonNode? json)
        {
            // Unlike IsSuccess, this catches only an explicit 0 or false, matched exactly as
            // written in lower case. An absent flag is not treated as a failure.
            var flag = FindString(json, "success");
            return flag is "0" or "false";
        }

        /// <summary>Depth-first read of a tag without caring how deep it is buried or which of the many wrappers the service uses.</summary>
        private static string? FindString(JsonNode? node, string name)
        {
            // The current object's own keys are checked, ignoring case, before any child is
            // searched, so a shallow match wins over a deeper one. Only scalar values match. A
            // JSON string gives its plain text, while a number or boolean gives its literal, such
            // as 1 or true.
            switch (node)
            {
                case JsonObject obj:
                {
                    foreach (var (key, child) in obj)
                    {
                        if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && child is JsonValue v)
                        {
                            return v.ToString();
                        }
                    }
                    // Children are then searched in order, depth first, and the first match
                    // anywhere is returned.
                    foreach (var (_, child) in obj)
                    {
                        var found = FindString(child, name);
                        if (found != null) return found;
                    }
                    break;
                }
                case JsonArray arr:
                    foreach (var child in arr)
                    {
                        var found = FindString(child, name);
                        if (found != null) return found;
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Human text anywhere in the answer: flag/text pairs, the usual message keys, and plain strings in named arrays.
        /// </summary>
        private static List<string> CollectMessages(JsonNode? node)
        {
            // Walk carries the key of the nearest named parent, so plain strings in an array under
            // a key such as errors are collected.
            var list = new List<string>();
            void Walk(JsonNode? n, string? parentKey)
            {
                switch (n)
                {
                    case JsonObject obj:
                        // An object with both flag and text adds its non-blank text, prefixed
                        // "Warning: " when the flag reads warning in any letter case.
                        if (obj.TryGetPropertyValue("flag", out var flag) && flag is not null &&
                            obj.TryGetPropertyValue("text", out var text))
                        {
                            if (!string.IsNullOrWhiteSpace(text?.ToString()))
                            {
                                list.Add((flag.ToString().Equals("warning", StringComparison.OrdinalIgnoreCase) ? "Warning: " : "") + text);
                            }
                        }
                        foreach (var (key, child) in obj)
                        {
                            // Message keys are matched exactly and with case, unlike in
                            // FindString. Their values are kept unless IsSuccessText recognises
                            // success wording, and every other child is walked with its own key.
                            if (child is JsonValue v && (key is "message" or "errorMessage" or "error_description" or "description" or "error"))
                            {
                                var s = v.ToString();
                                if (!string.IsNullOrWhiteSpace(s) && !IsSuccessText(s))
                                {
                                    list.Add(s);
                                }
                            }
                            else
                            {
                                Walk(child, key);
                            }
                        }
                        break;
                    case JsonArray arr:
                        foreach (var child in arr)
                        {
                            // A plain value directly under a top-level array has no parent key and
                            // is not collected.
                            if (child is JsonValue v && parentKey != null && !IsSuccessText(v.ToString()))
                            {
                                list.Add(v.ToString());
                            }
                            else
                            {
                                Walk(child, parentKey);
                            }
                        }
                        break;
                }
            }
            Walk(node, null);
            // Blank entries are dropped, the rest are trimmed and de-duplicated in order of first
            // appearance, and at most 30 are returned.
            return list.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct().Take(30).ToList();
        }

        /// <summary>
        /// Messages containing any of these phrases, anywhere in the text and ignoring case, count
        /// as success text and are left out of the message lists.
        /// </summary>
        private static bool IsSuccessText(string s) =>
            s.Contains("validation done", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("queued to send", StringComparison.OrdinalIgnoreCase) ||
            s.Contains("successfully", StringComparison.OrdinalIgnoreCase);
    }
}
