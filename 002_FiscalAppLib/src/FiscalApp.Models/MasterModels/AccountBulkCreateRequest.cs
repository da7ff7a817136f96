namespace FiscalApp.Models.MasterModels
{
    public class AccountBulkCreateRequest
    {
        public int AccTypeId { get; set; }
        public int ParentId { get; set; }
        public string Rows { get; set; }
        public int UserId { get; set; }
    }
}
