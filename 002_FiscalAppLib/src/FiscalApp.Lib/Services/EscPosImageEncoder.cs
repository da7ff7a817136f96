using System.IO;
using SkiaSharp;

namespace FiscalApp.Lib.Services;

/// <summary>
/// Turns the receipt image rendered from the print HTML into ESC/POS bytes for a thermal printer:
/// the picture as 1-bit raster graphics, the copies one after the other, each fed and cut, with the
/// drawer kick first when the job opens the cash drawer.
/// </summary>
public static class EscPosImageEncoder
{
    // Raster rows sent per GS v 0 command; many printers buffer no more at a time.
    private const int BandHeight = 256;

    /// <summary>The printable width in dots of a 203 dpi head: 48 mm of a 58 mm roll, 72 mm of an 80 mm roll.</summary>
    public static int DotsForPaper(int paperWidthMm) => paperWidthMm <= 58 ? 384 : 576;

    public static byte[] Build(byte[] png, int copies, bool openDrawer, bool cut)
    {
        using var bitmap = SKBitmap.Decode(png)
            ?? throw new InvalidOperationException("The receipt image could not be read.");

        // Each raster row is padded to whole bytes. For example, 384 dots give 48 bytes and 385
        // dots give 49.
        int width = bitmap.Width, height = bitmap.Height, bytesPerRow = (width + 7) / 8;
        var raster = new byte[bytesPerRow * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Transparent parts count as the paper (white); a dot is printed where the pixel is dark.
                var c = bitmap.GetPixel(x, y);
                // Weighted grey from 0 to 255. Pure red (255,0,0) gives 76, which is below 128, so
                // it prints.
                int luminance = (c.Red * 299 + c.Green * 587 + c.Blue * 114) / 1000;
                // Blends towards white by transparency. Alpha 0 always gives 255 (no dot); alpha
                // 255 keeps the grey unchanged.
                luminance = (luminance * c.Alpha + 255 * (255 - c.Alpha)) / 255;
                if (luminance < 128)
                    raster[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
            }

        using var output = new MemoryStream();
        output.Write([0x1B, 0x40]);                             // ESC @  initialise
        if (openDrawer)
            output.Write([0x1B, 0x70, 0x00, 0x19, 0xFA]);       // ESC p  pulse drawer pin 2

        // Zero or negative copies still print once.
        for (int copy = 0; copy < Math.Max(copies, 1); copy++)
        {
            // A 600-row image goes out as bands of 256, 256 and 88 rows.
            for (int top = 0; top < height; top += BandHeight)
            {
                int rows = Math.Min(BandHeight, height - top);
                // Width in bytes and height in rows are little-endian pairs. For example, 72 bytes
                // becomes 0x48, 0x00.
                output.Write([0x1D, 0x76, 0x30, 0x00,              // GS v 0  raster bit image, normal size
                    (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8), (byte)(rows & 0xFF), (byte)(rows >> 8)]);
                output.Write(raster, top * bytesPerRow, rows * bytesPerRow);
            }
            output.Write([0x1B, 0x64, 0x04]);                   // ESC d  feed 4 lines
            if (cut)
                output.Write([0x1D, 0x56, 0x42, 0x00]);         // GS V   feed and partial cut
        }
        return output.ToArray();
    }
}
