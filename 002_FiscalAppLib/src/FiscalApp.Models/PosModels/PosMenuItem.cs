namespace FiscalApp.Models.PosModels
{
    public class PosMenuItem
    {
        public int CategoryId { get; set; }
        public int ImageId { get; set; }
        public int ItemId { get; set; }
        public int SortOrder { get; set; }
    }
}
