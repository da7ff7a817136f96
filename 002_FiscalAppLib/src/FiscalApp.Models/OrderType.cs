/*
 * DineIn carries the integer value of PosOrderMode.TableService, so the two line up when cast.
 */
namespace FiscalApp.Models
{
    public enum OrderType
    {
        DineIn = (int)PosModels.PosOrderMode.TableService,
    }
}
