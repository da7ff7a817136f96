/*
 * Declares attendance storage in three areas: device registration with raw punches, a daily sheet
 * per employee with manual edits, and import from a file. Device calls take no branch ids, while
 * sheet, punch and day calls are bounded by the branch list. Import is split into a preview read
 * from a stream and a later import request.
 */
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.HrRepo
{
    public interface IAttendanceRepository
    {
        Task<List<AttendanceDevice>> GetDevicesAsync();
        Task<int> SaveDeviceAsync(AttendanceDevice device);
        Task<AttendanceDevice?> GetDeviceAsync(int id);
        Task DeleteDeviceAsync(int id);
        /// <summary>
        /// Returns a nullable int, so a serial number may match no active device.
        /// </summary>
        Task<int?> FindActiveDeviceAsync(string serialNo);
        Task TouchDeviceAsync(int deviceId);
        /// <summary>
        /// Each punch is a tuple of the device's own user id string, the punch time and the
        /// direction.
        /// </summary>
        Task<int> AddDevicePunchesAsync(int deviceId, List<(string deviceUserId, DateTime punchTime, PunchDirection direction)> punches);
        Task<AttendanceSheet> GetSheetAsync(AttendanceSheetFilter filter, List<int> branchIds);
        Task<List<AttendancePunch>> GetPunchesAsync(int employeeId, DateTime date, List<int> branchIds);
        Task AddManualPunchAsync(ManualPunchRequest request, List<int> branchIds);
        Task DeletePunchAsync(long id, List<int> branchIds);
        Task SaveDayAsync(AttendanceDay day, List<int> branchIds);
        Task ResetDayAsync(int employeeId, DateTime date, List<int> branchIds);
        Task<int> RecalculateAsync(RecalculateAttendanceRequest request, List<int> branchIds);
        Task RematchEmployeeAsync(int employeeId);
        Task<AttendanceImportPreview> PreviewImportAsync(Stream file);
        Task<AttendanceImportResult> ImportAsync(AttendanceImportRequest request, List<int> branchIds);
    }
}
