/*
 * Inputs for a starting-data import: company name, branches, warehouses, and counts and field
 * lists keyed by string; both dictionaries start empty.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class StartingDataInfo
    {
        public List<SetupListItem> Branches { get; set; }
        public string? CompanyName { get; set; }
        public Dictionary<string, int> Counts { get; set; } = new();
        public Dictionary<string, List<CustomerModels.StartingDataField>> Fields { get; set; } = new();
        public List<SetupListItem> Warehouses { get; set; }
    }
}
