/*
 * Handles van sales. It reads a van warehouse's stock from the stock ledger and totals a van's
 * posted invoices for one day. It saves van sales through the invoice repository and van receipts
 * through the customer payment repository, and lists a van's latest invoices, credit notes and
 * receipts. SaveVanSaleAsync runs its checks in order (rights, draft rules, active day session,
 * approval preference) and only then stamps mode, status, voucher type and accounts onto the model
 * and hands it off to be saved. Every method sets the inherited SqlQuery property just before its
 * query call, so the query text lives on the shared instance.
 */
using Dapper;
using FiscalApp.Lib.Repositories;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos
{
    /// <summary>
    /// Orchestrates van sales: stock-in-hand, credit sales, cash POS sales, day summary and
    /// van-scoped customer receipts — reusing the matured non-van sales and receipt services.
    /// </summary>
    public class VanSaleRepository : TransactionRepoBase, IVanSaleRepository
    {
        /// <summary>
        /// Loaded through GetPreferencesAsync on each SaveVanSaleAsync call and read only within
        /// that call.
        /// </summary>
        private Preference _preferences;
        private readonly IInvoiceRepository _invoiceRepo;
        private readonly ICustomerPaymentRepository _paymentRepo;
        private readonly IVanDaySessionRepository _sessionRepo;
        private readonly IPreferenceRepository _preferenceRepo;

        public VanSaleRepository(ITenantContext tenantContext, IInvoiceRepository invoiceRepo,
            ICustomerPaymentRepository paymentRepo, IVanDaySessionRepository sessionRepo,
            IPreferenceRepository preferenceRepo) : base(tenantContext)
        {
            _invoiceRepo = invoiceRepo;
            _paymentRepo = paymentRepo;
            _sessionRepo = sessionRepo;
            _preferenceRepo = preferenceRepo;
        }

        public async Task<List<VanStockItem>> GetStockInHandAsync(int warehouseId)
        {
            // OnHand nets the ledger rows: Flow 1 adds BaseQty, Flow -1 subtracts it, and any
            // other flow counts as zero. For example, 10 in and 3 out give 7. HAVING drops items
            // whose net is zero or negative.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemName`, i.`ItemCode`, i.`TrackingMethod`,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS OnHand
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON sl.`ItemId` = i.`ItemId`
WHERE sl.`WarehouseId` = @WarehouseId
GROUP BY i.`ItemId`, i.`ItemName`, i.`ItemCode`, i.`TrackingMethod`
HAVING OnHand > 0
ORDER BY i.`ItemName` ASC;";
            return (await GetDataListAsync<VanStockItem>(SqlQuery, new { WarehouseId = warehouseId })).ToList();
        }

        public async Task<(decimal TotalValue, int InvoiceCount)> GetTodaySummaryAsync(int vanId, DateTime businessDate)
        {
            // Only Open invoices are counted, so drafts are excluded. COALESCE makes a van with no
            // matching invoices return a total of 0 with a count of 0. DATE() drops the time of
            // day, and businessDate.Date does the same on the parameter side.
            SqlQuery = @"
SELECT COALESCE(SUM(`TotalAmountWithTax`), 0), COUNT(*)
FROM `TblInvoiceMaster`
WHERE `VanId` = @VanId AND DATE(`VchDateTime`) = @BusinessDate AND `Status` = @OpenStatus;";
            return await GetDataSingleAsync<(decimal TotalValue, int InvoiceCount)>(SqlQuery,
                new { VanId = vanId, BusinessDate = businessDate.Date, OpenStatus = (int)InvoiceStatus.Open });
        }

        public async Task<int> SaveVanSaleAsync(InvoiceMaster model, bool isDraft, bool isCashSale, int userId)
        {
            // A null VanId is rejected before any rights or session lookup, so the later null
            // check on VanId always passes.
            if (model.VanId == null) throw new Exception("Invalid Van!");

            // update-vs-create gate: existing draft needs Modify right, new sale needs Create
            if (model.Id > 0)
                await EnsureModifyRightAsync(userId, AppActivity.Sales, "TblInvoiceMaster", model.Id, "van sale");
            else
                await EnsureCreateRightAsync(userId, AppActivity.Sales, "van sales");

            // a draft can always be saved; a posted sale needs a draft or an OPEN van day
            await EnsureDraftSaveAllowedAsync("TblInvoiceMaster", model.Id, isDraft, "van sale");
            // The session is looked up for drafts too, so a draft saved while the day is open
            // still links to that session; with no open session a draft gets a null session id.
            VanDaySession? activeSession = null;
            if (model.VanId != null)
            {
                activeSession = await _sessionRepo.GetActiveSessionAsync(model.VanId.Value);
                if (!isDraft && activeSession == null)
                    throw new InvalidOperationException("This van's day session is not open. Open the day before recording a sale.");
            }

            // approval-mandatory tenant: a van sale must be saved as a draft (pending approval) first — it posts
            // to inventory, so it cannot bypass approval. True for any tenant that requires approval on van sales.
            if (!isDraft)
            {
                // The approval preference is checked only when posting; drafts skip it.
                var p = await _preferenceRepo.GetAsync();
                if (p.RequireApprovalForVanSaleOpen)
                    throw new InvalidOperationException("Van sales require office approval before posting. Save as Draft instead.");
            }

            // Both create and update set UserIdAdd to the caller, and an update also sets
            // UserIdModify. Every van sale is stamped with voucher type 12, whatever the incoming
            // model holds.
            model.InvoiceMode = isCashSale ? InvoiceMode.Cash : InvoiceMode.Credit;
            model.UserIdAdd = userId;
            if (model.Id > 0) model.UserIdModify = userId;
            model.VchTypeId = 12;
            model.Status = isDraft ? InvoiceStatus.Draft : InvoiceStatus.Open;
            model.VanDaySessionId = activeSession?.Id;
            if (!isCashSale) model.PayModeId = null;   // only cash (POS) sales carry a payment mode

            _preferences = await GetPreferencesAsync();
            if (_preferences == null) throw new Exception("Failed to load preferences!!!");

            if (isCashSale)
            {
                // cash sale = cash received on the van → posted to Undeposited Funds (pool), deposited at day close
                model.MasAccId = _preferences.AccIdUndepositedFunds;
                // A null or zero account id both count as not configured.
                if (model.MasAccId == null || model.MasAccId == 0)
                    throw new InvalidOperationException("Undeposited Funds account is not configured in Preferences.");
                // A cash sale carries no payment term.
                model.PayTermId = null;
            }
            else
            {
                // A credit sale keeps neither a payment mode nor a master account, so any values
                // sent by the caller are discarded.
                model.PayModeId = null;
                model.MasAccId = null;
            }

            bool success;
            // An Id above zero routes to UpdateAsync, otherwise to AddAsync. The returned Id is
            // whatever the model holds once the repository call finishes.
            if (model.Id > 0) success = await _invoiceRepo.UpdateAsync(model);
            else success = await _invoiceRepo.AddAsync(model);
            if (!success) throw new InvalidOperationException("Failed to save the sale.");
            return model.Id;
        }

        public async Task<int> SaveReceiptAsync(VanReceiptRequest request)
        {
            // Receipts have only a create path, so only the Create right is checked.
            await EnsureCreateRightAsync(request.UserId, AppActivity.Sales, "van receipts");

            var pref = await _preferenceRepo.GetAsync();
            if (pref.AccIdUndepositedFunds == null || pref.AccIdUndepositedFunds == 0)
                throw new InvalidOperationException("Undeposited Funds account is not configured in Preferences.");

            // At least one allocation must be positive; allocations at zero or below are left out
            // of the payment details further down.
            if (!request.Allocations.Any(a => a.PayAmount > 0))
                throw new InvalidOperationException("Enter an amount against at least one invoice.");

            var baseCurrency = await GetTenantBaseCurrency();
            if (baseCurrency == null) throw new Exception("Invalid base currency!");

            // A null VanId throws, but a VanId of zero or less passes and saves the receipt with
            // no day session.
            if (request.VanId == null) throw new InvalidOperationException("Invalid Van");
            VanDaySession? activeSession = null;
            if (request.VanId > 0)
                activeSession = await _sessionRepo.GetActiveSessionAsync(request.VanId.Value);

            // The receipt is dated today, in the tenant base currency at rate 1, and deposited to
            // Undeposited Funds. AmountReceived sums PayAmount over every allocation as sent. A
            // SourceType of "Invoice" fills InvoiceId, "OpeningBalance" fills OpeningBalanceId,
            // and any other value leaves both null.
            var payment = new CustomerPaymentMaster
            {
                CustomerId = request.CustomerId,
                BranchId = request.BranchId,
                VchDateTime = DateTime.Today,
                PayModeId = request.PayModeId,
                DepositAccId = pref.AccIdUndepositedFunds.Value,  // pool — swept into a real account at day close
                AmountReceived = request.Allocations.Sum(a => a.PayAmount),
                Status = CustomerPaymentStatus.Completed,
                UserIdAdd = request.UserId,
                CurrencyId = baseCurrency.CurrencyId,
                ExchangeRate = 1,
                VanId = request.VanId,
                VanDaySessionId = activeSession?.Id,
                Allocations = request.Allocations.Where(a => a.PayAmount > 0).Select(a => new CustomerPaymentDetail
                {
                    InvoiceId = a.SourceType == "Invoice" ? a.Id : (int?)null,
                    OpeningBalanceId = a.SourceType == "OpeningBalance" ? a.Id : (int?)null,
                    PayAmount = a.PayAmount,
                }).ToList(),
            };

            // The id returned is the one on the payment after AddAsync succeeds.
            if (!await _paymentRepo.AddAsync(payment)) throw new InvalidOperationException("Failed to record payment.");
            return payment.Id;
        }

        public async Task<IEnumerable<InvoiceMaster>> GetInvoicesByVanIdAsync(int vanId)
        {
            // Returns at most the 200 newest invoices for the van, with Id breaking ties on equal
            // times. The inner join drops invoices whose customer row is missing. The left join
            // keeps credit sales, whose PayModeId is null, with a null PayModeName.
            SqlQuery = @"
SELECT i.*, c.`ClientName` AS CustomerName, pm.`ModeName` AS PayModeName
FROM `TblInvoiceMaster` i
INNER JOIN `TblClient` c ON i.`CustomerId` = c.`Id`
LEFT JOIN `TblPaymentMode` pm ON i.`PayModeId` = pm.`Id`
WHERE i.`VanId` = @VanId
ORDER BY i.`VchDateTime` DESC, i.`Id` DESC
LIMIT 200;";
            return await GetDataListAsync<InvoiceMaster>(SqlQuery, new { VanId = vanId });
        }

        public async Task<IEnumerable<CreditNoteMaster>> GetCreditNotesByVanIdAsync(int vanId)
        {
            // Same 200-row newest-first rule for credit notes; SourceInvoiceFullVchNo is null when
            // a note has no matching source invoice.
            SqlQuery = @"
SELECT cn.*, c.`ClientName` AS CustomerName, inv.`FullVchNo` AS SourceInvoiceFullVchNo
FROM `TblCreditNoteMaster` cn
INNER JOIN `TblClient` c ON cn.`CustomerId` = c.`Id`
LEFT JOIN `TblInvoiceMaster` inv ON cn.`SourceInvoiceId` = inv.`Id`
WHERE cn.`VanId` = @VanId
ORDER BY cn.`VchDateTime` DESC, cn.`Id` DESC
LIMIT 200;";
            return await GetDataListAsync<CreditNoteMaster>(SqlQuery, new { VanId = vanId });
        }

        public async Task<IEnumerable<CustomerPaymentMaster>> GetReceiptsByVanIdAsync(int vanId)
        {
            // Same 200-row newest-first rule for receipts, with PayModeName null when no payment
            // mode row matches.
            SqlQuery = @"
SELECT p.*, c.`ClientName` AS CustomerName, pm.`ModeName` AS PayModeName
FROM `TblCustomerPaymentMaster` p
INNER JOIN `TblClient` c ON p.`CustomerId` = c.`Id`
LEFT JOIN `TblPaymentMode` pm ON p.`PayModeId` = pm.`Id`
WHERE p.`VanId` = @VanId
ORDER BY p.`VchDateTime` DESC, p.`Id` DESC
LIMIT 200;";
            return await GetDataListAsync<CustomerPaymentMaster>(SqlQuery, new { VanId = vanId });
        }
    }
}
