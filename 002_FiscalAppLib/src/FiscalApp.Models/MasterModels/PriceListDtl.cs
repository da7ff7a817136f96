using FiscalApp.Models;

namespace FiscalApp.Models.MasterModels
{
    public class PriceListDtl
    {
        public decimal EffectivePrice { get; set; }
        public int ItemId { get; set; }
        public int ManualPrice { get; set; }
        public PriceEntryMode Mode { get; set; }
        public int PercentValue { get; set; }
        public int PriceListId { get; set; }
        public int UnitId { get; set; }
    }
}
