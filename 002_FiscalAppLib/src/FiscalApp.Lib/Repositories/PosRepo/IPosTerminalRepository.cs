/*
 * Declares back-office management of POS terminals, their paired devices listed per terminal, and
 * staff, which can be saved but not deleted here.
 */
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public interface IPosTerminalRepository
    {
        Task<IEnumerable<PosTerminal>> GetTerminalsAsync();
        Task<PosTerminal?> GetTerminalAsync(int id);
        Task<int> SaveTerminalAsync(PosTerminal model);
        Task DeleteTerminalAsync(int id);

        Task<IEnumerable<PosDevice>> GetDevicesAsync(int terminalId);
        /// <summary>
        /// Takes a user id besides the device id.
        /// </summary>
        Task RevokeDeviceAsync(int deviceId, int userId);

        Task<IEnumerable<PosStaff>> GetStaffAsync();
        Task<int> SaveStaffAsync(PosStaff model);
    }
}
