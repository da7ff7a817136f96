using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

using System.Security.Cryptography;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>
    /// Shift report printing — the part of PosSaleRepository that queues
    /// a shift's report on the device's terminal.
    /// </summary>
    public partial class PosSaleRepository
    {
        /// <summary>
        /// Queues a shift's report to print at the device's terminal.
        /// </summary>
        /// <remarks>
        /// The request may name an older shift than the one the device
        /// has open — that's the past-shifts list asking again. Another
        /// operator's shift needs POS Manager. No shift named means the
        /// user's open shift; no shift open at all is an error, not a
        /// quiet default.
        /// </remarks>
        public async Task<bool> PrintShiftReportAsync(string deviceToken, int userId, PosPrintShiftRequest request)
        {
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);

            int shiftId;
            if (request.ShiftId is int asked)
            {
                // Filtering on the device's branch makes a shift from another branch look the same
                // as a missing one; both end in "Shift not found."
                var ownerId = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `UserId` FROM `TblPosShift` WHERE `Id` = @Id AND `BranchId` = @BranchId;",
                    new { Id = asked, device.BranchId });
                if (ownerId == null) throw new InvalidOperationException("Shift not found.");
                // The POS Manager right is checked only when the shift belongs to someone else, so
                // printing your own past shift needs no extra right.
                if (ownerId != userId &&
                    !await IsUserAuthorizeAsync(userId, AppActivity.PosManager, RightType.Modify))
                {
                    throw new UnauthorizedAccessException("Printing another user's shift needs the POS Manager right.");
                }
                shiftId = asked;
            }
            else
            {
                // With no shift named, only the caller's open shift is used, never another user's.
                shiftId = (await GetOpenShiftAsync(cn, null, userId))?.Id
                    ?? throw new InvalidOperationException("You have no open shift.");
            }

            // The report always goes to the requesting device's terminal.
            return await PosPrintQueue.QueueShiftReportAsync(cn, null, device.TerminalId, shiftId, userId);
        }

    }
}
