/*
 * Holds one page of Items alongside a separate TotalCount.
 */
namespace FiscalApp.Models.MasterModels
{
    public class PagedResult<T>
    {
        public List<T> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
