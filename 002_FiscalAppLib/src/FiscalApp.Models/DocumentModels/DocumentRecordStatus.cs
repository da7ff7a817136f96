/*
 * Document record status; only Active (1) is named.
 */
namespace FiscalApp.Models.DocumentModels
{
    // TblDocumentRecord.Status
    public enum DocumentRecordStatus
    {
        Active = 1,
    }
}
