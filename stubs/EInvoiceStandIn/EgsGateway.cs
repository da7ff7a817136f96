// Stand-in for the ZATCA EGS gateway KsaPhase2Provider posts to (POST api/Invoice/ReportInvoiceSingle with the headers
// ClientUID, DeviceUID and X-Device-Key): the middleman an e-invoice generation solution (EGS) unit is onboarded with,
// which turns the request into a ZATCA invoice and clears (standard) or reports (simplified) it. It checks the device,
// its onboarding id and VAT number (answering its own refusals with 400 text, as the gateway does), builds the UBL 2.1
// invoice from what was sent (header, parties' names, tax and monetary totals), applies the ZATCA business rules it can
// check there, chains the invoice to the device's previous invoice hash (PIH), hashes it and names the issuer of the
// device's certificate in its signature (issued here by a CA named like ZATCA's simulation or production CA), and answers
// 200 with ZATCA's verdict: cleared or reported with the invoice's UUID, hash, PIH, QR code and XML, or rejected with
// the rules it breaks.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EInvoiceStandIn
{
    /// <summary>An EGS unit onboarded with the gateway (and through it with ZATCA).</summary>
    public sealed class EgsDevice
    {
        public string ClientUid { get; set; } = Guid.NewGuid().ToString();
        public string DeviceUid { get; set; } = Guid.NewGuid().ToString();
        // the key the gateway gave the device (none = not asked for)
        public string? DeviceKey { get; set; }
        // the onboarding id (the CSR's common name)
        public string ComputerUniqueId { get; set; } = "";
        public string SellerVat { get; set; } = "";
        // the business the gateway hosts this device for
        public string ClientName { get; set; } = "";
        // onboarded with ZATCA's production rather than its simulation environment
        public bool Production { get; set; }

        internal X509Certificate2? Certificate { get; set; }
        // the hash of the last invoice ZATCA accepted from the device (the next one's PIH)
        internal string LastHash { get; set; } = EgsGateway.FirstPih;
    }

    public sealed class EgsGateway
    {
        // ZATCA's PIH for a device's first invoice: base64 of the hex SHA-256 of "0"
        public const string FirstPih = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";

        private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
        private static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
        private static readonly Lazy<X509Certificate2> SimulationCa = new(() => CreateCa("CN=PEZEINVOICESCA2-CA, DC=extgazt, DC=gov, DC=local"));
        private static readonly Lazy<X509Certificate2> ProductionCa = new(() => CreateCa("CN=PRZEINVOICESCA4-CA, DC=extgazt, DC=gov, DC=local"));

        private readonly ConcurrentDictionary<(Guid Client, Guid Device), EgsDevice> _devices = new();

        internal EgsGateway() { }

        /// <summary>Onboards a device: its key pair and a certificate from the environment's CA.</summary>
        public void AddDevice(EgsDevice device)
        {
            using var key = NewKey();
            var request = new CertificateRequest($"CN={device.ComputerUniqueId}, O={device.ClientName}, C=SA", key, HashAlgorithmName.SHA256);
            var ca = device.Production ? ProductionCa.Value : SimulationCa.Value;
            device.Certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
            _devices[(Guid.Parse(device.ClientUid), Guid.Parse(device.DeviceUid))] = device;
        }

        internal void Map(WebApplication app) => app.MapPost("/api/Invoice/ReportInvoiceSingle", async (HttpContext context) =>
        {
            var headers = context.Request.Headers;
            if (!Guid.TryParse(headers["ClientUID"].ToString(), out var clientUid) || !Guid.TryParse(headers["DeviceUID"].ToString(), out var deviceUid)
                || !_devices.TryGetValue((clientUid, deviceUid), out var device))
                return Results.Text("Controller Error: Unknown client or device.", statusCode: 401);
            if (device.DeviceKey != null && headers["X-Device-Key"].ToString() != device.DeviceKey)
                return Results.Text("Controller Error: The device key is not valid for this device.", statusCode: 401);

            InvoiceRequest? r;
            try { r = await JsonSerializer.DeserializeAsync<InvoiceRequest>(context.Request.Body, Json); }
            catch (JsonException ex) { return Results.Text("Controller Error: " + ex.Message, statusCode: 400); }
            if (r == null) return Results.Text("Controller Error: No invoice.", statusCode: 400);
            if (r.ComputerUniqueId != device.ComputerUniqueId)
                return Results.Text("Controller Error: Invalid Computer Unique Id.", statusCode: 400);
            if (r.SellerTaxId != device.SellerVat)
                return Results.Text($"Controller Error: The seller VAT number {r.SellerTaxId} doesn't match the VAT Registration number of {device.ClientName} which is used for CSR.", statusCode: 400);
            if (r.TrId <= 0)
                return Results.Text("Controller Error: Invalid Transaction Id.", statusCode: 400);

            return Results.Json(Process(device, r), new JsonSerializerOptions());
        });

        private static ZatcaAnswer Process(EgsDevice device, InvoiceRequest r)
        {
            var standard = r.InvoiceTypeCode == 1;
            var currency = string.IsNullOrWhiteSpace(r.CurCode) ? "SAR" : r.CurCode;
            var lines = r.InvoiceDtls.Select(l =>
            {
                var gross = Math.Round(l.Qty * l.Price - l.Discount, 2);
                var net = l.ExcludeVat ? gross : Math.Round(gross / (1 + l.TaxRate / 100m), 2);
                var vat = l.ExcludeVat ? Math.Round(net * l.TaxRate / 100m, 2) : gross - net;
                return (Line: l, Net: net, Vat: vat);
            }).ToList();

            var errors = Rules(r, standard, currency);
            if (errors.Count > 0)
                return new ZatcaAnswer
                {
                    IsSuccess = false, StatusCode = 400, ClearanceStatus = standard ? "NOT_CLEARED" : null, ErrorMessage = string.Join(" ", errors)
                };

            lock (device)
            {
                var uuid = Guid.NewGuid().ToString();
                var pih = device.LastHash;
                var invoice = Ubl(device, r, standard, currency, uuid, lines);
                // ZATCA hashes an invoice after C14N canonicalization, with its extensions,
                // signature and QR code taken out. This stub hashes the unindented text before the
                // extensions are added, so a hash worked out the ZATCA way from the returned XML
                // need not match.
                var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(invoice.ToString(SaveOptions.DisableFormatting))));
                // the signature block's part that is read: the issuer of the device's certificate
                invoice.AddFirst(new XElement(Ext + "UBLExtensions", new XElement(Ext + "UBLExtension", new XElement(Ext + "ExtensionContent",
                    new XElement(Ds + "Signature", new XElement(Ds + "Object", new XElement(Ds + "X509IssuerSerial",
                        new XElement(Ds + "X509IssuerName", device.Certificate!.Issuer))))))));
                device.LastHash = hash;

                var total = lines.Sum(l => l.Net + l.Vat);
                var vatTotal = lines.Sum(l => l.Vat);
                // This QR code holds only tags 1 to 6. A ZATCA phase 2 QR code also carries the
                // ECDSA signature and public key (tags 7 and 8) and, for a simplified invoice, the
                // certificate's signature (tag 9).
                var qr = Tlv((1, Encoding.UTF8.GetBytes(device.ClientName)), (2, Encoding.UTF8.GetBytes(device.SellerVat)),
                    (3, Encoding.UTF8.GetBytes(r.VchDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))),
                    (4, Encoding.UTF8.GetBytes(total.ToString("F2", CultureInfo.InvariantCulture))),
                    (5, Encoding.UTF8.GetBytes(vatTotal.ToString("F2", CultureInfo.InvariantCulture))),
                    (6, Encoding.UTF8.GetBytes(hash)));
                var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes(invoice.ToString(SaveOptions.DisableFormatting)));
                // Here ClearedInvoice is the same XML as SingedXML, while ZATCA returns a cleared
                // standard invoice with its own stamp and QR code added.
                return new ZatcaAnswer
                {
                    IsSuccess = true, StatusCode = 200, ClearanceStatus = standard ? "CLEARED" : null,
                    ZatcaInvoiceUID = uuid, ZatcaInvoiceHash = hash, ZatcaPIH = pih, QRCode = qr, SingedXML = xml, ClearedInvoice = standard ? xml : null
                };
            }
        }

        // The ZATCA business rules (BR-*, BR-KSA-*) that can be checked from the request.
        private static List<string> Rules(InvoiceRequest r, bool standard, string currency)
        {
            var errors = new List<string>();
            bool Blank(string? s) => string.IsNullOrWhiteSpace(s);
            if (r.InvoiceDtls.Count == 0) errors.Add("BR-16: An invoice shall have at least one invoice line.");
            if (r.VchNo <= 0) errors.Add("BR-KSA-33: The invoice counter value (ICV) must be a positive number.");
            if (r.InvoiceType is not (388 or 381 or 383)) errors.Add($"BR-KSA-05: Invoice type code {r.InvoiceType} is not 388, 383 or 381.");
            if (standard)
            {
                var saudi = r.CustomerCountry is null or "SA";
                if (Blank(r.CustomerRegistrationName)) errors.Add("BR-KSA-42: The buyer's name must be given on a standard tax invoice.");
                if (saudi && !Regex.IsMatch(r.CustomerTaxID ?? "", @"^3\d{13}3$"))
                    errors.Add("BR-KSA-44: The buyer's VAT number must be 15 digits, starting and ending with 3.");
                if (Blank(r.CustomerStreeName) || Blank(r.CustomerCity)) errors.Add("BR-KSA-10: The buyer's street and city must be given.");
                if (saudi && !Regex.IsMatch(r.CustomerBuilding_Num ?? "", @"^\d{4}$")) errors.Add("BR-KSA-37: The buyer's building number must contain 4 digits.");
                if (saudi && !Regex.IsMatch(r.CustomerPostalZone ?? "", @"^\d{5}$")) errors.Add("BR-KSA-67: The buyer's postal code must be 5 digits.");
                if (saudi && Blank(r.CustomerSubDivision)) errors.Add("BR-KSA-63: The buyer's district must be given.");
            }
            if (r.InvoiceType == 381)
            {
                if (Blank(r.Ref_VchNo)) errors.Add("BR-KSA-56: A credit note must reference the invoice it corrects.");
                if (Blank(r.PaymentNote)) errors.Add("BR-KSA-17: A credit note must give the reason for its issuance.");
            }
            foreach (var l in r.InvoiceDtls.Where(l => l.TaxRate == 0 && Blank(l.TaxExcemptReasonCode)))
                errors.Add($"BR-KSA-69: Line '{l.ItemName}' at 0% needs a VAT exemption reason code.");
            if (currency != "SAR" && r.ExchangeRate is not > 0)
                errors.Add($"BR-KSA-68: An invoice in {currency} needs the exchange rate to SAR for its tax total.");
            return errors;
        }

        private static XElement Ubl(EgsDevice device, InvoiceRequest r, bool standard, string currency, string uuid,
            List<(InvoiceLine Line, decimal Net, decimal Vat)> lines)
        {
            XElement Amount(string name, decimal value) =>
                new(Cbc + name, new XAttribute("currencyID", currency), value.ToString("0.00", CultureInfo.InvariantCulture));
            var net = lines.Sum(l => l.Net);
            var vat = lines.Sum(l => l.Vat);

            // Unlike a ZATCA invoice, this XML has no invoice lines, no addresses and no ICV, PIH
            // or QR references. The device's PIH goes into the answer, not into the invoice.
            var invoice = new XElement(Inv + "Invoice",
                new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
                new XAttribute(XNamespace.Xmlns + "ext", Ext), new XAttribute(XNamespace.Xmlns + "ds", Ds),
                new XElement(Cbc + "ProfileID", "reporting:1.0"),
                new XElement(Cbc + "ID", r.FullVchNo),
                new XElement(Cbc + "UUID", uuid),
                new XElement(Cbc + "IssueDate", r.VchDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XElement(Cbc + "IssueTime", r.VchDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement(Cbc + "InvoiceTypeCode", new XAttribute("name", standard ? "0100000" : "0200000"), r.InvoiceType),
                new XElement(Cbc + "DocumentCurrencyCode", currency),
                new XElement(Cbc + "TaxCurrencyCode", "SAR"));
            invoice.Add(
                new XElement(Cac + "AccountingSupplierParty", new XElement(Cac + "Party",
                    new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", device.SellerVat)),
                    new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", device.ClientName)))),
                new XElement(Cac + "AccountingCustomerParty", new XElement(Cac + "Party",
                    new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", r.CustomerRegistrationName)))),
                new XElement(Cac + "TaxTotal", Amount("TaxAmount", vat),
                    lines.GroupBy(l => l.Line.TaxRate).Select(g => new XElement(Cac + "TaxSubtotal",
                        Amount("TaxableAmount", g.Sum(l => l.Net)), Amount("TaxAmount", g.Sum(l => l.Vat)),
                        new XElement(Cac + "TaxCategory", new XElement(Cbc + "ID", g.Key == 0 ? "Z" : "S"),
                            new XElement(Cbc + "Percent", g.Key.ToString("0.00", CultureInfo.InvariantCulture)))))),
                new XElement(Cac + "LegalMonetaryTotal", Amount("LineExtensionAmount", net), Amount("TaxExclusiveAmount", net),
                    Amount("TaxInclusiveAmount", net + vat), Amount("PayableAmount", net + vat)));
            return invoice;
        }

        private static string Tlv(params (byte Tag, byte[] Value)[] fields)
        {
            using var stream = new MemoryStream();
            foreach (var (tag, value) in fields)
            {
                stream.WriteByte(tag);
                stream.WriteByte((byte)value.Length);
                stream.Write(value);
            }
            return Convert.ToBase64String(stream.ToArray());
        }

        // ZATCA's curve where the platform has it
        private static ECDsa NewKey()
        {
            try { return ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1")); }
            catch (PlatformNotSupportedException) { return ECDsa.Create(ECCurve.NamedCurves.nistP256); }
        }

        private static X509Certificate2 CreateCa(string name)
        {
            var key = NewKey();
            var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-1), DateTimeOffset.UtcNow.AddYears(5));
        }

        // What the gateway reads of KsaPhase2Provider's request.
        private sealed class InvoiceRequest
        {
            public string? ComputerUniqueId { get; set; }
            public string? SellerTaxId { get; set; }
            public int TrId { get; set; }
            public int VchNo { get; set; }
            public string? FullVchNo { get; set; }
            public DateTime VchDateTime { get; set; }
            public int InvoiceType { get; set; }
            public int InvoiceTypeCode { get; set; }
            public string? CurCode { get; set; }
            public decimal? ExchangeRate { get; set; }
            public string? CustomerRegistrationName { get; set; }
            public string? CustomerTaxID { get; set; }
            public string? CustomerStreeName { get; set; }
            public string? CustomerBuilding_Num { get; set; }
            public string? CustomerSubDivision { get; set; }
            public string? CustomerCity { get; set; }
            public string? CustomerPostalZone { get; set; }
            public string? CustomerCountry { get; set; }
            public string? Ref_VchNo { get; set; }
            public string? PaymentNote { get; set; }
            public List<InvoiceLine> InvoiceDtls { get; set; } = new();
        }

        private sealed class InvoiceLine
        {
            public string? ItemName { get; set; }
            public decimal Qty { get; set; }
            public decimal Price { get; set; }
            public decimal Discount { get; set; }
            public decimal TaxRate { get; set; }
            public bool ExcludeVat { get; set; }
            public string? TaxExcemptReasonCode { get; set; }
        }

        // ZATCA's answer as the gateway passes it on.
        private sealed class ZatcaAnswer
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }
            public string? ClearanceStatus { get; set; }
            public string? ErrorMessage { get; set; }
            public string? ZatcaInvoiceUID { get; set; }
            public string? ZatcaInvoiceHash { get; set; }
            public string? ZatcaPIH { get; set; }
            public string? QRCode { get; set; }
            public string? SingedXML { get; set; }
            public string? ClearedInvoice { get; set; }
        }
    }
}
