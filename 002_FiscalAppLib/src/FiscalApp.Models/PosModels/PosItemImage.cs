/*
 * Declares an empty POS item image class with no members.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosItemImage
    {

    }
}
