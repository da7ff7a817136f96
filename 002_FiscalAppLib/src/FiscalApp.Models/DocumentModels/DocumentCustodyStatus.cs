/*
 * Custody state: in custody, temporarily out, or released; DaysOverdue counts only TemporarilyOut.
 */
namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentCustodyStatus
    {
        InCustody = 1,
        TemporarilyOut = 2,
        Released = 3,
    }
}
