/*
 * Sends sales invoices and credit notes to the ClearTax UAE e-invoicing API and maps its replies
 * to accepted, rejected, delivered or unknown outcomes. A UaeDocument is turned into a UBL-style
 * JSON invoice, which is base64-encoded inside a send request. Every call goes through SendAsync,
 * which attaches a token from GetTokenAsync plus TRN and country headers, and retries once after a
 * 401. Tokens sit in a static cache shared by all instances, keyed by base URL and a hash of the
 * client secret. Transport failures and timeouts become Unknown results, while credential and TRN
 * problems throw InvalidOperationException.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Lib.Services.UaeAsp;

/// <summary>
/// Apart from the static token cache, an instance keeps no state; each request gets its own client
/// from the factory.
/// </summary>
public class ClearTaxConnector(IHttpClientFactory httpClientFactory) : IUaeAspConnector
{
	/// <summary>
	/// Clients are created by this name, so any handler or timeout configured for that named client
	/// applies to every call here.
	/// </summary>
	public const string HttpClientName = "UaeAsp";
	private const string SendPath = "einvoice/v1/documents/send?einvoice-type=SALES";
	/// <summary>
	/// The {0} placeholder is filled in GetStatusAsync with the escaped document id.
	/// </summary>
	private const string StatusPath = "einvoice/v1/documents/{0}/status?einvoice-type=SALES";
	private const string TokenPath = "integration/v1/authz/token";

	/// <summary>
	/// Holds each token with its UTC expiry; GetTokenAsync reads and writes it, and SendAsync and
	/// TestAsync drop entries to force a new sign-in.
	/// </summary>
	private static readonly ConcurrentDictionary<string, (string Value, DateTime ValidTill)> Tokens = new();

	public string AspCode => "CLEARTAX";

	/// <summary>
	/// Environment 2 selects the production host; any other value selects the sandbox.
	/// </summary>
	public string DefaultBaseUrl(int environment) =>
		environment == 2 ? "https://api.mea.cleartax.com" : "https://api-sandbox.mea.cleartax.com";

	public async Task<AspSubmitResult> SubmitAsync(AspCredentials credentials, UaeDocument document)
	{
		// Throws before any request is sent if neither the Client ID nor the seller TRN has
		// exactly 15 digits.
		var trn = TrnOf(credentials, document.Seller.CleanTrn);
		// Despite its name, xml holds the base64 of the UTF-8 JSON invoice, which matches
		// DocumentFormat "JSON".
		var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes(BuildDocument(document).ToJsonString()));
		var body = new JsonObject
		{
			["Documents"] = new JsonArray(new JsonObject
			{
				["DocumentData"] = xml,
				["DocumentFormat"] = "JSON",
				["CustomFields"] = new JsonObject { ["Internal Number"] = document.FullVchNo },
			}),
		}.ToJsonString();

		HttpResponseMessage response;
		string text;
		try
		{
			(response, text) = await SendAsync(credentials, trn, HttpMethod.Post, SendPath,
				() => new StringContent(body, Encoding.UTF8, "application/json"));
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			// Only transport errors and timeouts land here; the 401, 403 and TRN exceptions pass
			// through to the caller.
			return new AspSubmitResult
			{
				Outcome = AspOutcome.Unknown,
				Messages = { "The e-invoicing service did not answer (" + ex.Message + "). It is sent again automatically." },
			};
		}

		// TryParse gives null for an empty or non-JSON body, so the lookups below tolerate a
		// missing root.
		var root = TryParse(text);
		// One document is sent, so only the first entry of DocumentResponses is read.
		var first = (root?["DocumentResponses"] as JsonArray)?.FirstOrDefault() as JsonObject;
		var documentId = Str(first?["DocumentId"]);
		var result = new AspSubmitResult { RawResponse = text, DocumentId = documentId };

		// Acceptance needs a 2xx status, a first response, Success reading "true" in any case, and
		// a non-empty DocumentId.
		if (response.IsSuccessStatusCode && first != null && IsTrue(first["Success"]) && !string.IsNullOrEmpty(documentId))
		{
			result.Outcome = AspOutcome.Accepted;
			// Delivery is confirmed later through GetStatusAsync, so an accepted document starts
			// as Pending.
			result.AspStatus = "Pending";
			// Warnings on an accepted document are passed on to the user.
			result.Messages = [.. Errors(first["WarningDetails"], codeKey: "Code", messageKey: "Message")
				.Select(m => "Warning: " + m)];
			return result;
		}

		// Errors from the document entry and the top level are merged and deduplicated; if there
		// are none, the HTTP code is reported, e.g. "answered 400".
		var messages = Errors(first?["ErrorDetails"]).Concat(Errors(root?["ErrorDetails"])).Distinct().ToList();
		result.Messages = messages.Count > 0 ? messages : [$"The e-invoicing service answered {(int)response.StatusCode}."];
		// A 5xx or 429 reply is Unknown and left open; any other failure, including a 200 whose
		// Success is false, is Rejected with status "Failed".
		result.Outcome = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests
			? AspOutcome.Unknown : AspOutcome.Rejected;
		result.AspStatus = result.Outcome == AspOutcome.Rejected ? "Failed" : null;
		return result;
	}

	public async Task<AspStatusResult> GetStatusAsync(AspCredentials credentials, string documentId)
	{
		HttpResponseMessage response;
		string text;
		try
		{
			// The id is escaped so characters such as '/' cannot change the request path.
			var path = string.Format(CultureInfo.InvariantCulture, StatusPath, Uri.EscapeDataString(documentId));
			(response, text) = await SendAsync(credentials, TrnOf(credentials, credentials.Trn), HttpMethod.Get, path, null);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return new AspStatusResult
			{
				Outcome = AspOutcome.Unknown,
				Messages = { "The e-invoicing service did not answer (" + ex.Message + ")." },
			};
		}

		var root = TryParse(text);
		var status = Str(root?["Status"]);
		var result = new AspStatusResult { RawResponse = text, AspStatus = status, Messages = Errors(root?["ErrorDetails"]) };
		// The status text is trimmed and lowercased before matching; a missing status, including
		// one from an unreadable body, falls to the default case.
		switch (status?.Trim().ToLowerInvariant())
		{
			case "delivered to buyer network":
				result.Outcome = AspOutcome.Delivered;
				break;
			case "failed":
				result.Outcome = AspOutcome.Rejected;
				if (result.Messages.Count == 0) result.Messages.Add("Delivery failed on the e-invoicing network.");
				break;
			// These statuses mean the document is still in transit, so they count as Accepted, not
			// Delivered.
			case "pending":
			case "submitted to exchange network":
				result.Outcome = AspOutcome.Accepted;
				break;
			default:
				result.Outcome = AspOutcome.Unknown;
				if (result.Messages.Count == 0) result.Messages.Add($"The e-invoicing service answered {(int)response.StatusCode}.");
				break;
		}
		return result;
	}

	public async Task TestAsync(AspCredentials credentials)
	{
		// The TRN is checked first, then the cached token is dropped so a real sign-in checks the
		// secret; any failure surfaces as an exception.
		TrnOf(credentials, credentials.Trn);
		Tokens.TryRemove(TokenKey(credentials), out _);
		await GetTokenAsync(credentials);
	}

	// The TRN is taken from the digits of the Client ID, else from the seller.
	private static string TrnOf(AspCredentials credentials, string? sellerTrn)
	{
		// A Client ID such as "ABC-123456789012345" yields its 15 digits; any other digit count
		// falls through to the seller TRN.
		var digits = new string((credentials.ClientId ?? "").Where(char.IsDigit).ToArray());
		if (digits.Length == 15) return digits;
		var seller = new string((sellerTrn ?? "").Where(char.IsDigit).ToArray());
		if (seller.Length == 15) return seller;
		throw new InvalidOperationException("For ClearTax, enter the company's 15-digit TRN (as registered at ClearTax) as the Client ID.");
	}

	private static JsonObject BuildDocument(UaeDocument d)
	{
		// Credit notes differ only in type code 381 and a billing reference; amounts are always
		// sent positive through Math.Abs.
		var credit = d.RefType == "CreditNote";
		var lines = new JsonArray();
		// Sums taxable and tax amounts per category and percent to build the TaxSubtotal entries.
		var byCategory = new Dictionary<(string Category, decimal Percent), (decimal Taxable, decimal Tax)>();
		decimal lineTotal = 0, taxTotal = 0;
		foreach (var l in d.Lines)
		{
			var quantity = Math.Abs(l.Qty);
			var taxable = Math.Round(Math.Abs(l.LineTaxableAmount), 2);
			var tax = Math.Round(Math.Abs(l.LineTaxAmount), 2);
			var category = l.TaxCategory ?? "S";
			// Only category "S" is sent at 5%; every other category, including a missing one
			// defaulted to "S" first, is handled here.
			var percent = category == "S" ? 5m : 0m;
			var discount = Math.Abs(l.TotalDiscount);
			// The discount is sent without tax, so take the tax out of it on tax-inclusive lines.
			if (l.TaxType == TaxType.Inclusive && l.TaxRate != 0) discount /= 1 + l.TaxRate / 100m;
			// For example, a 10.50 discount on a 5% tax-inclusive line becomes 10.50 / 1.05 =
			// 10.00.
			discount = Math.Round(discount, 2);
			// The unit price is based on the amount before discount.
			var gross = taxable + discount;
			// For example, taxable 90 plus discount 10 over quantity 4 gives 25; a zero quantity
			// gives 0 instead of dividing by zero.
			var unitPrice = quantity == 0 ? 0 : Math.Round(gross / quantity, 6);
			// Header totals add up the already-rounded line amounts, so they match the sum of the
			// lines.
			lineTotal += taxable;
			taxTotal += tax;
			byCategory[(category, percent)] = byCategory.TryGetValue((category, percent), out var agg) ? (agg.Taxable + taxable, agg.Tax + tax) : (taxable, tax);

			var item = new JsonObject
			{
				["Name"] = Trim(l.ItemName, 300) ?? $"Line {l.LineNo}",
				["CommodityClassification"] = new JsonArray(new JsonObject { ["CommodityCode"] = l.IsService ? "S" : "G" }),
				["ClassifiedTaxCategory"] = new JsonArray(TaxCategory(category, percent)),
			};
			if (Trim(l.Description, 300) is { } description) item["Description"] = description;
			if (Trim(l.ItemCode, 100) is { } itemCode) item["SellersItemIdentification"] = new JsonObject { ["ID"] = itemCode };
			var line = new JsonObject
			{
				["ID"] = l.LineNo.ToString(CultureInfo.InvariantCulture),
				["InvoicedQuantity"] = new JsonObject { ["Quantity"] = quantity, ["UnitCode"] = l.Unit },
				["LineExtensionAmount"] = Amount(taxable),
				["Item"] = item,
				["Price"] = new JsonObject { ["PriceAmount"] = new JsonObject { ["Value"] = unitPrice } },
				["ItemPriceExtension"] = new JsonObject { ["Amount"] = Amount(taxable), ["TaxTotal"] = new JsonObject { ["TaxAmount"] = Amount(tax) } },
			};
			// An allowance is added only for a positive discount, with the pre-discount gross as
			// its base.
			if (discount > 0)
			{
				line["AllowanceCharge"] = new JsonArray(new JsonObject
				{
					["ChargeIndicator"] = false,
					["AllowanceChargeReasonCode"] = "95",
					["Amount"] = Amount(discount),
					["BaseAmount"] = Amount(gross),
				});
			}
			lines.Add(line);
		}

		var roundOff = Math.Round(d.RoundOffAmount, 2);
		var inclusive = lineTotal + taxTotal;
		var invoice = new JsonObject
		{
			["ID"] = d.FullVchNo,
			["IssueDate"] = d.VchDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
			["IssueTime"] = d.VchDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
			["InvoiceTypeCode"] = credit ? "381" : "380",
			["InvoiceTransactionTypeCode"] = UaeTransactionTypes.Normalize(d.UaeTransactionType),
			["DocumentCurrencyCode"] = "AED",
			["BuyerReference"] = Trim(d.RefNumber, 100) ?? d.CustomerCode ?? d.FullVchNo,
		};
		if (d.DueDate is { } due) invoice["DueDate"] = due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		if (Trim(d.Note, 300) is { } note) invoice["Note"] = note;
		// A missing source invoice number is sent as an empty ID, and a missing date as a null
		// IssueDate.
		if (credit)
		{
			invoice["BillingReference"] = new JsonArray(new JsonObject
			{
				["InvoiceDocumentReference"] = new JsonObject
				{
					["ID"] = d.SourceInvoiceNo ?? "",
					["IssueDate"] = d.SourceInvoiceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				},
			});
		}
		invoice["AccountingSupplierParty"] = new JsonObject { ["Party"] = Party(d.Seller) };
		invoice["AccountingCustomerParty"] = new JsonObject { ["Party"] = Party(d.Buyer) };
		invoice["PaymentMeans"] = new JsonObject { ["PaymentMeansCode"] = "30" };
		invoice["TaxTotal"] = new JsonArray(new JsonObject
		{
			["TaxAmount"] = Amount(taxTotal),
			["TaxSubtotal"] = new JsonArray(byCategory.Select(s => (JsonNode)new JsonObject
			{
				["TaxableAmount"] = Amount(s.Value.Taxable),
				["TaxAmount"] = Amount(s.Value.Tax),
				["TaxCategory"] = TaxCategory(s.Key.Category, s.Key.Percent),
			}).ToArray()),
		});
		var monetary = new JsonObject
		{
			["LineExtensionAmount"] = Amount(lineTotal),
			["TaxExclusiveAmount"] = Amount(lineTotal),
			["TaxInclusiveAmount"] = Amount(inclusive),
			["PayableAmount"] = Amount(inclusive + roundOff),
		};
		// The rounding amount is written only when it is not zero, although PayableAmount always
		// includes it.
		if (roundOff != 0m) monetary["PayableRoundingAmount"] = Amount(roundOff);
		invoice["LegalMonetaryTotal"] = monetary;
		invoice["InvoiceLine"] = lines;
		return invoice;
	}

	private static JsonObject Party(UaeParty p)
	{
		// A party with no clean TRN is sent with empty identifiers rather than without them.
		var trn = p.CleanTrn ?? "";
		var address = new JsonObject
		{
			["StreetName"] = Trim(p.Street, 150) ?? "",
			["AdditionalStreetName"] = Trim(string.Join(", ", new[] { p.Building, p.District }.Where(s => !string.IsNullOrWhiteSpace(s))), 150)
				?? Trim(p.City, 150) ?? "",
			["CityName"] = Trim(p.City, 100) ?? "",
			["CountrySubentity"] = p.EmirateCode ?? "",
			["Country"] = new JsonObject { ["IdentificationCode"] = string.IsNullOrWhiteSpace(p.CountryCode) ? "AE" : p.CountryCode.Trim().ToUpperInvariant() },
		};
		// PostalZone is sent only when exactly five digits remain after dropping every non-digit.
		var postal = new string((p.PostalCode ?? "").Where(char.IsDigit).ToArray());
		if (postal.Length == 5) address["PostalZone"] = postal;
		var party = new JsonObject
		{
			["EndpointID"] = new JsonObject { ["Value"] = p.EndpointId ?? "", ["SchemeID"] = "0235" },
			["PartyIdentification"] = new JsonArray(new JsonObject { ["ID"] = new JsonObject { ["Value"] = trn, ["SchemeID"] = "0235" } }),
			["PostalAddress"] = address,
			["PartyTaxScheme"] = new JsonArray(new JsonObject { ["CompanyID"] = trn, ["TaxScheme"] = new JsonObject { ["ID"] = "VAT" } }),
			["PartyLegalEntity"] = new JsonObject { ["RegistrationName"] = Trim(p.Name, 300) ?? "" },
		};
		// The trade name is sent only when it differs from the trimmed legal name.
		if (Trim(p.TradeName, 300) is { } trade && trade != Trim(p.Name, 300)) party["PartyName"] = new JsonObject { ["Name"] = trade };
		var contact = new JsonObject();
		if (Trim(p.Contact, 300) is { } contactName) contact["Name"] = contactName;
		if (Trim(p.Phone, 20) is { } phone) contact["Telephone"] = phone;
		if (Trim(p.Email, 320) is { } email) contact["ElectronicMail"] = email;
		// Contact is left out entirely when none of its three fields has a value.
		if (contact.Count > 0) party["Contact"] = contact;
		return party;
	}

	private static JsonObject TaxCategory(string category, decimal percent) => new()
	{
		["ID"] = category,
		["Percent"] = percent,
		["TaxScheme"] = new JsonObject { ["ID"] = "VAT" },
	};

	/// <summary>
	/// Math.Round defaults to banker's rounding, so 2.345 becomes 2.34 and 2.355 becomes 2.36.
	/// </summary>
	private static JsonObject Amount(decimal value) => new() { ["Value"] = Math.Round(value, 2) };

	private static string? Trim(string? value, int max)
	{
		// Null or blank input gives null, which lets callers chain "??" fallbacks.
		if (string.IsNullOrWhiteSpace(value)) return null;
		var trimmed = value.Trim();
		// The cut to max characters happens after trimming, so surrounding whitespace doesn't
		// count toward the limit.
		return trimmed.Length <= max ? trimmed : trimmed[..max];
	}

	/// <summary>
	/// Sends a request with the current token and signs in again once if the service
	/// rejects a cached token.
	/// </summary>
	private async Task<(HttpResponseMessage, string)> SendAsync(AspCredentials credentials, string trn, HttpMethod method, string path, Func<HttpContent?>? content)
	{
		// Removing trailing slashes keeps exactly one slash between the base URL and the path.
		var url = credentials.BaseUrl.Trim().TrimEnd('/') + "/" + path;
		HttpResponseMessage? response = null;
		var text = "";
		for (var attempt = 0; attempt < 2; attempt++)
		{
			// After a 401 the cached entry was removed at the end of the first pass, so this call
			// signs in again.
			var token = await GetTokenAsync(credentials);
			using var http = httpClientFactory.CreateClient(HttpClientName);
			using var request = new HttpRequestMessage(method, url);
			request.Headers.Add("x-cleartax-auth-token", token);
			request.Headers.Add("x-clear-trn", trn);
			request.Headers.Add("x-clear-country-code", "AE");
			// Each attempt carries a fresh request id.
			request.Headers.Add("x-request-id", Guid.NewGuid().ToString());
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			if (content != null) request.Content = content();
			response = await http.SendAsync(request);
			text = await response.Content.ReadAsStringAsync();
			// The loop ends on any non-401 reply, or after the second attempt whatever the reply.
			if (response.StatusCode != HttpStatusCode.Unauthorized || attempt == 1) break;
			Tokens.TryRemove(TokenKey(credentials), out _);
		}
		// A 401 that persists after the new token, or a 403, throws; every other status, errors
		// included, is returned for the caller to judge.
		if (response!.StatusCode == HttpStatusCode.Unauthorized)
			throw new InvalidOperationException("The e-invoicing service refused the API credentials.");
		if (response.StatusCode == HttpStatusCode.Forbidden)
			throw new InvalidOperationException("The API user isn't an admin of TRN " + trn + " at the e-invoicing service.");
		return (response, text);
	}

	private async Task<string> GetTokenAsync(AspCredentials credentials)
	{
		var key = TokenKey(credentials);
		// A cached token is reused only if it stays valid for more than five minutes; one expiring
		// at 12:04 is renewed at 12:00.
		if (Tokens.TryGetValue(key, out var cached) && cached.ValidTill > DateTime.UtcNow.AddMinutes(5)) return cached.Value;
		// A missing secret throws before any request is made.
		if (string.IsNullOrWhiteSpace(credentials.ClientSecret))
			throw new InvalidOperationException("The e-invoicing API client secret is not set.");

		using var http = httpClientFactory.CreateClient(HttpClientName);
		using var request = new HttpRequestMessage(HttpMethod.Get, credentials.BaseUrl.Trim().TrimEnd('/') + "/" + TokenPath);
		request.Headers.Add("x-clear-client-secret", credentials.ClientSecret.Trim());
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		var response = await http.SendAsync(request);
		var root = TryParse(await response.Content.ReadAsStringAsync());
		// Both the underscore and the hyphen spelling of the token field are accepted.
		var token = Str(root?["access_token"]) ?? Str(root?["access-token"]);
		if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(token))
		{
			// A valid_till without an offset is read as UTC; a missing or unreadable one is
			// treated as 24 hours from now.
			var validTill = DateTimeOffset.TryParse(Str(root?["valid_till"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
				? parsed.UtcDateTime : DateTime.UtcNow.AddHours(24);
			Tokens[key] = (token, validTill);
			return token;
		}

		// Only the first reported error is used; without one, the message names the HTTP status.
		var reason = Errors(root?["errors"], codeKey: "error_code", messageKey: "error_message").FirstOrDefault()
			?? $"answered {(int)response.StatusCode}";
		throw new InvalidOperationException("Sign-in to the e-invoicing service failed: " + reason + ".");
	}

	/// <summary>
	/// The key uses a hash of the secret rather than the secret itself, so each host and secret
	/// pair gets its own token.
	/// </summary>
	private static string TokenKey(AspCredentials c) => c.BaseUrl.Trim().TrimEnd('/') + "|" +
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((c.ClientSecret ?? "").Trim())));

	private static JsonNode? TryParse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		// Any parse exception is swallowed and reported as null, the same as for an empty body.
		try { return JsonNode.Parse(text); } catch { return null; }
	}

	/// <summary>
	/// Only scalar values give text; objects and arrays give null, and a JSON true reads as "true",
	/// which IsTrue relies on.
	/// </summary>
	private static string? Str(JsonNode? node) => (node as JsonValue)?.ToString();

	private static bool IsTrue(JsonNode? node) => string.Equals(Str(node), "true", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Each entry becomes "code: message (path)", e.g. "E1: Bad (ID)"; the code and path parts are
	/// left out when blank, and a non-array gives an empty list.
	/// </summary>
	private static List<string> Errors(JsonNode? list, string codeKey = "ErrorCode", string messageKey = "ErrorMessage") =>
		list is JsonArray arr
			? arr.OfType<JsonObject>()
				.Select(e =>
				{
					var code = Str(e[codeKey]);
					var msg = Str(e[messageKey]);
					var path = Str(e["Path"]);
					var line = string.IsNullOrWhiteSpace(code) ? msg : code + ": " + msg;
					return string.IsNullOrWhiteSpace(path) ? line : line + " (" + path + ")";
				})
				.Where(s => !string.IsNullOrWhiteSpace(s))
				.Select(s => s!.Trim())
				.ToList()
			: [];
}
