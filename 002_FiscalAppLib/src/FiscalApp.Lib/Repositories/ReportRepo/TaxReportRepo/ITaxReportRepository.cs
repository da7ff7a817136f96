using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.TaxReportRepo
{
    /// <summary>
    /// Reads behind the Tax report module (Output Tax / Input Tax and the VAT
    /// Return figures). Read-only: nothing here posts, locks or mutates, and
    /// it never references SQLGenie tables.
    /// </summary>
    public interface ITaxReportRepository
    {
        /// <summary>Tax by rate — Output (document tax) or Input (item-level).</summary>
        Task<List<TaxSummaryRow>> GetSummaryAsync(TaxReportSource source, TaxReportFilter filter, List<int> branchIds);

        /// <summary>Per-document tax lines for Output Tax / Input Tax.</summary>
        Task<List<TaxDetailRow>> GetDetailsAsync(TaxReportSource source, TaxReportFilter filter, List<int> branchIds);

        /// <summary>VAT Return: output sales across the four tax states, and standard input by VAT treatment.</summary>
        Task<List<VatReturnRow>> GetVatReturnAsync(TaxReportFilter filter, List<int> branchIds);

        /// <summary>Month-wise tax — the Quarterly Statement's data.</summary>
        Task<List<TaxPeriodRow>> GetMonthlySummaryAsync(TaxReportFilter filter, List<int> branchIds);

        /// <summary>Customer-wise Tax Collected (output).</summary>
        Task<List<TaxPartyRow>> GetCustomerTaxAsync(TaxReportFilter filter, List<int> branchIds);

        /// <summary>Vendor-wise Tax Paid (input).</summary>
        Task<List<TaxPartyRow>> GetVendorTaxAsync(TaxReportFilter filter, List<int> branchIds);

        /// <summary>
        /// Tax Components Summary: each TaxSetting component (NAT/CESS + any
        /// added one) totalled independently. Source-driven like Summary —
        /// HSN-only, no reverse charge / exempt groups.
        /// </summary>
        Task<List<TaxComponentRow>> GetComponentSummaryAsync(TaxReportFilter filter, List<int> branchIds);

        /// <summary>Tax Account Summary: the posted line totals per tax ledger, zero rows included.</summary>
        Task<List<TaxAccountSummaryRow>> GetTaxAccountSummaryAsync(TaxReportFilter filter, List<int> branchIds);

        /// <summary>Tax Ledger: every transaction hitting the chosen tax ledger, with running balance.</summary>
        Task<List<TaxAccountLedgerRow>> GetTaxAccountLedgerAsync(TaxReportFilter filter, List<int> branchIds);
    }
}
