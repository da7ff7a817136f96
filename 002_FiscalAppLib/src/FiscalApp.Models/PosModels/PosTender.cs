/*
 * A payment tender typed by PosTenderType, with an optional account id, a flag for opening the
 * drawer, main and regional names, a sort order and an active flag.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.PosModels
{
    public class PosTender
    {
        public int? AccId { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public bool OpensDrawer { get; set; }
        public string? RegionalName { get; set; }
        public int SortOrder { get; set; }
        public PosTenderType TenderType { get; set; }
    }
}
