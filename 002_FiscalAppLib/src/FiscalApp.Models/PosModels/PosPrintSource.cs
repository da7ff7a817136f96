/*
 * One defined source, Closeout, with value 1.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosPrintSource
    {
        Closeout = 1,
    }
}
