/*
 * Reads client types from TblClientType ordered by SortOrder, and makes every write, toggle and
 * validate member of IMasterRepository throw NotSupportedException. Each read sets the inherited
 * SqlQuery field and hands it, with an anonymous parameter object where one is needed, to the base
 * class's list or single-row helper. The result type of GetByIdAsync allows null.
 */
using Dapper;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using MySqlConnector;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class ClientTypeRepository : MasterBase, IMasterRepository<ClientType>
{
    public ClientTypeRepository(ITenantContext tenantContext)
        : base(tenantContext)
    {
    }

    public async Task<IEnumerable<ClientType>> GetAllAsync()
    {
        SqlQuery = "SELECT `Id`, `TypeName`, `TypeCode`, `SortOrder` FROM `TblClientType` ORDER BY `SortOrder` ASC;";

        return await GetDataListAsync<ClientType>(SqlQuery);
    }

    public async Task<IEnumerable<ClientType>> GetByTypeCodeAsync(char typeCode)
    {
        SqlQuery = "SELECT `Id`, `TypeName`, `TypeCode`, `SortOrder` FROM `TblClientType` WHERE `TypeCode` = @TypeCode ORDER BY `SortOrder` ASC;";

        return await GetDataListAsync<ClientType>(SqlQuery, new
        {
            TypeCode = typeCode.ToString()
        });
    }

    /// <summary>
    /// No status column is selected or filtered for client types, so the active list is the same
    /// full, SortOrder-ordered list that GetAllAsync returns.
    /// </summary>
    public Task<IEnumerable<ClientType>> GetActiveAsync()
    {
        return GetAllAsync();
    }

    public async Task<ClientType?> GetByIdAsync(int id)
    {
        SqlQuery = "SELECT `Id`, `TypeName`, `TypeCode`, `SortOrder` FROM `TblClientType` WHERE `Id` = @Id;";

        return await GetDataSingleAsync<ClientType>(SqlQuery, new
        {
            Id = id
        });
    }

    /// <summary>
    /// The write members exist only to satisfy IMasterRepository. Callers get NotSupportedException
    /// rather than false, so no code path should call them for this type.
    /// </summary>
    public Task<bool> AddAsync(ClientType model)
    {
        throw new NotSupportedException("Client types are preloaded and cannot be added.");
    }

    public Task<bool> UpdateAsync(ClientType model)
    {
        throw new NotSupportedException("Client types are preloaded and cannot be modified.");
    }

    public Task<bool> DeleteAsync(int id)
    {
        throw new NotSupportedException("Client types are preloaded and cannot be deleted.");
    }

    public Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        throw new NotSupportedException("Client types do not support status toggling.");
    }

    public Task<bool> ValidateAndOptimizeModelAsync(ClientType model)
    {
        throw new NotSupportedException("Client types are not validated for write operations.");
    }
}
