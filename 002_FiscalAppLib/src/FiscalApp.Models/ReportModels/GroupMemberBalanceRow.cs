/*
 * Holds one member party's receivable, payable and net balance, with its group and the party's id,
 * code, name and type.
 */
namespace FiscalApp.Models.ReportModels
{
    public class GroupMemberBalanceRow
    {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public decimal Net { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public string PartyType { get; set; }
        public decimal Payable { get; set; }
        public decimal Receivable { get; set; }
    }
}
