/*
 * Who a document belongs to: company, employee, fixed asset or other.
 */
namespace FiscalApp.Models.DocumentModels
{
    // TblDocumentRecord.OwnerType
    public enum DocumentOwnerType
    {
        Company = 1,
        Employee = 2,
        FixedAsset = 3,
        Other = 4,
    }
}
