/*
 * Produces an e-invoice result locally, with no external call. Its QR payload is five
 * tag-length-value fields for seller name, VAT number, UTC timestamp, total with VAT and VAT
 * total, concatenated and Base64-encoded. Any failure, such as a missing VAT number or an
 * over-long field, is returned as a Failed result carrying the exception message instead of being
 * thrown.
 */
using System.Globalization;
using System.Text;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Services;

public class KsaPhase1Provider : IEInvoiceProvider
{
    public EInvoiceRegime Regime => EInvoiceRegime.KsaPhase1;

    public Task<EInvoiceResult> SubmitInvoiceAsync(FiscalApp.Models.TransModels.ITransactionMasterBase document, TenantEInvoiceConfig config)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(config.SellerVatNumber))
                throw new InvalidOperationException("Seller VAT Number is not configured. Set it on the Company profile first.");

            // A missing English seller name falls back to the literal "Company" instead of
            // failing.
            var qrBase64 = BuildTlvBase64(
                config.SellerNameEn ?? "Company",
                config.SellerVatNumber,
                document.VchDateTime,
                document.TotalAmountWithTax,
                document.TotalTaxAmount);

            // A new GUID is issued on every call, so submitting the same document again yields a
            // different Uuid.
            return Task.FromResult(new EInvoiceResult
            {
                Success = true,
                Status = EInvoiceStatus.Generated,
                Uuid = Guid.NewGuid().ToString(),
                Hash = null, // Not applicable in Phase 1
                QrCodeBase64 = qrBase64,
                RawResponse = "Generated locally — Phase 1 requires no external submission."
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new EInvoiceResult { Success = false, Status = EInvoiceStatus.Failed, ErrorMessage = ex.Message });
        }
    }

    public static string BuildTlvBase64(string sellerName, string vatNumber, DateTime timestamp, decimal invoiceTotal, decimal vatTotal)
    {
        var payload = BuildTlvPayload(sellerName, vatNumber, timestamp, invoiceTotal, vatTotal);
        return Convert.ToBase64String(payload);
    }

    /// <summary>
    /// ToUniversalTime treats a DateTime of unspecified kind as local time, so the server's time
    /// zone affects tag 3. Amounts get two decimals, so 115.5 is written as "115.50".
    /// </summary>
    private static byte[] BuildTlvPayload(string sellerName, string vatNumber, DateTime timestamp, decimal invoiceTotal, decimal vatTotal)
    {
        using var stream = new MemoryStream();

        // Tag 1 — Seller Name
        AppendTlv(stream, 1, sellerName);

        // Tag 2 — VAT Registration Number
        AppendTlv(stream, 2, vatNumber);

        // Tag 3 — Timestamp (ISO 8601 UTC)
        AppendTlv(stream, 3, timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

        // Tag 4 — Invoice Total (with VAT, 2 decimal places)
        AppendTlv(stream, 4, invoiceTotal.ToString("F2", CultureInfo.InvariantCulture));

        // Tag 5 — VAT Total (2 decimal places)
        AppendTlv(stream, 5, vatTotal.ToString("F2", CultureInfo.InvariantCulture));

        return stream.ToArray();
    }

    private static void AppendTlv(MemoryStream stream, byte tag, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The length occupies a single byte, so any value over 255 UTF-8 bytes cannot be encoded;
        // Arabic letters take two bytes each.
        if (bytes.Length > 255)
            throw new InvalidOperationException($"TLV field value exceeds 255 bytes: '{value}'");

        // Example: tag 1 with "ABC" writes the bytes 01 03 41 42 43.
        stream.WriteByte(tag);
        stream.WriteByte((byte)bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }
}
