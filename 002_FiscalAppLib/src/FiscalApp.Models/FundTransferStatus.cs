/*
 * Fund transfer states; Posted is an alias of Active, both stored as 1.
 */
namespace FiscalApp.Models
{
    // TblFundTransfer.Status
    public enum FundTransferStatus
    {
        Active = 1,
        Posted = Active,
        Cancelled = 2,
    }
}
