/*
 * Holds an image's bytes with their content type and a stored byte size.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosImage
    {
        public int Id { get; set; }
        public string? ContentType { get; set; }
        public byte[]? ImageData { get; set; }
        public int ByteSize { get; set; }
    }
}
