namespace FiscalApp.Models.PosModels
{
    public class PosFloorArea
    {
        public int Id { get; set; }
        public List<PosFloorTable> Tables { get; set; }
    }
}
