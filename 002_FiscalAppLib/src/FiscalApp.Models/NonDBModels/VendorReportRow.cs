namespace FiscalApp.Models.NonDBModels
{
    public class VendorReportRow
    {
        public decimal AvailableCredit { get; set; }
        public string Current { get; set; }
        public string Days1To30 { get; set; }
        public string Days31To60 { get; set; }
        public string Days61To90 { get; set; }
        public string Over90 { get; set; }
        public string TotalOutstanding { get; set; }
        public string VendorCode { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
    }
}
