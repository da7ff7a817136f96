/*
 * What a counter device shows: company name, branch name and a CounterPinUser list.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterDeviceInfo
    {
        public string BranchName { get; set; }
        public string CompanyName { get; set; }
        public List<CounterPinUser> Users { get; set; }
    }
}
