/*
 * A rendered template preview, given as Base64 image text with its width in pixels.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosTemplatePreview
    {
        public string ImageBase64 { get; set; }
        public int WidthPx { get; set; }
    }
}
