/*
 * One row of account fields, all nullable strings: number, name, regional name and description.
 */
namespace FiscalApp.Models.MasterModels
{
    public class AccountBulkCreateRow
    {
        public string? AccNumber { get; set; }
        public string? AccName { get; set; }
        public string? RegionalName { get; set; }
        public string? Description { get; set; }
    }
}
