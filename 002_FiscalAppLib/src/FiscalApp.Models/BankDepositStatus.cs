/*
 * Deposit states run from 1 to 3; Recorded is another name for Posted.
 */
namespace FiscalApp.Models
{
    // TblBankDeposit.Status
    public enum BankDepositStatus
    {
        Draft = 1,
        Posted = 2,
        Recorded = Posted,
        Cancelled = 3,
    }
}
