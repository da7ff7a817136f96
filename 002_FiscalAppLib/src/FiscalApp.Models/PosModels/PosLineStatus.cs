namespace FiscalApp.Models.PosModels
{
    // TblPosOrderLine.Status: 1 is a live line
    public enum PosLineStatus
    {
        Voided = 2,
    }
}
