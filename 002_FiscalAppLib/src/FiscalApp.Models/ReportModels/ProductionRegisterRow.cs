using FiscalApp.Models;

namespace FiscalApp.Models.ReportModels
{
    public class ProductionRegisterRow
    {
        public decimal MaterialCost { get; set; }
        public int OutputQty { get; set; }
        public BuildAssemblyStatus Status { get; set; }
        public string StatusText { get; set; }
        public decimal UnitCost { get; set; }
    }
}
