/*
 * Contract kinds, stored as 1 for open-ended and 2 for limited.
 */
namespace FiscalApp.Models.HrModels
{
    // TblEmployeeHr.ContractType
    public enum HrContractType
    {
        OpenEnded = 1,
        Limited = 2,
    }
}
