/*
 * A journal voucher header with its detail lines, in a currency with exchange rate, carrying
 * stored debit and credit totals, status and audit fields.
 */
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class JournalVoucherMaster
    {
        public int BranchId { get; set; }
        public TenantCurrency Currency { get; set; }
        public int CurrencyId { get; set; }
        public string CustomFieldData { get; set; }
        /// <summary>
        /// Not initialised, so null until assigned.
        /// </summary>
        public List<JournalVoucherDetail> Details { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Narration { get; set; }
        /// <summary>
        /// A non-nullable int, while the project object sits in the lower-case project property.
        /// </summary>
        public int ProjectId { get; set; }
        public string RefNumber { get; set; }
        public JournalVoucherStatus Status { get; set; }
        /// <summary>
        /// Stored beside Status, not derived from it here.
        /// </summary>
        public string StatusName { get; set; }
        /// <summary>
        /// Plain properties like TotalDebit, not summed from Details by this class.
        /// </summary>
        public decimal TotalCredit { get; set; }
        public decimal TotalDebit { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
        public Project project { get; set; }
    }
}
