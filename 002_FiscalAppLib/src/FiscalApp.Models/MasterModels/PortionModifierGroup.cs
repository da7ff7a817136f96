/*
 * Links a modifier group to a portion with a sort order.
 */
namespace FiscalApp.Models.MasterModels
{
    public class PortionModifierGroup
    {
        public int GroupId { get; set; }
        public int PortionId { get; set; }
        public int SortOrder { get; set; }
    }
}
