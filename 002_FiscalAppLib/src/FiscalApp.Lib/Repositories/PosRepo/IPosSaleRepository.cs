using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>Counter operations: pairing, the screen bundle, preview/settle, hold orders.</summary>
    public interface IPosSaleRepository
    {
        /// <summary>
        /// Unlike the other counter calls, this takes no device token. The pair request and the
        /// user id are its only inputs.
        /// </summary>
        Task<PosPairResult> PairDeviceAsync(PosPairRequest request, int userId);
        /// <summary>
        /// Every later counter call passes the device token and the user id together, so both must
        /// be kept for the whole session.
        /// </summary>
        Task<PosTerminalScreen> GetScreenAsync(string deviceToken, int userId);
        Task<PosOrderTotals> PreviewTotalsAsync(string deviceToken, int userId, PosOrder order);
        Task<PosSettleResult> SettleAsync(string deviceToken, int userId, PosSettleRequest request);
        /// <summary>
        /// Returns an int instead of the order. GetOrderAsync and DiscardHeldOrderAsync later take
        /// an order id.
        /// </summary>
        Task<int> HoldOrderAsync(string deviceToken, int userId, PosOrder order);
        Task<IEnumerable<PosOrder>> GetHeldOrdersAsync(string deviceToken, int userId);
        /// <summary>
        /// Can return null, so callers must handle an order that is not there.
        /// </summary>
        Task<PosOrder?> GetOrderAsync(string deviceToken, int userId, int orderId);
        Task DiscardHeldOrderAsync(string deviceToken, int userId, int orderId);
        /// <summary>
        /// Keyed by invoice id, not order id, and can return null.
        /// </summary>
        Task<PosReceipt?> GetReceiptAsync(string deviceToken, int userId, int invoiceId);

        // ---- Tables ----
        /// <summary>The floor plan: dining areas with table tiles and occupancy.</summary>
        Task<PosFloor> GetFloorAsync(string deviceToken, int userId);
        /// <summary>Opens (or re-opens) the table's running order.</summary>
        Task<PosOrder?> OpenTableOrderAsync(string deviceToken, int userId, int orderId);
        /// <summary>Lock for concurrent waiters.</summary>
        Task<PosLockResult> LockOrderAsync(string deviceToken, int userId, int orderId);
        /// <summary>
        /// Counterpart to LockOrderAsync, taking the same token, user and order id.
        /// </summary>
        Task UnlockOrderAsync(string deviceToken, int userId, int orderId);
        /// <summary>Sends new/changed/cancelled lines to the kitchen.</summary>
        Task<PosOrderSaveResult> SendOrderAsync(string deviceToken, int userId, PosOrder order);
        /// <summary>Unlocks; closes the order when nothing was rung.</summary>
        Task CloseEmptyOrderAsync(string deviceToken, int userId, int orderId);

        // ---- Table tools ----
        Task<PosVoidResult> VoidLineAsync(string deviceToken, int userId, PosVoidLineRequest request);
        Task SetChecksAsync(string deviceToken, int userId, PosChecksRequest request);
        Task ChangeTableAsync(string deviceToken, int userId, PosChangeTableRequest request);
        /// <summary>Returns the id of the order that received the lines.</summary>
        Task<int> MoveLinesAsync(string deviceToken, int userId, PosMoveLinesRequest request);
        /// <summary>
        /// Returns nothing, unlike MoveLinesAsync, which reports which order got the lines.
        /// </summary>
        Task MergeOrdersAsync(string deviceToken, int userId, PosMergeRequest request);
        /// <summary>
        /// Only reports success as a bool. GetBillAsync returns the bill content.
        /// </summary>
        Task<bool> PrintBillAsync(string deviceToken, int userId, int orderId);
        Task<PosBill?> GetBillAsync(string deviceToken, int userId, int orderId);

        /// <summary>Bill content for a known branch only — used by the print station.</summary>
        Task<PosBill?> GetBillForPrintAsync(int branchId, int orderId);

        /// <summary>UTC offset (minutes) for receipt print timestamps, set by the host
        /// so the bill shows local date/time.</summary>
        int UtcOffsetMinutes { get; set; }

        // ---- Discounts ----
        Task ApplyDiscountAsync(string deviceToken, int userId, PosApplyDiscountRequest request);
        /// <summary>
        /// Takes the order discount id as well as the order id, so one applied discount is removed
        /// by its own id.
        /// </summary>
        Task RemoveDiscountAsync(string deviceToken, int userId, int orderId, int orderDiscountId);

        // ---- Delivery queue ----
        Task<List<PosDeliveryCard>> GetDeliveryQueueAsync(string deviceToken, int userId);
        /// <summary>confirmed / dispatched / delivered / cancelled.</summary>
        Task SetDeliveryStatusAsync(string deviceToken, int userId, PosDeliveryStatusRequest request);
        /// <summary>Counter-side "Print slip".</summary>
        Task<bool> PrintDeliverySlipAsync(string deviceToken, int userId, int orderId);
        /// <summary>Slip content by order id.</summary>
        Task<PosDeliverySlip?> GetDeliverySlipAsync(string deviceToken, int userId, int orderId);

        /// <summary>Slip content for a known branch only — used by the print station.</summary>
        Task<PosDeliverySlip?> GetDeliverySlipForPrintAsync(int branchId, int orderId);

        // ---- Returns / refund ----
        /// <summary>Find a returnable sale by invoice number or phone.</summary>
        Task<PosReturnSource> FindReturnSourceAsync(string deviceToken, int userId, string search);
        /// <summary>
        /// The refund bill is read back by credit note id through GetRefundReceiptAsync, not by the
        /// sale's invoice id.
        /// </summary>
        Task<PosReturnResult> RefundAsync(string deviceToken, int userId, PosReturnRequest request);
        /// <summary>Refund bill from the stored refund document.</summary>
        Task<PosReceipt?> GetRefundReceiptAsync(string deviceToken, int userId, int creditNoteId);
        /// <summary>Reprint a sale invoice as a receipt.</summary>
        Task<bool> ReprintReceiptAsync(string deviceToken, int userId, int invoiceId);

        // ---- Shift cash flow ----
        Task<bool> PrintShiftReportAsync(string deviceToken, int userId, PosPrintShiftRequest request);
        /// <summary>Printer status keyed by the device token.</summary>
        Task<PosPrintStatus> GetPrintStatusAsync(string deviceToken, int userId);

        // ---- Shift ----
        Task<PosShift> OpenShiftAsync(string deviceToken, int userId, PosOpenShiftRequest request);
        Task CashMovementAsync(string deviceToken, int userId, PosCashMovementRequest request);
        /// <summary>
        /// Can return null, unlike CloseShiftAsync.
        /// </summary>
        Task<PosShiftReport?> GetShiftReportAsync(string deviceToken, int userId);
        /// <summary>
        /// Always returns a report, since the return type is not nullable.
        /// </summary>
        Task<PosShiftReport> CloseShiftAsync(string deviceToken, int userId, PosCloseShiftRequest request);
    }
}
