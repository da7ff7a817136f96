/*
 * Groups account balances and their total with the PdcToPay and PdcToReceive lists and a PdcDays
 * count.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileCashBank
    {
        public List<MobileAccountBalance> Accounts { get; set; }
        public int PdcDays { get; set; }
        public List<MobilePdc> PdcToPay { get; set; }
        public List<MobilePdc> PdcToReceive { get; set; }
        public decimal Total { get; set; }
    }
}
