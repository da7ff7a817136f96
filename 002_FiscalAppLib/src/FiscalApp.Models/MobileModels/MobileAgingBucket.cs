/*
 * Holds one aging bucket, named by Key, with its amount and count.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileAgingBucket
    {
        public decimal Amount { get; set; }
        public int Count { get; set; }
        public string Key { get; set; }
    }
}
