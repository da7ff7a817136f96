namespace FiscalApp.Models.VanSaleModels
{
    public class Van
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string? VanCode { get; set; }
        public string? VanName { get; set; }
        public int WarehouseId { get; set; }
    }
}
