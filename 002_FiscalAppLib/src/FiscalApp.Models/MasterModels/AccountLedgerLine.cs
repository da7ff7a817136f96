namespace FiscalApp.Models.MasterModels
{
    public class AccountLedgerLine
    {
        public ClosedXML.Excel.XLCellValue BranchName { get; set; }
        public int CrAmount { get; set; }
        public int DrAmount { get; set; }
        public string FullVchNo { get; set; }
        public ClosedXML.Excel.XLCellValue Narration { get; set; }
        public int RefTrId { get; set; }
        public ClosedXML.Excel.XLCellValue RefType { get; set; }
        public decimal RunningBalance { get; set; }
        public decimal SignedDelta { get; set; }
        public ClosedXML.Excel.XLCellValue TranDate { get; set; }
    }
}
