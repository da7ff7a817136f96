/*
 * Describes a terminal: company and branch names, terminal id, code and name, and its list of
 * staff tiles.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDeviceInfo
    {
        public string BranchName { get; set; }
        public string CompanyName { get; set; }
        public List<PosStaffTile> Staff { get; set; }
        public string TerminalCode { get; set; }
        public int TerminalId { get; set; }
        public string TerminalName { get; set; }
    }
}
