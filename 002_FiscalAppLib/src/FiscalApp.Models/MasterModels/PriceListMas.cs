/*
 * Describes a price list with its name, note, active and DifferenceAsDiscount flags, and the
 * priceListDtls entries it holds.
 */
namespace FiscalApp.Models.MasterModels
{
    public class PriceListMas
    {
        public bool DifferenceAsDiscount { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Note { get; set; }
        public string PriceListName { get; set; }
        public List<PriceListDtl> priceListDtls { get; set; }
    }
}
