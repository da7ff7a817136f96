/*
 * Names some item type ids as enum members; casting a member to int yields its id.
 */
namespace FiscalApp.Models.MasterModels
{
    // TblItemType.Id
    public enum ItemTypes
    {
        Inventory = 2,
        Assembly = 3,
        MenuItem = 5,
        Combo = 6,
    }
}
