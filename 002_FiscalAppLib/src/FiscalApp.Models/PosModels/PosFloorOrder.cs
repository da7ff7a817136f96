namespace FiscalApp.Models.PosModels
{
    public class PosFloorOrder
    {
        public int TableId { get; set; }
    }
}
