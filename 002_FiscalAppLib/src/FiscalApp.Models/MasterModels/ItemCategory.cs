/*
 * Describes an item category with optional default ledger account ids, default sales and purchase
 * tax ids and a default unit id. Every default is nullable, so a category can leave any of them
 * unset.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? AccIdAsset { get; set; }
        public int? AccIdIncome { get; set; }
        public int? AccIdCogs { get; set; }
        public int? AccIdProduction { get; set; }
        public int? AccIdConsumption { get; set; }
        public int? AccIdExp { get; set; }
        public int? AccIdDepreciation { get; set; }
        public int? DefSalesTaxId { get; set; }
        public int? DefPurchaseTaxId { get; set; }
        public int? DefUnitId { get; set; }
    }
}
