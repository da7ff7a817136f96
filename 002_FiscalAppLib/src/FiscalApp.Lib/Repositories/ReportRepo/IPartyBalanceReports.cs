using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo
{
    /// <summary>
    /// Party-balance based reports. These span the invoice/transaction family and the
    /// chart of accounts directly, so they get their own repository.
    /// </summary>
    public interface IPartyBalanceReports
    {
        /// <summary>
        /// Returns one decimal for the branches passed, as of the given date, instead of rows.
        /// Unlike the list methods below, it takes no PartyReportFilter, so only the date and the
        /// branch ids scope it. The two GetOutstandingStatementAsync overloads return the same row
        /// type. The second overload adds a set of party ids to limit the result.
        /// </summary>
        Task<decimal> GetOutstandingTotalAsync(DateTime asOf, List<int> branchIds);
        /// <summary>
        /// Uses the same date and branch scope as the outstanding total.
        /// GetPartyBalanceSummaryAsync below gives outstanding, net balance and counts as rows
        /// rather than one figure.
        /// </summary>
        Task<decimal> GetNetBalanceTotalAsync(DateTime asOf, List<int> branchIds);
        /// <summary>One row per party; the Type column marks customer or supplier.</summary>
        Task<List<PartyBalanceRow>> GetPartyBalancesAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Customers/suppliers outstanding, net balance and counts.</summary>
        Task<List<PartyBalanceSummaryRow>> GetPartyBalanceSummaryAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Opening debit/credit before FromDate plus the in-period debit/credit.</summary>
        Task<List<OpeningBalanceRow>> GetOpeningBalancesAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Aging pivot for one party type, bucketed by overdue days.</summary>
        Task<List<AgingSummaryRow>> GetAgingSummaryAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Aging details: one row per open line, bucketed by overdue days.</summary>
        Task<List<OpenItemRow>> GetAgingDetailsAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Parties with a non-zero outstanding balance.</summary>
        Task<List<OutstandingStatementRow>> GetOutstandingStatementAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Variant restricted to the passed party ids.</summary>
        Task<List<OutstandingStatementRow>> GetOutstandingStatementAsync(PartyReportFilter filter, List<int> branchIds, IReadOnlyCollection<int> partyIds);
        /// <summary>Credit/debit transaction list.</summary>
        Task<List<PartyCreditRow>> GetCreditsAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Credit refunds.</summary>
        Task<List<CreditRefundRow>> GetRefundsAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Statement — running balance of one side.</summary>
        Task<List<PartyLedgerRow>> GetLedgerAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Combined statement — customers and suppliers in one running-balance sequence.</summary>
        Task<List<PartyLedgerRow>> GetLedgerAllAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Every transaction of one party.</summary>
        Task<List<PartyTransactionRow>> GetPartyTransactionsAsync(int partyId, List<int> branchIds);
        /// <summary>Two-column balance listing with a running balance.</summary>
        Task<List<PartyTrialBalanceRow>> GetTrialBalanceAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Debit/credit classification — each party's total on each side.</summary>
        Task<List<PartyTrialBalanceRow>> GetDebitCreditBalancesAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Post-dated cheque register.</summary>
        Task<List<PdcRow>> GetPdcRegisterAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Post-dated cheque maturity.</summary>
        Task<List<PdcRow>> GetPdcMaturityAsync(PartyReportFilter filter, List<int> branchIds);
        /// <summary>Post-dated cheque summary per customer/supplier.</summary>
        Task<List<PdcSummaryRow>> GetPdcSummaryAsync(PartyReportFilter filter, List<int> branchIds);
    }
}
