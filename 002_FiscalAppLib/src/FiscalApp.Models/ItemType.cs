/*
 * Pairs ItemType row properties with int constants for type ids. Several constants share one
 * value: Product, GoodsItem and Item_Ingredient all equal Goods, 2, and Dish equals
 * Item_PortionItem, 5.
 */
namespace FiscalApp.Models
{
    // Row of TblItemType; the constants are its seeded ids
    public class ItemType
    {
        public const int Service = 1;
        public const int Goods = 2;
        public const int GoodsItem = Goods;
        public const int Product = Goods;
        public const int Item_Ingredient = Goods;
        public const int InventoryAssembly = 3;
        public const int SparePart = InventoryAssembly;
        public const int Item_CompoundIngredient = InventoryAssembly;
        public const int Item_PortionItem = 5;
        public const int Dish = Item_PortionItem;
        public const int Combo = 6;

        public int Id { get; set; }
        public string TypeName { get; set; }
        public int SortOrder { get; set; }
    }
}
