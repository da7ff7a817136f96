/*
 * Pairs one client, by code, name and a one-character type code, with the group it may belong to;
 * the group id and name are nullable.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ClientGroupMember
    {
        public int Id { get; set; }
        public string ClientCode { get; set; }
        public string ClientName { get; set; }
        public char TypeCode { get; set; }
        public int? ClientGroupId { get; set; }
        public string? ClientGroupName { get; set; }
    }
}
