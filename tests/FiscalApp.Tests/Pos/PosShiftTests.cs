/*
 * Runs one POS shift from opening float to close and checks its X report, its stored close and the
 * net ledger effect. The test opens the shift with a float, moves cash in and out, and settles one
 * cash sale and one card sale. It reads the X report while the shift is open, then closes with a
 * count that is 2 short. It then sums every journal line tied to the shift, its cash movements and
 * its invoices per account, and checks that one shift report print job exists.
 */
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    [Collection("pos")]
    public class PosShiftTests
    {
        private readonly TenantFixture _t;
        public PosShiftTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_shift_float_cash_moves_and_sales_give_its_x_figures_and_its_close_returns_the_count_to_the_safe()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "SHIFT", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);
            var (cash, card) = await PosSetup.TendersAsync(owner);

            var sales = PosSetup.Sales(till.AsCashier());
            // Opens with a float of 200; the float counts toward the cash expected in the drawer.
            var shift = await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest { OpeningFloat = 200 });
            await sales.CashMovementAsync(till.Token, till.CashierId, new PosCashMovementRequest { MovementType = PosCashMovementType.In, Amount = 50, ContraAccId = 23, Note = "Change top-up" });
            await sales.CashMovementAsync(till.Token, till.CashierId, new PosCashMovementRequest { MovementType = PosCashMovementType.Out, Amount = 30, ContraAccId = 93, Note = "Stationery" });
            // Two units at 20 plus 5% VAT is 42, paid in cash; the next sale of one unit is 21,
            // paid by card.
            await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 2)), Payments = { PosSetup.Pay(cash, 42) } });
            await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 1)), Payments = { PosSetup.Pay(card, 21) } });

            var x = (await sales.GetShiftReportAsync(till.Token, till.CashierId))!;
            // Tax is 2 on the cash sale plus 1 on the card sale, which gives 3.
            Assert.Equal((2, 63m, 3m), (x.BillCount, x.SalesTotal, x.TaxTotal));
            // Expected cash is 200 float + 50 in − 30 out + 42 cash sales = 262; the 21 card sale
            // is left out.
            Assert.Equal((42m, 50m, 30m, 262m), (x.CashSales, x.CashIn, x.CashOut, x.ExpectedCash));
            // The tender totals are compared in order, cash first and card second.
            Assert.Equal(new[] { 42m, 21m }, x.Tenders.Select(t => t.Amount));

            // A count of 260 against an expected 262 gives a variance of −2, within the variance
            // approval limit of 5 that PosSetup saved.
            var z = await sales.CloseShiftAsync(till.Token, till.CashierId, new PosCloseShiftRequest { CashCounted = 260 });
            Assert.Equal(262m, z.ExpectedCash);
            Assert.True(await sales.PrintShiftReportAsync(till.Token, till.CashierId, new PosPrintShiftRequest { ShiftId = shift.Id }));

            using var cn = new MySqlConnection(owner.ConnectionString);
            // Once closed, the shift row stores status 2 along with the count and the signed
            // variance.
            Assert.Equal((2, 260m, -2m), await cn.QuerySingleAsync<(int, decimal, decimal)>(
                "SELECT `Status`, `CashCounted`, `CashVariance` FROM TblPosShift WHERE Id = @Id", new { shift.Id }));
            // the drawer ends empty: what came in was handed to the safe, the shortfall to the cash difference account
            var net = (await cn.QueryAsync<(int AccId, decimal Net)>(@"
SELECT AccId, SUM(DrAmount - CrAmount) FROM TblJournalEntry
WHERE (RefType = 'PosShift' AND RefTrId = @Id)
   OR (RefType = 'PosCashMovement' AND RefTrId IN (SELECT Id FROM TblPosCashMovement WHERE ShiftId = @Id))
   OR (RefType = 'Invoice' AND RefTrId IN (SELECT Id FROM TblInvoiceMaster WHERE PosShiftId = @Id))
GROUP BY AccId", new { shift.Id })).ToDictionary(r => r.AccId, r => r.Net);
            // Cash nets to zero: the 262 in the drawer is matched by 260 credited out and 2
            // credited as shortfall.
            Assert.Equal(0m, net[PosSetup.Cash]);
            // The safe's net of 60 equals the 260 counted less the 200 float.
            Assert.Equal(60m, net[PosSetup.Safe]);
            Assert.Equal(2m, net[PosSetup.CashDifference]);
            Assert.Equal(21m, net[PosSetup.CardClearing]);
            // Printing the Z report must queue exactly one job on the till's receipt printer.
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblPosPrintJob WHERE RefType = 'PosShift' AND RefId = @Id AND PrinterId = @P", new { shift.Id, P = till.PrinterId }));
        }
    }
}
