/*
 * Build states run from 1 to 3; Complete is another name for Assembled.
 */
namespace FiscalApp.Models
{
    // TblBuildAssembly.Status
    public enum BuildAssemblyStatus
    {
        Draft = 1,
        Assembled = 2,
        Complete = Assembled,
        Cancelled = 3,
    }
}
