namespace FiscalApp.Models.MasterModels
{
    public class PagedResult
    {
        public List<Client> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
