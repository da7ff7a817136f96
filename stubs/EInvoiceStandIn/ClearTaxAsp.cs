// Stand-in for ClearTax's UAE e-invoicing API (api-sandbox.mea.cleartax.com / api.mea.cleartax.com), as
// ClearTaxConnector calls it: a token for a client secret (GET integration/v1/authz/token), documents sent for a TRN
// the API user administers (POST einvoice/v1/documents/send, base64 JSON documents, checked against PINT AE and
// refused when the number was already used), and each document's status (GET einvoice/v1/documents/{id}/status),
// which moves on once the Peppol network has delivered it to the buyer or failed to.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EInvoiceStandIn
{
    public sealed class ClearTaxAccount
    {
        public string ClientSecret { get; set; } = "";
        public List<string> Trns { get; set; } = new();
    }

    public sealed class ClearTaxAsp
    {
        private readonly PeppolNetwork _network;
        private readonly ConcurrentDictionary<string, ClearTaxAccount> _accounts = new();
        private readonly ConcurrentDictionary<string, ClearTaxAccount> _tokens = new();
        private readonly ConcurrentDictionary<string, Document> _documents = new();

        private sealed class Document
        {
            public string Id { get; init; } = "";
            public string Trn { get; init; } = "";
            public string Number { get; init; } = "";
            public string? BuyerEndpoint { get; init; }
            public string Status { get; set; } = "Submitted to Exchange Network";
            public string? Error { get; set; }
        }

        internal ClearTaxAsp(PeppolNetwork network) => _network = network;

        /// <summary>An API user: its client secret and the TRNs it is an admin of.</summary>
        public void AddAccount(string clientSecret, params string[] trns) =>
            _accounts[clientSecret] = new ClearTaxAccount { ClientSecret = clientSecret, Trns = trns.ToList() };

        internal void Map(WebApplication app)
        {
            app.MapGet("/integration/v1/authz/token", (HttpContext context) =>
            {
                var secret = context.Request.Headers["x-clear-client-secret"].ToString();
                if (!_accounts.TryGetValue(secret, out var account))
                    return Results.Json(Errors("INVALID_CLIENT_SECRET", "The client secret is not valid."), statusCode: 401);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _tokens[token] = account;
                return Results.Json(new JsonObject
                {
                    ["access_token"] = token,
                    ["valid_till"] = DateTime.UtcNow.AddHours(12).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                });
            });

            app.MapPost("/einvoice/v1/documents/send", async (HttpContext context) =>
            {
                if (Refused(context, out var trn) is { } refusal) return refusal;
                if (context.Request.Query["einvoice-type"] != "SALES")
                    return Results.Json(Errors("INVALID_EINVOICE_TYPE", "einvoice-type must be SALES."), statusCode: 400);
                var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
                var responses = new JsonArray();
                foreach (var entry in (body?["Documents"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    responses.Add(Send(trn, entry));
                return Results.Json(new JsonObject { ["DocumentResponses"] = responses });
            });

            app.MapGet("/einvoice/v1/documents/{id}/status", (HttpContext context, string id) =>
            {
                if (Refused(context, out var trn) is { } refusal) return refusal;
                if (!_documents.TryGetValue(id, out var document) || document.Trn != trn)
                    return Results.Json(Errors("DOCUMENT_NOT_FOUND", $"No document {id} for TRN {trn}."), statusCode: 404);
                lock (document)
                {
                    if (document.Status == "Submitted to Exchange Network")
                    {
                        document.Error = _network.Deliver(document.BuyerEndpoint);
                        document.Status = document.Error == null ? "Delivered to Buyer Network" : "Failed";
                    }
                }
                var answer = new JsonObject { ["Status"] = document.Status };
                if (document.Error != null)
                    answer["ErrorDetails"] = new JsonArray(new JsonObject { ["ErrorCode"] = "DELIVERY_FAILED", ["ErrorMessage"] = document.Error });
                return Results.Json(answer);
            });
        }

        // 401 for a token it didn't hand out, 403 for a TRN the API user isn't an admin of.
        private IResult? Refused(HttpContext context, out string trn)
        {
            trn = context.Request.Headers["x-clear-trn"].ToString();
            if (!_tokens.TryGetValue(context.Request.Headers["x-cleartax-auth-token"].ToString(), out var account))
                return Results.Json(Errors("INVALID_AUTH_TOKEN", "The auth token is not valid."), statusCode: 401);
            if (!account.Trns.Contains(trn) || context.Request.Headers["x-clear-country-code"] != "AE")
                return Results.Json(Errors("FORBIDDEN", $"The API user is not an admin of TRN {trn} in AE."), statusCode: 403);
            return null;
        }

        private JsonObject Send(string trn, JsonObject entry)
        {
            var errors = new List<(string Code, string Message, string Path)>();
            JsonObject? doc = null;
            if (entry["DocumentFormat"]?.ToString() != "JSON")
                errors.Add(("INVALID_FORMAT", "DocumentFormat must be JSON.", "DocumentFormat"));
            else
            {
                try { doc = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(entry["DocumentData"]?.ToString() ?? ""))) as JsonObject; }
                catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException) { }
                if (doc == null) errors.Add(("INVALID_DOCUMENT", "DocumentData is not base64 JSON.", "DocumentData"));
            }

            UaeInvoice? invoice = null;
            if (doc != null)
            {
                invoice = Read(doc);
                errors.AddRange(PintAeRules.Check(invoice));
                if (invoice.Seller.Trn != trn)
                    errors.Add(("SELLER_TRN_MISMATCH", $"The seller TRN {invoice.Seller.Trn} is not the TRN {trn} the document is sent for.", "AccountingSupplierParty.Party.PartyTaxScheme"));
                if (_documents.Values.Any(d => d.Trn == trn && d.Number == invoice.Number))
                    errors.Add(("DUPLICATE_DOCUMENT", $"Document {invoice.Number} was already sent for TRN {trn}.", "ID"));
            }

            if (errors.Count > 0)
                return new JsonObject
                {
                    ["Success"] = false,
                    ["ErrorDetails"] = new JsonArray(errors.Select(e => (JsonNode)new JsonObject { ["ErrorCode"] = e.Code, ["ErrorMessage"] = e.Message, ["Path"] = e.Path }).ToArray())
                };

            var id = Guid.NewGuid().ToString();
            _documents[id] = new Document { Id = id, Trn = trn, Number = invoice!.Number!, BuyerEndpoint = invoice.Buyer.EndpointId };
            return new JsonObject { ["DocumentId"] = id, ["Success"] = true };
        }

        private static UaeInvoice Read(JsonObject d)
        {
            var lines = (d["InvoiceLine"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(l =>
            {
                var category = (l["Item"]?["ClassifiedTaxCategory"] as JsonArray)?.FirstOrDefault();
                return new UaeInvoiceLine
                {
                    Id = l["ID"]?.ToString(), Quantity = Num(l["InvoicedQuantity"]?["Quantity"]), Amount = Value(l["LineExtensionAmount"]),
                    Tax = Value(l["ItemPriceExtension"]?["TaxTotal"]?["TaxAmount"]),
                    Category = category?["ID"]?.ToString(), Percent = Num(category?["Percent"])
                };
            }).ToList();
            var taxTotal = (d["TaxTotal"] as JsonArray)?.FirstOrDefault();
            var totals = d["LegalMonetaryTotal"];
            return new UaeInvoice
            {
                Number = d["ID"]?.ToString(), TypeCode = d["InvoiceTypeCode"]?.ToString(), Currency = d["DocumentCurrencyCode"]?.ToString(),
                BillingReference = (d["BillingReference"] as JsonArray)?.FirstOrDefault()?["InvoiceDocumentReference"]?["ID"]?.ToString(),
                Seller = Party(d["AccountingSupplierParty"]?["Party"]), Buyer = Party(d["AccountingCustomerParty"]?["Party"]),
                Lines = lines,
                Subtotals = (taxTotal?["TaxSubtotal"] as JsonArray ?? new JsonArray()).Select(s => (s?["TaxCategory"]?["ID"]?.ToString() ?? "",
                    Num(s?["TaxCategory"]?["Percent"]), Value(s?["TaxableAmount"]), Value(s?["TaxAmount"]))).ToList(),
                TaxAmount = Value(taxTotal?["TaxAmount"]),
                LineExtensionAmount = Value(totals?["LineExtensionAmount"]), TaxExclusiveAmount = Value(totals?["TaxExclusiveAmount"]),
                TaxInclusiveAmount = Value(totals?["TaxInclusiveAmount"]), RoundingAmount = Value(totals?["PayableRoundingAmount"]),
                PayableAmount = Value(totals?["PayableAmount"])
            };
        }

        private static UaeInvoiceParty Party(JsonNode? p) => new()
        {
            Name = p?["PartyLegalEntity"]?["RegistrationName"]?.ToString(),
            Trn = (p?["PartyTaxScheme"] as JsonArray)?.FirstOrDefault()?["CompanyID"]?.ToString(),
            EndpointId = p?["EndpointID"]?["Value"]?.ToString(),
            Street = p?["PostalAddress"]?["StreetName"]?.ToString(),
            City = p?["PostalAddress"]?["CityName"]?.ToString(),
            Emirate = p?["PostalAddress"]?["CountrySubentity"]?.ToString(),
            Country = p?["PostalAddress"]?["Country"]?["IdentificationCode"]?.ToString()
        };

        private static decimal Value(JsonNode? amount) => Num(amount?["Value"]);

        private static decimal Num(JsonNode? n) =>
            decimal.TryParse(n?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

        private static JsonObject Errors(string code, string message) =>
            new() { ["errors"] = new JsonArray(new JsonObject { ["error_code"] = code, ["error_message"] = message }) };
    }
}
