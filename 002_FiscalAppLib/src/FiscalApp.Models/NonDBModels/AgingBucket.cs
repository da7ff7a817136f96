namespace FiscalApp.Models.NonDBModels
{
    public class AgingBucket
    {
        public int Current { get; set; }
        public int Days1To30 { get; set; }
        public int Days31To60 { get; set; }
        public int Days61To90 { get; set; }
        public int Over90 { get; set; }
    }
}
