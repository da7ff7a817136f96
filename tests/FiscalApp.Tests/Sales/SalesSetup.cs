/*
 * Builds the sales repositories the way a host wires them, builds the sample documents the sales
 * tests start from, and reads results straight from the tenant database with Dapper. Each
 * repository factory makes one UnitRepository and shares it with the ItemRepository it also
 * creates. The document builders copy the customer, lines and source line Ids from documents that
 * have already been saved, so the source must be added first for those Ids to be set. They also
 * read ctx.AuthenticatedUserId!.Value, which throws InvalidOperationException when no user is
 * signed in. Each query helper opens its own MySqlConnection on the context's connection string
 * and disposes it on return.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
using Microsoft.AspNetCore.DataProtection;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Sales
{
    // The sales repositories as a host builds them, and the documents the sales tests start from.
    public static class SalesSetup
    {
        /// <summary>
        /// Every call builds a new repository graph; nothing is cached between calls.
        /// </summary>
        public static EstimateRepository Estimates(TenantContext ctx) { var u = new UnitRepository(ctx); return new EstimateRepository(ctx, new ItemRepository(ctx, u), u); }
        public static SaleOrderRepository Orders(TenantContext ctx) { var u = new UnitRepository(ctx); return new SaleOrderRepository(ctx, new ItemRepository(ctx, u), u); }
        public static DeliveryNoteRepository DeliveryNotes(TenantContext ctx) { var u = new UnitRepository(ctx); return new DeliveryNoteRepository(ctx, new ItemRepository(ctx, u), u); }
        public static CustomerPaymentRepository Payments(TenantContext ctx) { var u = new UnitRepository(ctx); return new CustomerPaymentRepository(ctx, new ItemRepository(ctx, u), u); }

        // The credit note repository with e-invoicing off (regime None), as StockSetup.Invoices builds the invoice one.
        public static CreditNoteRepository CreditNotes(TenantContext ctx)
        {
            // One UnitRepository is shared by the item and credit note repositories. The single
            // EInvoiceRecordRepository goes to both the dispatch service and the credit note
            // repository.
            var units = new UnitRepository(ctx);
            var records = new EInvoiceRecordRepository(ctx);
            // The dispatch service gets an empty provider list. Its protector sits on an ephemeral
            // data protection provider, whose keys live only in this process's memory.
            var dispatch = new EInvoiceDispatchService(Array.Empty<IEInvoiceProvider>(), new PreferenceRepository(ctx), new TenantCompanyRepository(ctx),
                new EmailCredentialProtector(new EphemeralDataProtectionProvider()), records, ctx);
            return new CreditNoteRepository(ctx, new ItemRepository(ctx, units), units, dispatch, records);
        }

        // A credit note against one invoice line, returning the quantity to the first warehouse.
        public static CreditNoteMaster ReturnOf(TenantContext ctx, InvoiceMaster invoice, decimal qty) => new()
        {
            VchTypeId = 29, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, CustomerId = invoice.CustomerId, SourceInvoiceId = invoice.Id,
            CurrencyId = 5, ExchangeRate = 1, Status = CreditNoteStatus.Posted, Reason = "Damaged", UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = new List<CreditNoteDetail>
            {
                new() { ItemId = invoice.Details[0].ItemId, UnitId = invoice.Details[0].UnitId, TaxId = invoice.Details[0].TaxId, Qty = qty, Rate = invoice.Details[0].Rate,
                    SourceInvoiceDetailId = invoice.Details[0].Id, ReturnToStock = true }
            }
        };

        // A sales order of one line at VAT 5%.
        public static SalesOrderMaster NewOrder(TenantContext ctx, int customerId, Item item, decimal qty, decimal rate) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, CurrencyId = 5, ExchangeRate = 1, PayTermId = 3,
            Status = SalesOrderStatus.Open, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = new List<SalesOrderDetail> { new() { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = StockSetup.Vat5, Qty = qty, Rate = rate } }
        };

        // A delivery note from the first warehouse taking the given quantity of each sales order line.
        public static DeliveryNoteMaster DeliveryFrom(TenantContext ctx, SalesOrderMaster order, decimal qty) => new()
        {
            VchTypeId = 36, VchDateTime = DateTime.Today, BranchId = 1, WarehouseId = 1, CustomerId = order.CustomerId, CurrencyId = 5, ExchangeRate = 1,
            SourceSalesOrderId = order.Id, Status = DeliveryNoteStatus.Open, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Details = order.Details.Select(d => new DeliveryNoteDetail
            {
                ItemId = d.ItemId, UnitId = d.UnitId, TaxId = d.TaxId, Qty = qty, Rate = d.Rate, SourceSalesOrderDetailId = d.Id
            }).ToList()
        };

        // A posted credit invoice of one line at VAT 5% (84.00 for 4 at 20).
        public static async Task<InvoiceMaster> InvoicedAsync(TenantContext ctx, int customerId, Item item, decimal qty = 4, decimal rate = 20)
        {
            // The invoice is saved at once, so the returned object carries the saved Id and line
            // Ids for notes and credits to point at.
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, qty, rate);
            // The save is asserted inside the helper, so a failed invoice stops the calling test
            // here.
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            return invoice;
        }

        // A cash receipt into the cash account settling the given amount of each invoice.
        public static CustomerPaymentMaster Receipt(TenantContext ctx, int customerId, decimal received, params (InvoiceMaster Invoice, decimal Amount)[] settles) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, PayModeId = 1, DepositAccId = StockSetup.Cash, CurrencyId = 5, ExchangeRate = 1,
            AmountReceived = received, UserIdAdd = ctx.AuthenticatedUserId!.Value,
            Allocations = settles.Select(s => new CustomerPaymentDetail { InvoiceId = s.Invoice.Id, PayAmount = s.Amount }).ToList()
        };

        // Net debit per account of one document's journal.
        public static async Task<Dictionary<int, decimal>> JournalAsync(TenantContext ctx, string refType, long id)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Groups the document's journal rows by account and sums debit minus credit, so debits
            // come out positive and credits negative. For example, an invoice of 84 gives +84
            // receivable, −80 sales and −4 VAT. A document with no rows yields an empty
            // dictionary, and an account with no rows is absent rather than zero.
            return (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @id GROUP BY AccId", new { refType, id }))
                .ToDictionary(r => r.AccId, r => r.Net);
        }

        // An invoice's payment status as its receipts left it.
        public static async Task<PaymentStatus> PaymentStatusAsync(TenantContext ctx, int invoiceId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Reads the stored int column and casts it to the PaymentStatus enum.
            return (PaymentStatus)await cn.ExecuteScalarAsync<int>("SELECT PaymentStatus FROM TblInvoiceMaster WHERE Id = @invoiceId", new { invoiceId });
        }

        // On-hand quantity of an item in the first warehouse.
        public static async Task<decimal> OnHandAsync(TenantContext ctx, int itemId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Sums Flow × BaseQty over all of the item's ledger rows in warehouse 1. COALESCE
            // returns 0 when the item has no rows there.
            return await cn.ExecuteScalarAsync<decimal>("SELECT COALESCE(SUM(Flow * BaseQty), 0) FROM TblStockLedger WHERE ItemId = @itemId AND WarehouseId = 1", new { itemId });
        }
    }
}
