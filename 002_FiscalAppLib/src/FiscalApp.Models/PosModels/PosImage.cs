namespace FiscalApp.Models.PosModels
{
    public class PosImage
    {
        public int ContentType { get; set; }
        public string ImageData { get; set; }
    }
}
