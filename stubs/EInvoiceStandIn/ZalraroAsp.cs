// Stand-in for Zalraro's UAE e-invoicing partner API (sandbox-uae.zalrarotax.com / uae.zalrarotax.com, or whatever base
// URL a platform partner ASP is given), as ZalraroConnector calls it: OAuth client credentials
// (POST api/partner/auth/authenticate, Basic auth, grant_type=client_credentials), the partner's onboarding of a seller
// (POST api/partner/api/add-vat, then api/partner/api/add-user, which hands out the seller's own API client), invoices
// sent by a seller's API user for its own TRNs (POST api/partner/sales-invoice/invoice, checked against PINT AE and
// refused when the number was already used), and each invoice's status
// (GET api/partner/sales-invoice/get-document-status/{uuid}), which moves on once the Peppol network has delivered it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EInvoiceStandIn
{
    /// <summary>
    /// Partners, their seller users, registered TRNs and accepted documents are all held in
    /// in-memory dictionaries for the life of the process. A bearer token from authenticate maps to
    /// the client that obtained it. Only partner tokens may add TRNs and create seller users, and
    /// only a user's token may submit or query invoices for the TRNs it was given. A document stays
    /// QUEUED until its first status query, which runs the delivery check at that moment. Nothing
    /// moves in the background, so a document's status changes only when it is polled.
    /// </summary>
    public sealed class ZalraroPartner
    {
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
    }

    public sealed class ZalraroAsp
    {
        private readonly PeppolNetwork _network;
        // API clients: a partner's, or a seller user's with the TRNs (VATs) it may send for
        private readonly ConcurrentDictionary<string, Client> _clients = new();
        private readonly ConcurrentDictionary<string, Client> _tokens = new();
        private readonly ConcurrentDictionary<string, (int VatId, string Partner)> _vats = new();
        private readonly ConcurrentDictionary<string, Document> _documents = new();
        private int _nextVatId = 100;

        private sealed class Client
        {
            public string Id { get; init; } = "";
            public string Secret { get; init; } = "";
            public bool IsPartner { get; init; }
            public string? Partner { get; init; }
            public string? Email { get; init; }
            public List<string> Vats { get; init; } = new();
        }

        private sealed class Document
        {
            public string Uuid { get; init; } = "";
            public string Trn { get; init; } = "";
            public string Number { get; init; } = "";
            public string? BuyerEndpoint { get; init; }
            public string Status { get; set; } = "QUEUED";
            public string? Error { get; set; }
        }

        internal ZalraroAsp(PeppolNetwork network) => _network = network;

        /// <summary>A partner (a tax software platform) with its API client.</summary>
        public void AddPartner(string clientId, string clientSecret) =>
            _clients[clientId] = new Client { Id = clientId, Secret = clientSecret, IsPartner = true };

        internal void Map(WebApplication app)
        {
            app.MapPost("/api/partner/auth/authenticate", async (HttpContext context) =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                if (form?["grant_type"].ToString() != "client_credentials")
                    return Results.Json(new JsonObject { ["error_description"] = "grant_type must be client_credentials." }, statusCode: 400);
                var (id, secret) = BasicCredentials(context.Request.Headers.Authorization.ToString());
                if (id == null || !_clients.TryGetValue(id, out var client) || client.Secret != secret)
                    return Results.Json(new JsonObject { ["error_description"] = "Client authentication failed." }, statusCode: 401);
                // Issued tokens stay valid until the process ends: the expires_in of 3600 is only
                // reported, never enforced here.
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _tokens[token] = client;
                return Results.Json(new JsonObject { ["access_token"] = token, ["expires_in"] = 3600 });
            });

            app.MapPost("/api/partner/api/add-vat", async (HttpContext context) =>
            {
                if (Caller(context) is not { IsPartner: true } partner) return Unauthorized(context);
                var body = await JsonNode.ParseAsync(context.Request.Body);
                var vat = body?["vat"]?.ToString() ?? "";
                if (vat.Length != 15 || !vat.All(char.IsDigit) || string.IsNullOrWhiteSpace(body?["vat_name"]?.ToString()))
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = "vat must be a 15-digit TRN and vat_name is required." }, statusCode: 422);
                if (_vats.ContainsKey(vat))
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = $"VAT {vat} already exists." });
                var vatId = Interlocked.Increment(ref _nextVatId);
                _vats[vat] = (vatId, partner.Id);
                return Results.Json(new JsonObject { ["success"] = true, ["message"] = "VAT added successfully", ["vatid"] = vatId });
            });

            app.MapPost("/api/partner/api/add-user", async (HttpContext context) =>
            {
                if (Caller(context) is not { IsPartner: true } partner) return Unauthorized(context);
                var body = await JsonNode.ParseAsync(context.Request.Body);
                List<string> vats;
                try { vats = JsonSerializer.Deserialize<List<string>>(body?["vats"]?.ToString() ?? "") ?? new(); }
                catch (JsonException) { return Results.Json(new JsonObject { ["success"] = false, ["message"] = "vats must be a JSON list of TRNs." }, statusCode: 422); }
                var email = body?["email"]?.ToString() ?? "";
                if (_clients.Values.Any(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)))
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Email exists." });
                var stranger = vats.Count == 0 ? "(none)" : vats.FirstOrDefault(v => !_vats.TryGetValue(v, out var owner) || owner.Partner != partner.Id);
                if (stranger != null)
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = $"VAT {stranger} is not registered by this partner." }, statusCode: 422);
                var user = new Client
                {
                    Id = Guid.NewGuid().ToString("N"), Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)),
                    Partner = partner.Id, Email = email, Vats = vats
                };
                _clients[user.Id] = user;
                return Results.Json(new JsonObject { ["success"] = true, ["message"] = "User created successfully", ["client_id"] = user.Id, ["client_secret"] = user.Secret });
            });

            app.MapPost("/api/partner/sales-invoice/invoice", async (HttpContext context) =>
            {
                if (Caller(context) is not { IsPartner: false } user) return Unauthorized(context);
                var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
                var invoice = Read(body);
                var errors = PintAeRules.Check(invoice).Select(e => $"{e.Code}: {e.Message}").ToList();
                if (!user.Vats.Contains(invoice.Seller.Trn ?? ""))
                    errors.Add($"The seller TRN {invoice.Seller.Trn} is not assigned to this API user.");
                if (_documents.Values.Any(d => d.Trn == invoice.Seller.Trn && d.Number == invoice.Number))
                    errors.Add($"Invoice number {invoice.Number} was already submitted.");
                if (errors.Count > 0)
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Validation failed", ["errors"] = new JsonArray(errors.Select(e => (JsonNode)e).ToArray()) }, statusCode: 422);

                var document = new Document { Uuid = Guid.NewGuid().ToString(), Trn = invoice.Seller.Trn!, Number = invoice.Number!, BuyerEndpoint = invoice.Buyer.EndpointId };
                _documents[document.Uuid] = document;
                return Results.Json(new JsonObject
                {
                    ["success"] = true, ["message"] = "Invoice queued to send",
                    ["data"] = new JsonObject { ["uuid"] = document.Uuid, ["documentStatus"] = document.Status }
                });
            });

            app.MapGet("/api/partner/sales-invoice/get-document-status/{uuid}", (HttpContext context, string uuid) =>
            {
                if (Caller(context) is not { IsPartner: false } user) return Unauthorized(context);
                if (!_documents.TryGetValue(uuid, out var document) || !user.Vats.Contains(document.Trn))
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = $"Document {uuid} not found." }, statusCode: 404);
                lock (document)
                {
                    if (document.Status == "QUEUED")
                    {
                        document.Error = _network.Deliver(document.BuyerEndpoint);
                        document.Status = document.Error == null ? "SUCCESS" : "FAILED";
                    }
                }
                var data = new JsonObject { ["documentStatus"] = document.Status };
                if (document.Status == "SUCCESS")
                {
                    data["print_url"] = $"https://{context.Request.Host}/print/{document.Uuid}";
                    data["compliance_url"] = $"https://{context.Request.Host}/compliance/{document.Uuid}";
                }
                var answer = new JsonObject { ["success"] = true, ["data"] = data };
                if (document.Error != null) answer["errors"] = new JsonArray(document.Error);
                return Results.Json(answer);
            });
        }

        private Client? Caller(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(header[7..], out var client) ? client : null;
        }

        private IResult Unauthorized(HttpContext context) => Caller(context) == null
            ? Results.Json(new JsonObject { ["success"] = false, ["message"] = "Unauthenticated." }, statusCode: 401)
            : Results.Json(new JsonObject { ["success"] = false, ["message"] = "This API client may not do that." }, statusCode: 403);

        private static (string? Id, string? Secret) BasicCredentials(string header)
        {
            if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return (null, null);
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..]));
                var colon = pair.IndexOf(':');
                return colon < 0 ? (null, null) : (pair[..colon], pair[(colon + 1)..]);
            }
            catch (FormatException) { return (null, null); }
        }

        private static UaeInvoice Read(JsonObject d)
        {
            var header = d["Invoice"];
            var taxTotal = d["TaxTotal"];
            var totals = d["LegalMonetaryTotal"];
            return new UaeInvoice
            {
                Number = header?["InvoiceNumber"]?.ToString(), TypeCode = header?["InvoiceTypeCode"]?.ToString(),
                Currency = header?["DocumentCurrencyCode"]?.ToString(),
                BillingReference = (d["BillingReference"] as JsonArray)?.FirstOrDefault()?["ID"]?.ToString(),
                Seller = Party(d["AccountingSupplierParty"]), Buyer = Party(d["AccountingCustomerParty"]),
                Lines = (d["InvoiceLine"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(l => new UaeInvoiceLine
                {
                    Id = l["ID"]?.ToString(), Quantity = Num(l["InvoicedQuantity"]), Amount = Num(l["LineExtensionAmount"]),
                    Tax = Num(l["ItemPriceExtension"]?["TaxAmount"]), Category = l["Item"]?["TaxCategoryID"]?.ToString(),
                    Percent = Num(l["Item"]?["TaxCategoryPercent"])
                }).ToList(),
                Subtotals = (taxTotal?["DocumentTaxSubtotal"] as JsonArray ?? new JsonArray()).Select(s => (s?["TaxCategoryID"]?.ToString() ?? "",
                    Num(s?["TaxCategoryPercent"]), Num(s?["TaxableAmount"]), Num(s?["TaxAmount"]))).ToList(),
                TaxAmount = Num(taxTotal?["TaxAmount"]),
                LineExtensionAmount = Num(totals?["LineExtensionAmount"]), TaxExclusiveAmount = Num(totals?["TaxExclusiveAmount"]),
                TaxInclusiveAmount = Num(totals?["TaxInclusiveAmount"]), RoundingAmount = Num(totals?["PayableRoundingAmount"]),
                PayableAmount = Num(totals?["PayableAmount"])
            };
        }

        private static UaeInvoiceParty Party(JsonNode? p) => new()
        {
            Name = p?["PartyLegalEntity"]?["RegistrationName"]?.ToString(),
            Trn = p?["PartyTaxCompanyID"]?.ToString(),
            EndpointId = p?["EndpointID"]?.ToString() is { Length: > 0 } endpoint ? endpoint : null,
            Street = p?["PostalAddress"]?["StreetName"]?.ToString(),
            City = p?["PostalAddress"]?["CityName"]?.ToString(),
            Emirate = p?["PostalAddress"]?["CountrySubentity"]?.ToString(),
            Country = p?["PostalAddress"]?["CountryCode"]?.ToString()
        };

        private static decimal Num(JsonNode? n) =>
            decimal.TryParse(n?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }
}
