/*
 * Turns the text to encode, here a Base64 TLV string, into a PNG QR image returned as Base64, or
 * an empty string for blank input.
 */
using System;
using QRCoder;

namespace FiscalApp.Lib.Helpers;

public static class QrCodeHelper
{
    public static string GenerateQrImageBase64(string tlvBase64)
    {
        if (string.IsNullOrWhiteSpace(tlvBase64))
            return "";

        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(tlvBase64, QRCodeGenerator.ECCLevel.M);
        using var pngByteQrCode = new PngByteQRCode(qrCodeData);

        // 20 pixels per module, with the medium error-correction level chosen above.
        byte[] qrCodeImage = pngByteQrCode.GetGraphic(20);
        return Convert.ToBase64String(qrCodeImage);
    }
}
