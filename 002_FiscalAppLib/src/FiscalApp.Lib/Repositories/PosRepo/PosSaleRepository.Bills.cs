/*
 * Posts voids as waste and produces customer bills for point-of-sale table orders. CopyLineAsync
 * duplicates an order line inside the caller's transaction, setting a new line number, quantity,
 * parent and void fields. PostWasteAsync turns priced lines into an inventory usage voucher in
 * this order: header, grouped detail rows, stock postings, costs read back from those postings,
 * then balanced journal entries. PrintBillAsync rejects orders with unsent items, marks the order
 * served and queues a bill print, all in one transaction. GetBillAsync and GetBillForPrintAsync
 * each resolve a terminal and share BuildBillAsync, which prices each unsettled check into one
 * bill section.
 */
namespace FiscalApp.Lib.Repositories.PosRepo
{
    public partial class PosSaleRepository : FiscalApp.Lib.Repositories.TransactionRep.ItemTransactionRepoBase, IPosSaleRepository
    {
        /// <summary>
        /// Copies row lineId into a new row and returns the new Id from LAST_INSERT_ID on the same
        /// connection. A null parentId or qty keeps the source row's value through COALESCE, so qty
        /// 2 on a line of 5 gives a copy of 2, while null copies all 5. voidParams must supply
        /// Voided, ReasonId and ApprovedBy, which fill Status and the void columns; VoidedAt is
        /// always the database's UTC time.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> CopyLineAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, int lineId, int? parentId, decimal? qty, int lineNo, object voidParams)
        {
            // The void values are spread into the parameter bag first, and the four fixed
            // parameters are then added beside them.
            var p = new Dapper.DynamicParameters(voidParams);
            p.Add("Id", lineId); p.Add("ParentId", parentId); p.Add("Qty", qty); p.Add("LineNo", lineNo);
            return await Dapper.SqlMapper.ExecuteScalarAsync<int>(cn, @"
INSERT INTO `TblPosOrderLine` (`OrderId`, `LineNo`, `ParentLineId`, `LineKind`, `ItemId`, `PortionId`, `UnitId`, `Qty`, `Price`, `ModifierOptionId`,
    `ComboOptionId`, `NoteText`, `CheckNo`, `KotRound`, `SentAt`, `Status`, `VoidReasonId`, `VoidApprovedBy`, `VoidedAt`, `AddedByUserId`)
SELECT `OrderId`, @LineNo, COALESCE(@ParentId, `ParentLineId`), `LineKind`, `ItemId`, `PortionId`, `UnitId`, COALESCE(@Qty, `Qty`), `Price`, `ModifierOptionId`,
    `ComboOptionId`, `NoteText`, `CheckNo`, `KotRound`, `SentAt`, @Voided, @ReasonId, @ApprovedBy, UTC_TIMESTAMP(), `AddedByUserId`
FROM `TblPosOrderLine` WHERE `Id` = @Id;
SELECT LAST_INSERT_ID();", p, transaction);
        }
        /// <summary>
        /// Returns null when the lines yield no stock requests, and otherwise the new usage
        /// voucher's Id and full number. Every write uses the caller's transaction, so a throw here
        /// leaves the caller to roll back the header, details and postings together.
        /// </summary>
        private async System.Threading.Tasks.Task<(int Id, string FullVchNo)?> PostWasteAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.DeviceTerminal device, System.Collections.Generic.List<FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.PricedLine> lines, System.Collections.Generic.Dictionary<int, FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.ItemFacts> items, FiscalApp.Models.CommonModels.Preference preference, string note, int userId)
        {
            // Local time is used for the voucher date, the COGS requests and every journal row, so
            // they all carry the same timestamp.
            var now = System.DateTime.Now;
            var (direct, recipe) = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.BuildKitCogsRequestsAsync(lines, items, device.WarehouseId, now, "InventoryUsage", 0, _ => 0, cn, transaction);
            // Direct and recipe requests stay in separate lists for posting, but are merged here
            // for grouping and linking.
            var all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(direct, recipe));
            if (!System.Linq.Enumerable.Any(all))
            {
                return null;
            }
            // Checked only once there is something to post, so voids with no stock effect succeed
            // without this setting.
            var accId = ((preference.AccIdInventoryUsage ?? 0) > 0) ? preference.AccIdInventoryUsage!.Value : throw new System.InvalidOperationException("Default Inventory Usage account is not configured in Preferences.");
            // Voucher type 26 is used both for numbering here and in the header row below.
            var (vchNo, fullVchNo) = await this.AssignVoucherNoAsync(cn, transaction, 26, "TblInventoryUsage", "VchNo");
            // The header is inserted before any detail row so that its Id can key them.
            var usageId = await Dapper.SqlMapper.ExecuteScalarAsync<int>(cn, @"
INSERT INTO `TblInventoryUsage` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `AccId`, `Reason`, `Status`, `Note`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @Date, @BranchId, @WarehouseId, @AccId, @Reason, @Status, @Note, @UserId);
SELECT LAST_INSERT_ID();", new
            {
                VchTypeId = 26,
                VchNo = vchNo,
                FullVchNo = fullVchNo,
                Date = now,
                BranchId = device.BranchId,
                WarehouseId = device.WarehouseId,
                AccId = accId,
                Reason = 1,
                Status = 2,
                Note = note,
                UserId = userId
            }, transaction);
            var lineNo = 0;
            // Maps each item and unit pair to its detail row, so the request links and the later
            // cost updates can find it.
            var detailIds = new System.Collections.Generic.Dictionary<(int ItemId, int UnitId), int>();
            // Requests for the same item and unit share one detail row with their quantities
            // summed; two requests of 0.5 and 1.5 for one pair give a single row of 2. LineNo
            // counts up from 1, and Cost starts at 0 until stock is posted.
            foreach (var grp in System.Linq.Enumerable.GroupBy(all, r => (r.ItemId, r.UnitId)))
            {
                detailIds[grp.Key] = await Dapper.SqlMapper.ExecuteScalarAsync<int>(cn, "\nINSERT INTO `TblInventoryUsageDetail` (`UsageId`, `LineNo`, `ItemId`, `UnitId`, `Qty`, `Cost`) VALUES (@UsageId, @LineNo, @ItemId, @UnitId, @Qty, 0);\nSELECT LAST_INSERT_ID();", new
                {
                    UsageId = usageId,
                    LineNo = ++lineNo,
                    grp.Key.ItemId,
                    grp.Key.UnitId,
                    Qty = System.Linq.Enumerable.Sum(grp, r => r.Qty)
                }, transaction);
            }
            // Each request is pointed at the header and its grouped detail row before posting, so
            // the posted stock value can later be read back per detail.
            foreach (var request in all)
            {
                request.RefTrId = usageId;
                request.RefDtlId = detailIds[(request.ItemId, request.UnitId)];
            }
            await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.PostStockRequestsAsync(cn, transaction, direct, recipe, preference);
            // Cost comes from what the stock posting recorded, keyed by detail Id; a detail with
            // no recorded value gets 0.
            var value = await FiscalApp.Lib.Repositories.TransactionRep.ItemTransactionRepoBase.GetPostedValueByDetailAsync(cn, transaction, "InventoryUsage", usageId);
            // Item facts are loaded again for the grouped items to get each asset account and name
            // for the journal rows.
            var stockItems = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.LoadItemFactsAsync(cn, transaction, System.Linq.Enumerable.Select(detailIds.Keys, k => k.ItemId));
            var rows = new System.Collections.Generic.List<FiscalApp.Models.TransModels.FinancialModels.JournalEntry>();
            foreach (var ((itemId, unitId), detailId) in detailIds)
            {
                // Rounded to 4 decimals before it is stored and journalled, so the debit and
                // credit for an item are equal.
                var cost = System.Math.Round(System.Collections.Generic.CollectionExtensions.GetValueOrDefault(value, detailId), 4);
                await Dapper.SqlMapper.ExecuteAsync(cn, "UPDATE `TblInventoryUsageDetail` SET `Cost` = @Cost WHERE `Id` = @Id;", new
                {
                    Cost = cost,
                    Id = detailId
                }, transaction);
                // A zero or negative cost still updates the detail but adds no journal rows. A
                // positive cost adds a balanced pair, debiting the usage account and crediting the
                // item's asset account; a cost of 12.3456 gives Dr 12.3456 and Cr 12.3456.
                if (!(cost <= 0))
                {
                    var row = stockItems[itemId];
                    // A missing asset account aborts the whole waste posting.
                    var assetAccId = row.AccIdAsset.HasValue ? row.AccIdAsset.Value : throw new System.InvalidOperationException(row.ItemName + " has no inventory (asset) account.");
                    var narration = "Inventory Usage " + fullVchNo + " - " + row.ItemName;
                    rows.Add(new FiscalApp.Models.TransModels.FinancialModels.JournalEntry()
                    {
                        TranDate = now,
                        AccId = accId,
                        DrAmount = cost,
                        RefType = "InventoryUsage",
                        RefTrId = usageId,
                        Narration = narration,
                        BranchId = device.BranchId,
                        ItemId = itemId
                    });
                    rows.Add(new FiscalApp.Models.TransModels.FinancialModels.JournalEntry()
                    {
                        TranDate = now,
                        AccId = assetAccId,
                        CrAmount = cost,
                        RefType = "InventoryUsage",
                        RefTrId = usageId,
                        Narration = narration,
                        BranchId = device.BranchId,
                        ItemId = itemId
                    });
                }
            }
            // When every cost is zero, no journal is posted. Lock dates are not checked for these
            // entries.
            if (System.Linq.Enumerable.Any(rows))
            {
                await this.PostJournalEntriesAsync1(cn, transaction, rows, checkLockDates: false);
            }
            // The log entry is written in the same transaction, so it is undone if the caller
            // rolls back.
            await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "InventoryUsage", usageId, "Posted", "Inventory Usage " + fullVchNo + " (waste) from a POS void.", userId);
            return (usageId, fullVchNo);
        }
        /// <summary>
        /// Runs in one transaction, so any failure rolls back both the status change and the queued
        /// print. Returns whatever the print queue reports.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> PrintBillAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = base.DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed)
            {
                cn.Open();
            }

            using var transaction = cn.BeginTransaction();
            try
            {
                var device = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.ResolveDeviceAsync(cn, transaction, deviceToken);
                await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.EnsureUserOnTerminalAsync(cn, transaction, device, userId);
                var order = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.LoadOpenTableOrderAsync(cn, transaction, orderId, device.BranchId, true);
                // Lines with Status 1 and KotRound 0 are active items that have not been sent yet;
                // any such line blocks the bill.
                if (await Dapper.SqlMapper.ExecuteScalarAsync<int>(cn, "SELECT COUNT(*) FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `KotRound` = 0 AND `Status` = 1;", new
                {
                    Id = order.Id
                }, transaction) > 0)
                {
                    throw new System.InvalidOperationException("Send the new items first.");
                }
                // Asking for the bill marks the order as served.
                await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.BumpAsync(cn, transaction, order.Id, FiscalApp.Models.PosModels.PosOrderStatus.Served);
                var queued = await PosPrintQueue.QueueBillAsync(cn, transaction, device.TerminalId, order.Id, userId);
                transaction.Commit();
                return queued;
            }
            catch (System.Exception exc)
            {
                transaction.Rollback();
                // Callers receive a plain Exception carrying the original message, with the
                // original kept as InnerException, whatever the original type was.
                throw new System.Exception(exc.Message, exc);
            }
        }
        /// <summary>
        /// Reads without a transaction. The device and user checks run before the bill is built.
        /// Although the return type allows null, an order that is not found surfaces as an
        /// exception from BuildBillAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<FiscalApp.Models.PosModels.PosBill?> GetBillAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = base.DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed)
            {
                cn.Open();
            }

            var device = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.ResolveDeviceAsync(cn, null, deviceToken);
            await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.EnsureUserOnTerminalAsync(cn, null, device, userId);
            return await this.BuildBillAsync(cn, device, orderId, userId);
        }
        /// <summary>
        /// Finds the order's terminal within the given branch and returns null when the order is
        /// not in that branch. No user check is made, and the bill is built with userId 0.
        /// </summary>
        public async System.Threading.Tasks.Task<FiscalApp.Models.PosModels.PosBill?> GetBillForPrintAsync(int branchId, int orderId)
        {
            using var cn = base.DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed)
            {
                cn.Open();
            }

            int? terminalId = await Dapper.SqlMapper.ExecuteScalarAsync<int?>(cn, "SELECT `TerminalId` FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId;", new
            {
                Id = orderId,
                BranchId = branchId
            }, null);
            if (!terminalId.HasValue)
            {
                return null;
            }

            var device = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.LoadTerminalAsync(cn, null, terminalId.Value);
            return await this.BuildBillAsync(cn, device, orderId, userId: 0);
        }
        private async System.Threading.Tasks.Task<FiscalApp.Models.PosModels.PosBill> BuildBillAsync(System.Data.IDbConnection cn, FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.DeviceTerminal device, int orderId, int userId)
        {
            // Preferences must exist. Settings and every later query use the same connection
            // without a transaction.
            var preference = await this.GetPreferencesAsync() ?? throw new System.InvalidOperationException("Preferences are not configured.");
            var setting = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.LoadSettingAsync(cn, null);
            // The tenant company is joined as a single row on an always-true condition, so its
            // name appears on every bill and is null when no company row exists; the registered
            // name wins over the plain name. Filtering by the device's branch makes an order from
            // another branch read as not found.
            var head = (await Dapper.SqlMapper.QuerySingleOrDefaultAsync<FiscalApp.Models.PosModels.PosBill>(cn, "\nSELECT o.`OrderNo`, o.`Guests`, t.`Name` AS TableName, u.`Name` AS WaiterName, b.`Name` AS BranchName,\n       COALESCE(tc.`CompanyRegName`, tc.`Name`) AS CompanyName, tc.`CompanyRegRegionalName` AS CompanyNameRegional\nFROM `TblPosOrder` o\nINNER JOIN `TblBranch` b ON b.`Id` = o.`BranchId`\nLEFT JOIN `TblPosTable` t ON t.`Id` = o.`TableId`\nLEFT JOIN `TblAppUser` u ON u.`Id` = o.`WaiterUserId`\nLEFT JOIN (SELECT * FROM `TblTenantCompany` LIMIT 1) tc ON 1 = 1\nWHERE o.`Id` = @Id AND o.`BranchId` = @BranchId;", new
            {
                Id = orderId,
                device.BranchId
            }, null)) ?? throw new System.InvalidOperationException("Order not found.");
            // PrintedAt is UTC, unlike the local time used in PostWasteAsync.
            head.PrintedAt = System.DateTime.UtcNow;
            var settled = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.SettledChecksAsync(cn, null, orderId);
            var kept = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.KeptDiscountsAsync(cn, null, orderId);
            // Only top-level active lines decide which checks exist; child lines with a
            // ParentLineId add no check by themselves.
            var source = await Dapper.SqlMapper.QueryAsync<int>(cn, "SELECT DISTINCT `CheckNo` FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `ParentLineId` IS NULL AND `Status` = 1 ORDER BY `CheckNo`;", new
            {
                Id = orderId
            }, null);
            // Settled checks are left off the bill. Active checks 1, 2 and 3 with check 2 settled
            // give sections for 1 and 3, and if no check remains the bill has no sections.
            var checks = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(source, c => !settled.Contains(c)));
            foreach (var checkNo in checks)
            {
                // With more than one open check, each pass asks for that check number. With a
                // single check, the filter passed is null instead of the number.
                var (order, mains, items, _) = await FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.LoadLinesToPayAsync(cn, null, device, orderId, checks.Count > 1 ? checkNo : null, false);
                // Every section reuses the same kept discount presets.
                var invoice = await this.BuildInvoiceAsync(cn, null, device, order, mains, setting, preference, userId, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(kept, k => k.Preset)), null, items);
                // Receipt line i is matched to priced line i by position, so invoice.Details must
                // follow the order of InvoiceLines(mains). A line that has a Parent is shown as a
                // child.
                var priced = System.Linq.Enumerable.ToList(FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.InvoiceLines(mains));
                head.Checks.Add(new FiscalApp.Models.PosModels.PosBillCheck()
                {
                    CheckNo = checkNo,
                    Lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(invoice.Details, (d, i) => new FiscalApp.Models.PosModels.PosReceiptLine()
                    {
                        Text = d.Description ?? "",
                        Qty = d.Qty,
                        Amount = d.LineAmountWithTax,
                        IsChild = priced[i].Parent != null
                    })),
                    TaxableAmount = invoice.TotalTaxableAmount,
                    TaxAmount = invoice.TotalTaxAmount,
                    RoundOffAmount = invoice.RoundOffAmount,
                    TotalAmount = invoice.TotalAmountWithTax
                });
                if (checks.Count == 1)
                {
                    break;
                }
            }

            return head;
        }
        /// <summary>
        /// The two cancelled invoice statuses, held as int values.
        /// </summary>
        private static readonly int[] CancelledInvoice = new[]
        {
            (int)FiscalApp.Models.InvoiceStatus.Cancelled,
            (int)FiscalApp.Models.InvoiceStatus.CancelledDeleted
        };
        /// <summary>
        /// Open and Served both count as open, so the move to Served in PrintBillAsync keeps the
        /// order within this set.
        /// </summary>
        private static readonly int[] OpenStatuses = new[]
        {
            (int)FiscalApp.Models.PosModels.PosOrderStatus.Open,
            (int)FiscalApp.Models.PosModels.PosOrderStatus.Served
        };
        /// <summary>
        /// Terminal context resolved for a request. BuildBillAsync scopes its order query by
        /// BranchId, and PostWasteAsync takes the warehouse and branch for stock and journal rows.
        /// </summary>
        private sealed class DeviceTerminal { public int DeviceId { get; set; } public int TerminalId { get; set; } public string TerminalCode { get; set; } = ""; public string TerminalName { get; set; } = ""; public int BranchId { get; set; } public string BranchName { get; set; } = ""; public int WarehouseId { get; set; } public int VchTypeId { get; set; } public bool CanSettle { get; set; } public int? AccIdCash { get; set; } public int? QsMenuId { get; set; } public bool AllowQs { get; set; } public int? TsMenuId { get; set; } public bool AllowTs { get; set; } public int? DeliveryMenuId { get; set; } public bool AllowDelivery { get; set; } }
        /// <summary>
        /// Node of a line tree: Parent is null for a top-level line, and Children holds the lines
        /// under it. Pack defaults to 1.
        /// </summary>
        private sealed class PricedLine { public FiscalApp.Models.PosModels.PosOrderLine Line = null!; public FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.PricedLine? Parent; public System.Collections.Generic.List<FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.PricedLine> Children = new System.Collections.Generic.List<FiscalApp.Lib.Repositories.PosRepo.PosSaleRepository.PricedLine>(); public int ItemTypeId; public int TaxId; public int UnitId; public decimal TotalQty; public decimal Pack = 1m; public string Description = ""; public int? ReplacesIngredientItemId; public int DetailId; }
        /// <summary>
        /// Item data per ItemId. PostWasteAsync requires AccIdAsset and uses ItemName in its
        /// narrations and error message.
        /// </summary>
        private sealed class ItemFacts { public int ItemId { get; set; } public string ItemName { get; set; } = ""; public int TypeId { get; set; } public string? RegionalName { get; set; } public int BaseUnitId { get; set; } public int? DefSalesTaxId { get; set; } public int? AccIdIncome { get; set; } public int? AccIdCogs { get; set; } public int? AccIdAsset { get; set; } public FiscalApp.Models.InventoryTrackingMethod TrackingMethod { get; set; } public int? PosGroupId { get; set; } }
        /// <summary>
        /// One payment after its tender is resolved to an account, with Amount, Tendered,
        /// ChangeGiven and TipAmount kept as separate values.
        /// </summary>
        private sealed class ResolvedPayment { public int TenderId; public FiscalApp.Models.PosTenderType TenderType; public string TenderName = ""; public int AccId; public decimal Amount; public decimal Tendered; public decimal ChangeGiven; public decimal TipAmount; public string? RefNo; }
        /// <summary>
        /// Preset is declared non-null with null!, so it must be assigned after loading.
        /// BuildBillAsync passes each Preset into invoice building.
        /// </summary>
        private sealed class KeptDiscount { public int Id { get; set; } public int DiscountId { get; set; } public decimal Amount { get; set; } public int? ApprovedBy { get; set; } public FiscalApp.Models.PosModels.PosDiscount Preset = null!; }
        /// <summary>
        /// Restocks is true only when the type is Goods or Service and RestockOnSaleReturn is set.
        /// A Goods row with the flag off gives false, and so does any other type with the flag on.
        /// </summary>
        private sealed class ReturnDetailRow { public int Id { get; set; } public int? ParentDetailId { get; set; } public int ItemId { get; set; } public string? Description { get; set; } public int UnitId { get; set; } public int TaxId { get; set; } public decimal Qty { get; set; } public decimal AmountAfterDiscount { get; set; } public decimal LineAmountWithTax { get; set; } public int LineKind { get; set; } public int TypeId { get; set; } public bool RestockOnSaleReturn { get; set; } public decimal ReturnedQty { get; set; } public bool Restocks => (this.TypeId == (int)FiscalApp.Models.ItemType.Goods || this.TypeId == (int)FiscalApp.Models.ItemType.Service) && this.RestockOnSaleReturn; }
    }
}
