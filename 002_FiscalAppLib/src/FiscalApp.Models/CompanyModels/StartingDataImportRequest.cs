/*
 * Request to import uploaded starting data: the upload token, column settings, branch, warehouse
 * and optional date.
 */
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Models.CompanyModels
{
    public class StartingDataImportRequest
    {
        public int BranchId { get; set; }
        public List<StartingDataColumn> Columns { get; set; }
        public DateTime? Date { get; set; }
        public string UploadToken { get; set; }
        public int WarehouseId { get; set; }
    }
}
