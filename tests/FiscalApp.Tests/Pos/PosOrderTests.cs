using Dapper;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Lib.Repositories.ReportRepo.PosReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    // Table service, delivery, returns and the POS report, each on a till of its own.
    [Collection("pos")]
    public class PosOrderTests
    {
        /// <summary>
        /// The fixture is shared by the whole "pos" collection, so each test makes its own item,
        /// till and tables and picks results out by their ids.
        /// </summary>
        private readonly TenantFixture _t;
        public PosOrderTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_table_order_sent_in_two_rounds_shows_on_the_floor_and_its_settle_frees_the_table()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "TABLE", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            // The item code tags the area name so areas made by different tests on the same tenant
            // stay apart.
            var areaId = await new PosSetupRepository(owner).SaveDiningAreaAsync(new PosDiningArea
            {
                BranchId = 1, Name = "Terrace " + item.ItemCode, IsActive = true, Tables = { new PosTable { Name = "T1", Seats = 4, IsActive = true } }
            });
            var tableId = (await new PosSetupRepository(owner).GetDiningAreasAsync()).Single(a => a.Id == areaId).Tables.Single().Id;
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, _) = await PosSetup.TendersAsync(owner);

            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            // First round: one unit. The second round adds two more.
            var order = PosSetup.Order(PosOrderMode.TableService, (item, 1));
            order.TableId = tableId;
            order.Guests = 2;
            var sent = await sales.SendOrderAsync(till.Token, till.CashierId, order);
            var open = (await sales.OpenTableOrderAsync(till.Token, till.CashierId, sent.OrderId))!;
            open.Lines = PosSetup.Order(PosOrderMode.TableService, (item, 2)).Lines;   // sent lines stay; only new ones go
            var again = await sales.SendOrderAsync(till.Token, till.CashierId, open);
            // Round counts the sends of the order: 1 for the first, 2 for the added lines.
            Assert.Equal((1, 2), (sent.Round, again.Round));

            // The floor shows the guests and the total before tax: 3 units at 20 = 60.
            var floorOrder = (await sales.GetFloorAsync(till.Token, till.CashierId)).Areas.Single(a => a.Id == areaId).Tables.Single().Orders.Single();
            Assert.Equal((sent.OrderId, 2, 60m), (floorOrder.Id, floorOrder.Guests, floorOrder.Total));
            // Previewing by Id alone, with no lines, prices the stored order: 60 plus 5% VAT = 63.
            Assert.Equal(63m, (await sales.PreviewTotalsAsync(till.Token, till.CashierId, new PosOrder { Id = sent.OrderId, OrderType = PosOrderMode.TableService })).TotalAmount);

            // Settling carries the row version returned by the second send, the order's latest
            // state.
            var sale = await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest
            {
                Order = new PosOrder { Id = sent.OrderId, OrderType = PosOrderMode.TableService, RowVersion = again.RowVersion },
                Payments = { PosSetup.Pay(cash, 63) }
            });
            Assert.True(sale.OrderClosed);
            // Once settled, the table has no open order left.
            Assert.Empty((await sales.GetFloorAsync(till.Token, till.CashierId)).Areas.Single(a => a.Id == areaId).Tables.Single().Orders);
            // Stock falls from the 10 received to 7, so both rounds were issued.
            Assert.Equal(7m, (await new StockReportRepository(owner).GetStockSummaryAsync(item.ItemId, 1, null)).Single().OnHandQty);
        }

        [Fact]
        public async Task A_delivery_goes_through_the_queue_is_paid_and_leaves_it_once_delivered()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "DELIVERY", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var customer = await StockSetup.NewClientAsync(owner, 'C', "Delivery customer " + item.ItemCode);
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, _) = await PosSetup.TendersAsync(owner);

            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            // 2 units: 40 before tax, 42 with VAT.
            var order = PosSetup.Order(PosOrderMode.Delivery, (item, 2));
            (order.CustomerId, order.DeliveryPhone, order.DeliveryAddress) = (customer, "0501234567", "Villa 12, Jumeirah");
            var sent = await sales.SendOrderAsync(till.Token, till.CashierId, order);

            // The queue card shows the total before tax. The slip later shows the paid total with
            // VAT.
            var card = (await sales.GetDeliveryQueueAsync(till.Token, till.CashierId)).Single(c => c.Id == sent.OrderId);
            Assert.Equal((PosDeliveryStatus.New, 40m, "0501234567"), (card.DeliveryStatus, card.Total, card.DeliveryPhone));
            await sales.SetDeliveryStatusAsync(till.Token, till.CashierId, new PosDeliveryStatusRequest { OrderId = sent.OrderId, Status = PosDeliveryStatus.OutForDelivery });
            // Payment is taken while the order is out for delivery. It stays in the queue until it
            // is marked delivered.
            await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest
            {
                Order = new PosOrder { Id = sent.OrderId, OrderType = PosOrderMode.Delivery }, Payments = { PosSetup.Pay(cash, 42) }
            });
            var slip = (await sales.GetDeliverySlipAsync(till.Token, till.CashierId, sent.OrderId))!;
            Assert.Equal((true, 42m, "Villa 12, Jumeirah"), (slip.IsPaid, slip.TotalAmount, slip.DeliveryAddress));

            await sales.SetDeliveryStatusAsync(till.Token, till.CashierId, new PosDeliveryStatusRequest { OrderId = sent.OrderId, Status = PosDeliveryStatus.Delivered });
            Assert.DoesNotContain(await sales.GetDeliveryQueueAsync(till.Token, till.CashierId), c => c.Id == sent.OrderId);
            using var cn = new MySqlConnection(owner.ConnectionString);
            // Exactly one slip print job is queued for the order across the send, the status
            // changes and the settle.
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblPosPrintJob WHERE RefType = 'PosOrderSlip' AND RefId = @Id", new { Id = sent.OrderId }));
        }

        [Fact]
        public async Task A_manager_approved_refund_credits_the_receipt_returns_the_stock_at_its_cost_and_reverses_the_sale()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "REFUND", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, _) = await PosSetup.TendersAsync(owner);
            // A refund needs a reason of the Refund type, so the first one found is used.
            var refundReason = (await new PosSetupRepository(owner).GetReasonsAsync()).First(r => r.ReasonType == PosReasonType.Refund).Id;

            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            // 3 units at 21 with VAT = 63, all in cash.
            var sale = await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 3)), Payments = { PosSetup.Pay(cash, 63) } });

            var source = await sales.FindReturnSourceAsync(till.Token, till.CashierId, sale.FullVchNo);
            // Returning 1 of the 3 units refunds 20 + 1 VAT = 21, approved with the manager's id
            // and PIN.
            var refund = await sales.RefundAsync(till.Token, till.CashierId, new PosReturnRequest
            {
                InvoiceId = source.InvoiceId, Lines = { new PosReturnPick { DetailId = source.Lines.Single().DetailId, Qty = 1 } }, ReasonId = refundReason,
                ApproverUserId = till.ManagerId, ApproverPin = PosSetup.ManagerPin, Refunds = { PosSetup.Pay(cash, 21) }
            });
            Assert.Equal(21m, refund.RefundAmount);

            // Stock goes 10 − 3 + 1 = 8 units, valued at the 12.5 cost: 8 × 12.5 = 100.
            Assert.Equal((8m, 100m), await StockAsync(owner, item));
            using var cn = new MySqlConnection(owner.ConnectionString);
            var je = (await cn.QueryAsync<(int AccId, decimal Net)>(
                "SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry WHERE RefType = 'CreditNote' AND RefTrId = @Id GROUP BY AccId", new { Id = refund.CreditNoteId }))
                .ToDictionary(r => r.AccId, r => r.Net);
            // The credit note reverses one unit of the sale. Cash is credited 21, sales debited 20
            // and VAT 1. The 12.5 cost moves from COGS back to inventory.
            Assert.Equal((-21m, 20m, 1m, 12.5m, -12.5m), (je[PosSetup.Cash], je[StockSetup.SalesGoods], je[StockSetup.OutputVat], je[StockSetup.Inventory], je[StockSetup.Cogs]));
            // The source line now records the 1 unit returned.
            Assert.Equal(1m, (await sales.FindReturnSourceAsync(till.Token, till.CashierId, sale.FullVchNo)).Lines.Single().ReturnedQty);
            var x = (await sales.GetShiftReportAsync(till.Token, till.CashierId))!;
            // Expected cash in the drawer is 63 taken − 21 refunded = 42.
            Assert.Equal((1, 21m, 42m), (x.RefundCount, x.CashRefunds, x.ExpectedCash));
            Assert.Equal(21m, (await sales.GetRefundReceiptAsync(till.Token, till.CashierId, (int)refund.CreditNoteId!)).TotalAmount);
        }

        [Fact]
        public async Task The_pos_report_sums_a_terminals_bills_and_payments()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "REPORT", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, card) = await PosSetup.TendersAsync(owner);

            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            // One bill of 1 unit in cash (21) and one of 2 units by card (42).
            await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 1)), Payments = { PosSetup.Pay(cash, 21) } });
            await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 2)), Payments = { PosSetup.Pay(card, 42) } });

            var reports = new PosReportRepository(_t.SignIn());
            var filter = new PosReportFilter { FromDate = DateTime.Today, ToDate = DateTime.Today, TerminalId = till.TerminalId, Take = 50 };
            var byTerminal = (await reports.GetAsync("sales-by", filter, new List<int> { 1 })).Single();
            // For the terminal: 2 bills, 60 net, 3 tax and 63 total. N1 is 63 / 2 = 31.5.
            Assert.Equal((2, 60m, 3m, 63m, 31.5m), (byTerminal.Count, byTerminal.Amount, byTerminal.Tax, byTerminal.Total, byTerminal.N1));
            var payments = await reports.GetAsync("payments", filter, new List<int> { 1 });
            // Cash and card payments together add up to the 63 billed.
            Assert.Equal(63m, payments.Sum(p => p.Total));
        }

        /// <summary>
        /// Returns (quantity on hand, stock value) from the item's summary row.
        /// </summary>
        private static async Task<(decimal, decimal)> StockAsync(FiscalApp.Lib.Repositories.MultiTenancyRep.TenantContext ctx, FiscalApp.Models.MasterModels.Item item)
        {
            var row = (await new StockReportRepository(ctx).GetStockSummaryAsync(item.ItemId, 1, null)).Single();
            return (row.OnHandQty, row.StockValue);
        }
    }
}
