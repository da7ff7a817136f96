/*
 * Bundles rows for one ParentId and AccTypeId with a UserId. Rows starts as an empty list.
 */
namespace FiscalApp.Models.MasterModels
{
    public class AccountBulkCreateRequest
    {
        public int AccTypeId { get; set; }
        public int ParentId { get; set; }
        public List<AccountBulkCreateRow> Rows { get; set; } = new();
        public int UserId { get; set; }
    }
}
