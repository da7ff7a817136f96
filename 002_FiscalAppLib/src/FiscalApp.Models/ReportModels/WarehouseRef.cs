/*
 * Minimal warehouse reference holding only its id and name.
 */
namespace FiscalApp.Models.ReportModels
{
    public class WarehouseRef
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
