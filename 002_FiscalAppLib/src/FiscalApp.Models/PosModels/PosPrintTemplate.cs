/*
 * A print template for one print type: HTML content, an optional logo as raw bytes, paper width in
 * millimetres and a default flag.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPrintTemplate
    {
        public string? HtmlContent { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public byte[]? LogoImage { get; set; }
        public string Name { get; set; }
        public int PaperWidthMm { get; set; }
        public PosPrintType PrintType { get; set; }
    }
}
