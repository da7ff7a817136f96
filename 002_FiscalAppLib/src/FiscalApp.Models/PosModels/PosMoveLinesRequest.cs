namespace FiscalApp.Models.PosModels
{
    public class PosMoveLinesRequest
    {
        public string LineIds { get; set; }
        public int OrderId { get; set; }
        public int TargetOrderId { get; set; }
        public int TargetTableId { get; set; }
    }
}
