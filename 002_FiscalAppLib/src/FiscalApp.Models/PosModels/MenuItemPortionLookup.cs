/*
 * Declares an empty POS menu item portion lookup class.
 */
namespace FiscalApp.Models.PosModels
{
    public class MenuItemPortionLookup
    {

    }
}
