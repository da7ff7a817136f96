/*
 * Whether a component adds to pay (1) or deducts from it (2).
 */
namespace FiscalApp.Models.HrModels
{
    // TblPayComponent.Kind
    public enum PayComponentKind
    {
        Earning = 1,
        Deduction = 2,
    }
}
