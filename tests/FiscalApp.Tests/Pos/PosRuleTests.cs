using Dapper;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    // The rules the till rests on: money goes on an open shift, the bill is paid exactly, and a manager's PIN
    // with the POS Manager right stands behind a void or a big cash difference.
    [Collection("pos")]
    public class PosRuleTests
    {
        private readonly TenantFixture _t;
        public PosRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Sales_need_an_open_shift_and_payments_that_cover_the_bill_with_change_only_from_cash()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "SH", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, card) = await PosSetup.TendersAsync(owner);
            var sales = PosSetup.Sales(till.AsCashier());
            // Each sale is 1 unit: 20 + 1 VAT = 21.
            Task<PosSettleResult> Sell(params PosPaymentInput[] payments) => sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest
            {
                Order = PosSetup.Order(PosOrderMode.QuickService, (item, 1)), Payments = payments.ToList()
            });

            Assert.Contains("Open your shift", (await Assert.ThrowsAsync<Exception>(() => Sell(PosSetup.Pay(cash, 21)))).Message);
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            // 15 falls short of 21.
            Assert.Contains("do not cover the bill", (await Assert.ThrowsAsync<Exception>(() => Sell(PosSetup.Pay(cash, 15)))).Message);
            // A card for 25 against 21 would need change, so it is refused.
            Assert.Contains("Only cash can give change", (await Assert.ThrowsAsync<Exception>(() => Sell(PosSetup.Pay(card, 25)))).Message);
            // Cash 10 + card 11 pays the 21 exactly.
            await Sell(PosSetup.Pay(cash, 10), PosSetup.Pay(card, 11));

            // The 10 counted matches the 10 cash taken, so no approval is needed.
            await sales.CloseShiftAsync(till.Token, till.CashierId, new PosCloseShiftRequest { CashCounted = 10 });
            Assert.Contains("Open your shift", (await Assert.ThrowsAsync<Exception>(() => Sell(PosSetup.Pay(cash, 21)))).Message);
            // Only the one accepted sale issued stock: 10 − 1 = 9.
            Assert.Equal(9m, (await new StockReportRepository(owner).GetStockSummaryAsync(item.ItemId, 1, null)).Single().OnHandQty);
        }

        [Fact]
        public async Task A_cash_difference_over_the_limit_closes_only_with_a_pos_managers_pin()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "VAR", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, _) = await PosSetup.TendersAsync(owner);
            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 1)), Payments = { PosSetup.Pay(cash, 21) } });
            // 11 is counted against the 21 cash taken.
            Task Close(int? approver, string? pin) => sales.CloseShiftAsync(till.Token, till.CashierId, new PosCloseShiftRequest { CashCounted = 11, ApproverUserId = approver, ApproverPin = pin });

            Assert.Contains("needs a manager's approval", (await Assert.ThrowsAsync<Exception>(() => Close(null, null))).Message);
            // The manager's id with the cashier's PIN fails on the PIN. The cashier's own id and
            // PIN fail on the right.
            Assert.Contains("not correct", (await Assert.ThrowsAsync<Exception>(() => Close(till.ManagerId, PosSetup.CashierPin))).Message);
            Assert.Contains("POS Manager right", (await Assert.ThrowsAsync<Exception>(() => Close(till.CashierId, PosSetup.CashierPin))).Message);
            await Close(till.ManagerId, PosSetup.ManagerPin);

            using var cn = new MySqlConnection(owner.ConnectionString);
            // The variance is 11 − 21 = −10, stored with the approving manager. This test's
            // cashier has the one shift.
            Assert.Equal((-10m, till.ManagerId), await cn.QuerySingleAsync<(decimal, int)>(
                "SELECT `CashVariance`, `VarianceApprovedBy` FROM TblPosShift WHERE UserId = @Id", new { Id = till.CashierId }));
        }

        [Fact]
        public async Task A_split_bill_is_paid_check_by_check_once_each_and_nothing_moves_onto_a_paid_check()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "CHK", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var areaId = await new PosSetupRepository(owner).SaveDiningAreaAsync(new PosDiningArea
            {
                BranchId = 1, Name = "Garden " + item.ItemCode, IsActive = true,
                Tables = { new PosTable { Name = "G1", Seats = 4, IsActive = true }, new PosTable { Name = "G2", Seats = 4, IsActive = true } }
            });
            var tables = (await new PosSetupRepository(owner).GetDiningAreasAsync()).Single(a => a.Id == areaId).Tables.Select(t => t.Id).ToList();
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, _) = await PosSetup.TendersAsync(owner);
            var sales = PosSetup.Sales(till.AsCashier());
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            async Task<int> Send(int tableId, params decimal[] qtys)
            {
                // Each quantity becomes its own line, so Send(…, 1, 2) makes lines worth 21 and
                // 42.
                var order = PosSetup.Order(PosOrderMode.TableService, qtys.Select(q => (item, q)).ToArray());
                order.TableId = tableId;
                return (await sales.SendOrderAsync(till.Token, till.CashierId, order)).OrderId;
            }
            Task<PosSettleResult> Pay(int orderId, int check, decimal amount) => sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest
            {
                Order = new PosOrder { Id = orderId, OrderType = PosOrderMode.TableService, SettleCheckNo = check }, Payments = { PosSetup.Pay(cash, amount) }
            });

            var first = await Send(tables[0], 1, 2);
            var lines = (await sales.OpenTableOrderAsync(till.Token, till.CashierId, first))!.Lines;
            // Putting the second line on check 2 leaves the first on check 1: checks of 21 and 42.
            await sales.SetChecksAsync(till.Token, till.CashierId, new PosChecksRequest { OrderId = first, Lines = { new PosLineCheck { LineId = lines[1].Id, CheckNo = 2 } } });
            Assert.Equal(new[] { 21m, 42m }, (await sales.GetBillAsync(till.Token, till.CashierId, first))!.Checks.Select(c => c.TotalAmount));

            // Check 2 is still unpaid, so the order stays open.
            Assert.False((await Pay(first, 1, 21)).OrderClosed);
            Assert.Contains("Check 1 is already paid", (await Assert.ThrowsAsync<Exception>(() => Pay(first, 1, 21))).Message);
            var second = await Send(tables[1], 1);
            // This would move the other table's line onto the first order.
            var move = new PosMoveLinesRequest { OrderId = second, TargetOrderId = first, LineIds = { (await sales.OpenTableOrderAsync(till.Token, till.CashierId, second))!.Lines.Single().Id } };
            Assert.Contains("is paid", (await Assert.ThrowsAsync<Exception>(() => sales.MoveLinesAsync(till.Token, till.CashierId, move))).Message);
            // 42, check 2's amount: the refused move changed nothing.
            Assert.Equal(42m, (await sales.GetBillAsync(till.Token, till.CashierId, first))!.TotalAmount);
            // Paying the last check closes the order.
            Assert.True((await Pay(first, 2, 42)).OrderClosed);
        }

        [Fact]
        public async Task Voiding_a_sent_item_needs_a_pos_managers_pin_and_writes_the_food_off_as_waste()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "VOID", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var areaId = await new PosSetupRepository(owner).SaveDiningAreaAsync(new PosDiningArea
            {
                BranchId = 1, Name = "Hall " + item.ItemCode, IsActive = true, Tables = { new PosTable { Name = "H1", Seats = 2, IsActive = true } }
            });
            var tableId = (await new PosSetupRepository(owner).GetDiningAreasAsync()).Single(a => a.Id == areaId).Tables.Single().Id;
            var voidReason = (await new PosSetupRepository(owner).GetReasonsAsync()).First(r => r.ReasonType == PosReasonType.Void).Id;
            var till = await PosSetup.NewTillAsync(_t, item);

            // No shift is opened here. Sending a table order and voiding a sent line go ahead
            // without one.
            var sales = PosSetup.Sales(till.AsCashier());
            var order = PosSetup.Order(PosOrderMode.TableService, (item, 2));
            order.TableId = tableId;
            var sent = await sales.SendOrderAsync(till.Token, till.CashierId, order);
            var lineId = (await sales.OpenTableOrderAsync(till.Token, till.CashierId, sent.OrderId))!.Lines.Single().Id;
            Task<PosVoidResult> Void(int approver, string pin) => sales.VoidLineAsync(till.Token, till.CashierId, new PosVoidLineRequest
            {
                OrderId = sent.OrderId, LineId = lineId, ReasonId = voidReason, ApproverUserId = approver, ApproverPin = pin
            });

            // A cashier with their own PIN lacks the right. The manager with a wrong PIN is
            // refused.
            Assert.Contains("POS Manager right", (await Assert.ThrowsAsync<Exception>(() => Void(till.CashierId, PosSetup.CashierPin))).Message);
            Assert.Contains("not correct", (await Assert.ThrowsAsync<Exception>(() => Void(till.ManagerId, "0000"))).Message);
            var voided = await Void(till.ManagerId, PosSetup.ManagerPin);

            Assert.NotNull(voided.WasteVchNo);
            // The 2 voided units leave stock as waste: 10 − 2 = 8.
            Assert.Equal(8m, (await new StockReportRepository(owner).GetStockSummaryAsync(item.ItemId, 1, null)).Single().OnHandQty);
            using var cn = new MySqlConnection(owner.ConnectionString);
            var je = (await cn.QueryAsync<(int AccId, decimal Net)>(@"
SELECT j.AccId, SUM(j.DrAmount - j.CrAmount) FROM TblJournalEntry j INNER JOIN TblInventoryUsage u ON u.Id = j.RefTrId
WHERE j.RefType = 'InventoryUsage' AND u.FullVchNo = @No GROUP BY j.AccId", new { No = voided.WasteVchNo })).ToDictionary(r => r.AccId, r => r.Net);
            // Waste is posted at cost, 2 × 12.5 = 25, from inventory to the usage account.
            Assert.Equal((25m, -25m), (je[PosSetup.InventoryUsage], je[StockSetup.Inventory]));
            // The order stays on the table with nothing left to pay.
            Assert.Equal(0m, (await sales.GetFloorAsync(till.Token, till.CashierId)).Areas.Single(a => a.Id == areaId).Tables.Single().Orders.Single().Total);
        }
    }
}
