using System.Data;
using System.Text.Json;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
namespace FiscalApp.Lib.Repositories.PosRepo;

public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    // ------------------------------------------------------------------------
    //  Persist helpers.
    //
    //  Static helpers that write the invoice header and detail rows. The
    //  caller passes in the connection / transaction explicitly.
    // ------------------------------------------------------------------------

    /// <summary>
    /// Inserts the header row of a POS invoice and returns the new row's id.
    ///
    /// SalesManId is sent as NULL. Enum columns are stored as their integer
    /// values.
    /// </summary>
    private static async Task<int> InsertInvoiceAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster m)
    {
        // SELECT LAST_INSERT_ID() returns the new auto-increment id on the
        // same connection, so it must run on the same cn/transaction as
        // the INSERT (which it does, since we pass both).
        return await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblInvoiceMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `CustomerId`, `SalesManId`, `InvoiceMode`,
 `Status`, `PaymentStatus`, `Note`, `CurrencyId`, `ExchangeRate`, `MasAccId`, `PosOrderId`, `PosTerminalId`, `PosShiftId`, `PosCheckNo`,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @CustomerId, NULL, @InvoiceMode,
 @Status, @PaymentStatus, @Note, @CurrencyId, @ExchangeRate, @MasAccId, @PosOrderId, @PosTerminalId, @PosShiftId, @PosCheckNo,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax, @UserIdAdd);
SELECT LAST_INSERT_ID();", new
        {
            m.VchTypeId, m.VchNo, m.FullVchNo, m.VchDateTime, m.BranchId, m.WarehouseId,
            m.CustomerId, InvoiceMode = (int)m.InvoiceMode, Status = (int)m.Status,
            PaymentStatus = (int)m.PaymentStatus, m.Note, m.CurrencyId, m.ExchangeRate,
            m.MasAccId, m.PosOrderId, m.PosTerminalId, m.PosShiftId, m.PosCheckNo,
            m.TotalAmount, m.TotalLineDiscount, DocumentDiscountType = (int)m.DocumentDiscountType,
            m.DocumentDiscountValue, m.DocumentDiscountAmount, m.TotalDiscountAmount,
            m.TotalAmountAfterDiscount, m.TotalTaxableAmount, m.TotalTaxAmount,
            m.RoundOffAmount, m.TotalAmountWithTax, m.UserIdAdd
        }, transaction);
    }

    /// <summary>
    /// Inserts every detail row of the invoice and wires the parent↔child
    /// links the call site needs for journaling and stock.
    ///
    /// LineNo comes from the position in the list (1-based). ParentDetailId
    /// is wired from the matching <see cref="PricedLine.Parent"/>.
    /// Each row's Id and its line's DetailId are populated after insert,
    /// so downstream stock/journal logic can refer to the right ids.
    /// </summary>
    private static async Task InsertInvoiceDetailsAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        InvoiceMaster invoice,
        List<PricedLine> mains)
    {
        // Priced lines (mains + children, in display order) line up with the
        // invoice's detail rows.
        List<PricedLine> priced = InvoiceLines(mains).ToList();
        // Details and the priced lines are paired by index, so both must hold the same lines in
        // the same order. A shorter priced list throws on priced[i].
        for (int i = 0; i < invoice.Details.Count; i++)
        {
            InvoiceDetail d = invoice.Details[i];
            PricedLine pl = priced[i];
            d.InvoiceId = invoice.Id;
            d.LineNo = i + 1;
            // A parent must come before its children in the list, because its DetailId is written
            // back only after its own insert. A line with no Parent gets a NULL parent id.
            d.ParentDetailId = pl.Parent?.DetailId;                                                // Modifier children are stored as invoice rows under their parent.
            d.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblInvoiceDetail`
(`InvoiceId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `WarehouseId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `PortionId`, `ParentDetailId`, `LineKind`, `ModifierOptionId`, `ComboOptionId`)
VALUES
(@InvoiceId, @LineNo, @ItemId, @Description, @UnitId, @WarehouseId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @PortionId, @ParentDetailId, @LineKind, @ModifierOptionId, @ComboOptionId);
SELECT LAST_INSERT_ID();", new
            {
                d.InvoiceId, d.LineNo, d.ItemId, d.Description, d.UnitId, d.WarehouseId, d.TaxId, d.Qty, d.Rate,
                d.DiscRate, d.LineAmount, d.LineDiscount, d.LineAmountAfterDiscount, d.DocumentDiscountAllocated,
                d.TotalDiscount, d.AmountAfterDiscount, d.LineTaxableAmount, d.LineTaxAmount, d.LineAmountWithTax,
                d.PortionId, d.ParentDetailId, d.LineKind, d.ModifierOptionId, d.ComboOptionId
            }, transaction);
            // Writing the new id back onto the priced line lets later children link to it here,
            // and lets stock and journal posting map ledger rows back to lines.
            pl.DetailId = d.Id;
        }
    }

    // ------------------------------------------------------------------------
    //  Posting helpers.
    //
    //  Shared stock-posting and journal-posting blocks. Each helper takes the
    //  already-loaded line list, item facts, payments, settings and
    //  preference.
    // ------------------------------------------------------------------------

    /// <summary>
    /// Posts the stock effects of a POS invoice to the ledger.
    ///
    /// Goods sales consume sellable stock under the negative-stock preference;
    /// recipe ingredients that are not batch-tracked are posted with negatives
    /// allowed so an internal shortage cannot reject the sale.
    /// </summary>
    private static async Task PostPosStockAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        InvoiceMaster invoice,
        List<PricedLine> mains,
        Dictionary<int, ItemFacts> items,
        Preference preference)
    {
        // Collect both the direct stock requests and the recipe ingredient
        // requests for each priced line; the two lists are posted with
        // different settings.
        (List<StockMovementRequest> direct, List<StockMovementRequest> recipe) =
            await BuildKitCogsRequestsAsync(
                InvoiceLines(mains).ToList(),
                items,
                invoice.WarehouseId.GetValueOrDefault(),
                invoice.VchDateTime,
                "Invoice",
                invoice.Id,
                p => p.DetailId,
                cn,
                transaction);

        // Direct and recipe requests stay separate so that each list can be posted with its own
        // negative-stock rule.
        await PostStockRequestsAsync(cn, transaction, direct, recipe, preference);
    }

    /// <summary>
    /// Posts direct and recipe stock requests. Batch-tracked requests are
    /// allocated FEFO without negative stock; the rest follow the
    /// negative-stock preference (direct) or always allow negatives (recipe).
    /// </summary>
    private static async Task PostStockRequestsAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        List<StockMovementRequest> direct,
        List<StockMovementRequest> recipe,
        Preference preference)
    {
        // The stored settings are read only for expiry, shelf life and batch auto-creation. The
        // allocation rule here is always FEFO, whatever rule is configured.
        StockPostingHelper.BatchAllocationSettings settings =
            await StockPostingHelper.GetBatchAllocationSettingsAsync(cn, transaction);
        StockPostingHelper.BatchAllocationSettings fefo = new StockPostingHelper.BatchAllocationSettings
        {
            BatchAllocationRule = BatchAllocationRule.Fefo,
            SkipExpiredBatches = settings.SkipExpiredBatches,
            MinShelfLifeDaysForSales = settings.MinShelfLifeDaysForSales,
            AutoCreateBatchOnStockIn = settings.AutoCreateBatchOnStockIn
        };
        // Ingredients always skip expired batches and have no minimum shelf life.
        StockPostingHelper.BatchAllocationSettings fefoIngredients = new StockPostingHelper.BatchAllocationSettings
        {
            BatchAllocationRule = BatchAllocationRule.Fefo,
            SkipExpiredBatches = true,
            MinShelfLifeDaysForSales = 0,
            AutoCreateBatchOnStockIn = settings.AutoCreateBatchOnStockIn
        };

        // Each group is posted only if it has requests, in a fixed order: direct loose, direct
        // batch, recipe loose, recipe batch. Batch-tracked groups never allow negative stock.
        // Loose direct stock follows the preference, and loose recipe stock always allows
        // negatives.
        if (direct.Any(r => !IsBatchTracked(r)))
            await StockPostingHelper.PostAsync(cn, transaction,
                direct.Where(r => !IsBatchTracked(r)).ToList(), preference.AllowNegativeStock, null);
        if (direct.Any(IsBatchTracked))
            await StockPostingHelper.PostAsync(cn, transaction,
                direct.Where(IsBatchTracked).ToList(), false, fefo);
        if (recipe.Any(r => !IsBatchTracked(r)))
            await StockPostingHelper.PostAsync(cn, transaction,
                recipe.Where(r => !IsBatchTracked(r)).ToList(), true, null);
        if (recipe.Any(IsBatchTracked))
            await StockPostingHelper.PostAsync(cn, transaction,
                recipe.Where(IsBatchTracked).ToList(), false, fefoIngredients);
    }

    /// <summary>
    /// Posts the journal entries that follow a POS invoice:
    ///
    /// - Dr tender account (Cash / Bank / Wallet / Card-Clearing) — per tender, tips included
    /// - Cr Tips Payable — if any tender recorded a tip
    /// - Cr Income — per detail line, before discount
    /// - Dr Discount Allowed — for the discounts on the invoice
    /// - Cr Tax Payable — per tax template (from TblTaxTemplate.PayableAccId)
    /// - Round Off — debit or credit by sign
    /// - Dr Cost of Sales / Cr Inventory — from the stock issued for the invoice
    /// </summary>
    private async Task PostPosJournalAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        InvoiceMaster invoice,
        List<PricedLine> mains,
        Dictionary<int, ItemFacts> items,
        List<ResolvedPayment> payments,
        PosSetting setting,
        Preference preference)
    {
        // rows accumulates every journal line so they are posted together.
        List<JournalEntry> rows = new List<JournalEntry>();
        // 1) One debit per tender, with FK to that tender's resolved GL account.
        foreach (IGrouping<(int AccId, string TenderName), ResolvedPayment> byAcc in
            payments.GroupBy(p => (p.AccId, p.TenderName)))
        {
            // Tenders that share an account but have different names get separate debits. The
            // debit includes the tip: a 100 payment with a 5 tip debits 105, and the 5 is credited
            // to Tips Payable below, so it never reaches income.
            rows.Add(JE(byAcc.Key.AccId, byAcc.Sum(p => p.Amount + p.TipAmount), 0m,
                byAcc.Key.TenderName));
        }
        // 2) Tips, if any (their GL account is a different account than the tender account).
        decimal tips = payments.Sum(p => p.TipAmount);
        // The tips account is required only when the tips add up to more than zero.
        if (tips > 0m)
        {
            int tipsAccId = setting.AccIdTipsPayable
                ?? throw new InvalidOperationException("Set the tips payable account in POS Settings.");
            rows.Add(JE(tipsAccId, 0m, tips, "Tips"));
        }
        List<PricedLine> priced = InvoiceLines(mains).ToList();
        // 3) Income per detail line, before discount; the discount is debited separately.
        foreach (InvoiceDetail d in invoice.Details)
        {
            // Income is credited gross and the discount is debited separately. Taxable 90 with a
            // discount of 10 credits 100 to income and debits 10 to Discount Allowed. Lines that
            // come to zero add no row.
            decimal incomeCredit = d.LineTaxableAmount + d.TotalDiscount;
            if (incomeCredit == 0m) continue;
            // Every detail line, modifier children included, is credited to its own item's income
            // account. An item missing from items throws KeyNotFoundException.
            ItemFacts parent = items[d.ItemId];
            int incomeAcc = parent.AccIdIncome
                ?? throw new InvalidOperationException(parent.ItemName + " has no income account.");
            rows.Add(JE(incomeAcc, 0m, incomeCredit, "Income", parent.ItemId));
        }
        decimal totalDiscount = invoice.Details.Sum(d => d.TotalDiscount);
        if (totalDiscount > 0m)
        {
            int discAllowed = preference.AccIdDiscountAllowed
                ?? throw new InvalidOperationException("Default Discount Allowed account is not configured in Preferences.");
            rows.Add(JE(discAllowed, totalDiscount, 0m, "Discount"));
        }
        // 4) Tax — one credit per tax template present, with account from TblTaxTemplate.PayableAccId.
        foreach (IGrouping<int, InvoiceDetail> g in invoice.Details.Where(d => d.LineTaxAmount != 0m).GroupBy(d => d.TaxId))
        {
            // Lines with zero tax are left out before grouping, and each tax template is looked up
            // once, inside the same transaction.
            int? payableAcc = await cn.ExecuteScalarAsync<int?>(
                "SELECT `PayableAccId` FROM `TblTaxTemplate` WHERE `Id` = @Id;",
                new { Id = g.Key }, transaction);
            if (payableAcc == null)
                throw new InvalidOperationException("A sales tax has no payable account.");
            rows.Add(JE((int)payableAcc, 0m, g.Sum(d => d.LineTaxAmount), "Tax Payable"));
        }
        // 5) Round Off
        if (invoice.RoundOffAmount != 0m)
        {
            int roundOffAcc = preference.AccIdRoundOff
                ?? throw new InvalidOperationException("Default Round Off account is not configured in Preferences.");
            // A positive round-off is credited, and a negative one is debited at its absolute
            // value: -0.03 debits 0.03.
            rows.Add(JE(roundOffAcc,
                invoice.RoundOffAmount < 0m ? -invoice.RoundOffAmount : 0m,
                invoice.RoundOffAmount > 0m ? invoice.RoundOffAmount : 0m,
                "Round Off"));
        }

        // 6) Cost of Sales and Inventory — posted in the same entry so the books
        //    stay balanced. The ledger valuation of each issue is the COGS; debiting
        //    cost of sales and crediting inventory with that same amount is the double
        //    entry that closes the inventory position against sales revenue.
        List<(int RefDtlId, int ItemId, decimal Value)> stockValues = (await cn.QueryAsync<(int RefDtlId, int ItemId, decimal Value)>(@"
SELECT COALESCE(`RefDtlId`, 0) AS RefDtlId, `ItemId`, SUM(`BaseQty` * COALESCE(`UnitCost`, 0)) AS Value
FROM `TblStockLedger` WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id AND `Flow` = @Flow
GROUP BY COALESCE(`RefDtlId`, 0), `ItemId`;",
            new { Id = invoice.Id, Flow = -1 }, transaction)).ToList();

        // Every priced line must already carry its inserted DetailId, because ToDictionary throws
        // on duplicate keys.
        Dictionary<int, PricedLine> lineByDetail = priced.ToDictionary(p => p.DetailId);
        Dictionary<int, ItemFacts> stockItems =
            await LoadItemFactsAsync(cn, transaction, stockValues.Select(v => v.ItemId));

        var cogsByGroup = new Dictionary<(int Acc, int ItemId), decimal>();
        var inventoryByGroup = new Dictionary<(int Acc, int ItemId), decimal>();
        foreach ((int refDtlId, int itemId, decimal value0) in stockValues)
        {
            // Rounding once here gives the cost-of-sales side and the inventory side the same
            // value, so their totals match. Ledger rows without a detail id were grouped under 0
            // and match no inserted line, so they are dropped.
            decimal value = Math.Round(value0, 4);
            if (value == 0m || !lineByDetail.TryGetValue(refDtlId, out PricedLine? dl)) continue;
            // Modifier cost is charged to the parent's cost-of-sales account. Any other line, and
            // a modifier with no parent, uses its own item.
            PricedLine owner = dl.Line.LineKind == PosLineKind.Modifier && dl.Parent != null ? dl.Parent : dl;
            ItemFacts parent = items[owner.Line.ItemId!.Value];
            int cogsAcc = parent.AccIdCogs
                ?? throw new InvalidOperationException(parent.ItemName + " has no cost of sales account.");
            // Inventory is credited against the item that left stock, which can differ from the
            // item on the line.
            ItemFacts stock = stockItems[itemId];
            int invAcc = stock.AccIdAsset
                    ?? throw new InvalidOperationException(stock.ItemName + " has no inventory (asset) account.");
            // Debits are grouped by (account, sold item) and credits by (account, stock item). The
            // row counts can differ, but both sides total the same.
            cogsByGroup[(cogsAcc, parent.ItemId)] = cogsByGroup.GetValueOrDefault((cogsAcc, parent.ItemId)) + value;
            inventoryByGroup[(invAcc, stock.ItemId)] = inventoryByGroup.GetValueOrDefault((invAcc, stock.ItemId)) + value;
        }
        foreach (KeyValuePair<(int Acc, int ItemId), decimal> kv in cogsByGroup)
        { var (acc, itemId) = kv.Key; rows.Add(JE(acc, kv.Value, 0m, "COGS", itemId)); }
        foreach (KeyValuePair<(int Acc, int ItemId), decimal> kv in inventoryByGroup)
        { var (acc, itemId) = kv.Key; rows.Add(JE(acc, 0m, kv.Value, "Inventory", itemId)); }

        // Date, references, branch, client and the invoice-number narration prefix are stamped on
        // every row here. The builders above set only the account, the amounts and a short label.
        foreach (JournalEntry row in rows)
        {
            row.TranDate = invoice.VchDateTime; row.RefType = "Invoice"; row.RefTrId = invoice.Id;
            row.BranchId = invoice.BranchId; row.ClientId = invoice.CustomerId;
            row.Narration = $"Invoice {invoice.FullVchNo} - {row.Narration}";
        }
        await PostJournalEntriesAsync(cn, transaction, rows, false);
    }

    /// <summary>
    /// Runs outside the posting transaction. A failure while loading the config, processing, or
    /// saving the result is stored as a Failed record instead of being thrown. Only an error in
    /// that second save reaches the caller. If the config never loaded, the failed record carries
    /// no seller snapshots.
    /// </summary>
    private async Task DispatchEInvoiceAsync(InvoiceMaster model)
    {
        try
        {
            TenantEInvoiceConfig config = await _eInvoiceDispatch.GetTenantConfigAsync();
            EInvoiceResult result = await _eInvoiceDispatch.ProcessDocumentAsync(model);
            await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
            {
                RefType = "Invoice", RefTrId = model.Id, Uuid = result.Uuid,
                Hash = result.Hash, QrCode = result.QrCodeBase64, Status = result.Status,
                ResponseLog = result.RawResponse ?? result.ErrorMessage,
                SubmittedAt = DateTime.UtcNow, Icv = result.Icv, Pih = result.Pih,
                Regime = result.Regime ?? config.Regime,
                CountryCodeSnapshot = config.CountryCode,
                SellerNameEnSnapshot = config.SellerNameEn,
                SellerNameArSnapshot = config.SellerNameAr,
                SellerVatNumberSnapshot = config.SellerVatNumber
            });
        }
        catch (Exception exception)
        {
            await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
            {
                RefType = "Invoice", RefTrId = model.Id, Status = EInvoiceStatus.Failed,
                ResponseLog = exception.Message, SubmittedAt = DateTime.UtcNow
            });
        }
    }
}
