/*
 * Extends the shared master repository for client groups with member handling: a group's members,
 * the clients available to it by optional search and type code, and bulk assign or remove.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep;

public interface IClientGroupRepository : IMasterRepository<ClientGroup>
{
    Task<IEnumerable<ClientGroupMember>> GetMembersAsync(int groupId);
    Task<IEnumerable<ClientGroupMember>> GetAvailableClientsAsync(int groupId, string? search, char? typeCode);
    Task<bool> AssignClientsAsync(int groupId, List<int> clientIds, int userId);
    Task<bool> RemoveClientsAsync(int groupId, List<int> clientIds, int userId);
}
