/*
 * Builds the purchase repositories with the collaborators each constructor takes, and one-line
 * purchase documents stamped with fixed ids for type, currency, pay term, tax, branch and
 * warehouse, so a test only chooses item, vendor, quantity and rate. Documents made from another
 * (receipt from order, bill from receipt, return from bill) copy item, unit, tax and rate from the
 * source and link each line to its source line's Id. Because they read the source's Id and line
 * Ids, the source is added before the document built from it. Two readers turn stored state into
 * numbers to assert on: on-hand stock in warehouse 1, and a document's net debit per account.
 */
using Dapper;
using FiscalApp.Lib.Repositories.AssetRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Purchases
{
    // The purchase repositories as a host builds them, and the documents the purchase tests share: base currency (AED),
    // branch and warehouse 1, VAT 5% on every line. Items and vendors come from StockSetup.
    public static class PurchaseSetup
    {
        // accounts of the seeded UAE chart (see Database.StandardChart)
        public const int Payable = 48, GoodsReceivedNotInvoiced = 49, InputVat = 58, Freight = 80;
        /// <summary>
        /// Fixed ids stamped onto the documents below; vendor credits and payments are built
        /// without a voucher type id.
        /// </summary>
        private const int Aed = 5, PurchaseOrderType = 3, GoodsReceiptType = 5, BillType = 6, CashMode = 1;

        /// <summary>
        /// Each call builds fresh repositories from the context, so these helpers keep no
        /// repository between calls.
        /// </summary>
        private static ItemRepository Items(TenantContext ctx) => new(ctx, new UnitRepository(ctx));

        public static PurchaseOrderRepository Orders(TenantContext ctx) => new(ctx, Items(ctx), new UnitRepository(ctx));

        public static GoodsReceiptRepository Receipts(TenantContext ctx) => new(ctx, Items(ctx), new UnitRepository(ctx));

        /// <summary>
        /// Bills take the landed-cost and asset-adjustment repositories besides items and units.
        /// </summary>
        public static BillRepository Bills(TenantContext ctx) =>
            new(ctx, Items(ctx), new UnitRepository(ctx), new LandedCostRepository(ctx), new AssetAdjustmentRepository(ctx));

        public static VendorCreditRepository VendorCredits(TenantContext ctx) => new(ctx, Items(ctx), new UnitRepository(ctx));

        /// <summary>
        /// A random six-hex suffix keeps vendor names apart within the shared tenant; the same
        /// client helper makes customers when passed 'C'.
        /// </summary>
        public static Task<int> NewVendorAsync(TenantContext ctx) => StockSetup.NewClientAsync(ctx, 'V', "Purchase tests vendor " + Guid.NewGuid().ToString("N")[..6]);

        // A confirmed purchase order of one line.
        public static PurchaseOrderMaster NewOrder(TenantContext ctx, int vendorId, Item item, decimal qty, decimal rate) => new()
        {
            VchTypeId = PurchaseOrderType, VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, PayTermId = 3,
            CurrencyId = Aed, ExchangeRate = 1, Status = PurchaseOrderStatus.Open, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = new List<PurchaseOrderDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = qty, Rate = rate } }
        };

        // A received goods receipt of one line taken from a purchase order line.
        public static GoodsReceiptMaster NewReceipt(TenantContext ctx, PurchaseOrderMaster order, decimal qty) => new()
        {
            VchTypeId = GoodsReceiptType, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, VendorId = order.VendorId, SourcePurchaseOrderId = order.Id,
            CurrencyId = Aed, ExchangeRate = 1, Status = GoodsReceiptStatus.Received, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = order.Details.Select(d => new GoodsReceiptDetail
            {
                ItemId = d.ItemId, UnitId = d.UnitId, TaxId = d.TaxId, Qty = qty, Rate = d.Rate, SourcePurchaseOrderDetailId = d.Id
            }).ToList()
        };

        // An approved credit bill (30 days) into the first warehouse.
        public static BillMaster NewBill(TenantContext ctx, int vendorId, Item item, decimal qty, decimal rate) => new()
        {
            VchTypeId = BillType, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, VendorId = vendorId, PayTermId = 3,
            CurrencyId = Aed, ExchangeRate = 1, Status = BillStatus.Approved, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = new List<BillDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = qty, Rate = rate } }
        };

        // A bill of what a goods receipt received, line for line.
        public static BillMaster BillOf(TenantContext ctx, GoodsReceiptMaster receipt, decimal qty) => new()
        {
            VchTypeId = BillType, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, VendorId = receipt.VendorId, PayTermId = 3,
            SourceGoodsReceiptId = receipt.Id, CurrencyId = Aed, ExchangeRate = 1, Status = BillStatus.Approved, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = receipt.Details.Select(d => new BillDetail
            {
                ItemId = d.ItemId, UnitId = d.UnitId, TaxId = d.TaxId, Qty = qty, Rate = d.Rate, SourceGoodsReceiptDetailId = d.Id
            }).ToList()
        };

        // A posted return of some of a bill's first line, back out of the first warehouse.
        public static VendorCreditMaster NewReturn(TenantContext ctx, BillMaster bill, decimal qty) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, VendorId = bill.VendorId, SourceBillId = bill.Id, CurrencyId = Aed, ExchangeRate = 1,
            Status = VendorCreditStatus.Posted, Reason = "Damaged in transit", UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = new List<VendorCreditDetail>
            {
                new() { ItemId = bill.Details[0].ItemId, UnitId = bill.Details[0].UnitId, TaxId = bill.Details[0].TaxId, Qty = qty, Rate = bill.Details[0].Rate, SourceBillDetailId = bill.Details[0].Id, ReturnToStock = true }
            }
        };

        // A cash payment settling one bill.
        public static VendorPaymentMaster NewPayment(TenantContext ctx, int vendorId, decimal amountPaid, int billId, decimal payAmount) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, PayModeId = CashMode, PaidFromAccId = StockSetup.Cash, CurrencyId = Aed, ExchangeRate = 1,
            AmountPaid = amountPaid, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Allocations = new List<VendorPaymentDetail> { new() { BillId = billId, PayAmount = payAmount } }
        };

        // A service bought for its expense account (freight), the source of a landed cost.
        public static async Task<Item> NewFreightAsync(TenantContext ctx)
        {
            // Code and name each get their own random suffix so repeated runs do not clash; the
            // expense account is the chart's Freight account.
            var item = new Item
            {
                TypeId = ItemTypeValues.Service, ItemCode = "FRT-" + Guid.NewGuid().ToString("N")[..6], ItemName = "Freight " + Guid.NewGuid().ToString("N")[..6],
                CatId = await StockSetup.CategoryAsync(ctx), BaseUnitId = StockSetup.Pieces, AccIdIncome = StockSetup.SalesGoods, AccIdExp = Freight,
                DefSalesTaxId = StockSetup.Vat5, DefPurchaseTaxId = StockSetup.Vat5, IsActive = 1, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            // Added through one repository and read back through another, so the caller gets the
            // item as stored rather than the object it built.
            Assert.True(await Items(ctx).AddAsync(item));
            return await Items(ctx).GetByIdAsync(item.ItemId);
        }

        // On-hand quantity and value of an item in the first warehouse.
        public static async Task<(decimal Qty, decimal Value)> StockAsync(TenantContext ctx, int itemId)
        {
            // Every summary row for the item in warehouse 1 is summed into one pair, so more than
            // one row still gives a single total.
            var rows = (await new StockReportRepository(ctx).GetStockSummaryAsync(itemId, 1, null)).ToList();
            // For example, 6 received at 8 comes back as (6, 48).
            return (rows.Sum(r => r.OnHandQty), rows.Sum(r => r.StockValue));
        }

        // Net debit per account of one document's journal.
        public static async Task<Dictionary<int, decimal>> JournalAsync(TenantContext ctx, string refType, int id)
        {
            // Reads the journal straight from the tenant database, bypassing the repositories.
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Dapper fills the tuple by column position. A positive Net is a net debit and a
            // negative one a net credit. GROUP BY gives each account one key, and an account with
            // no line for the document has no key at all, so indexing it throws
            // KeyNotFoundException.
            return (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @id GROUP BY AccId", new { refType, id }))
                .ToDictionary(r => r.AccId, r => r.Net);
        }
    }
}
