namespace FiscalApp.Models
{
    public class ItemType
    {
        public const int Goods = 1;
        public const int GoodsItem = 2;
        public const int InventoryAssembly = 3;
        public const int Item_CompoundIngredient = 4;
        public const int Item_Ingredient = 5;
        public const int Item_PortionItem = 6;
        public const int Product = 7;
        public const int Service = 8;
        public const int SparePart = 9;
    }
}
