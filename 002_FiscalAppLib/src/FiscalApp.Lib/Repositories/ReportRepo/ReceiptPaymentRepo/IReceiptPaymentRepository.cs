using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.ReceiptPaymentRepo
{
    /// <summary>
    /// Working queries behind the Receipt Register and Payment Register.
    ///
    /// These two modules' modes and filters are now fully wired in the
    /// Reports page; the same data also backs the system monitor's
    /// summary tables. All three approved output modes (Details,
    /// Detailed with totals, Summary) plus Day Mode are implemented.
    ///
    /// The balance / on-account query used to sit here as well. It now lives
    /// on IAccountContraReportRepository (AR/AP report module), so this
    /// contract is receipts/payments only.
    /// </summary>
    public interface IReceiptPaymentRepository
    {
        /// <summary>"Detailed Receipts / Payments" — one row per receipt / payment.</summary>
        Task<List<ReceiptPaymentRow>> GetDetailsAsync(bool receipts, ReceiptPaymentFilter filter, List<int> branchIds);

        /// <summary>
        /// "Detailed Receipts Summary" / "Detailed Payments Summary" — same rows
        /// as the details query, grouped by mode of payment within each branch.
        /// </summary>
        Task<List<ReceiptPaymentSummaryRow>> GetSummaryAsync(bool receipts, ReceiptPaymentFilter filter, List<int> branchIds);

        /// <summary>
        /// Day Mode — "Summary (Day Mode)" / "Details Receipts (Day Mode)" /
        /// "Details Payments (Day Mode)" carry the same daily figures in
        /// three layouts, so one query backs all three.
        /// </summary>
        Task<List<ReceiptPaymentDayRow>> GetDayModeAsync(bool receipts, ReceiptPaymentFilter filter, List<int> branchIds);
    }
}
