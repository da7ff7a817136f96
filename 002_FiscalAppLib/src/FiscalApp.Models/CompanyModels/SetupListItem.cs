/*
 * A pick-list entry: id, name, optional code and optional parent id.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupListItem
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; }
        public int? ParentId { get; set; }
    }
}
