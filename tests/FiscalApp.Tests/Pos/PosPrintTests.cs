using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    // The library only queues print jobs and hands them to the branch's Print Agent when it polls.
    [Collection("pos")]
    public class PosPrintTests
    {
        private readonly TenantFixture _t;
        public PosPrintTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_sale_queues_its_kitchen_ticket_at_the_station_and_its_receipt_on_the_template_and_the_agent_polls_them()
        {
            var owner = _t.SignIn();
            var item = await PosSetup.NewItemAsync(owner, "PRINT", 20);
            await StockSetup.ReceiveAsync(owner, item, 10, 12.5m);
            var till = await PosSetup.NewTillAsync(_t, item);
            var printing = PosSetup.Printing(owner);
            var tag = item.ItemCode;

            var kitchenPrinter = await printing.SavePrinterAsync(new PosPrinter
            {
                BranchId = 1, Name = "Kitchen " + tag, ConnectionType = PosPrinterConnection.Network, Address = "192.168.1.60", PaperWidthMm = 80, IsActive = true
            });
            var stationId = await printing.SaveStationAsync(new PosKitchenStation { BranchId = 1, Name = "Grill " + tag, PrinterId = kitchenPrinter, Copies = 1, IsActive = true });
            var groupId = await new PosSetupRepository(owner).SavePosGroupAsync(new PosGroup { Name = "Grill " + tag, IsActive = true });
            await new PosSetupRepository(owner).UpdateItemPosFieldsAsync(new PosItemFields { ItemId = item.ItemId, PosGroupId = groupId });
            // The whole list for branch 1 is passed back. The current mappings are read and the
            // new pair appended, so earlier ones are kept.
            await printing.SaveGroupStationsAsync(1, (await printing.GetGroupStationsAsync(1)).Append(new PosGroupStation { PosGroupId = groupId, StationId = stationId }).ToList());
            var templateId = await printing.SaveTemplateAsync(new PosPrintTemplate
            {
                PrintType = PosPrintType.Receipt, Name = "Receipt " + tag, HtmlContent = printing.GetDefaultTemplateHtml(PosPrintType.Receipt), PaperWidthMm = 80
            }, _t.Login.TenantAppUserId);
            var terminals = new PosTerminalRepository(owner);
            var terminal = (await terminals.GetTerminalAsync(till.TerminalId))!;
            // The receipt prints on this template in 2 copies, as checked below.
            terminal.PrintSettings = new List<PosTerminalPrint> { new() { PrintType = PosPrintType.Receipt, TemplateId = templateId, Copies = 2 } };
            await terminals.SaveTerminalAsync(terminal);

            var sales = PosSetup.Sales(till.AsCashier());
            var (cash, _) = await PosSetup.TendersAsync(owner);
            await sales.OpenShiftAsync(till.Token, till.CashierId, new PosOpenShiftRequest());
            var sale = await sales.SettleAsync(till.Token, till.CashierId, new PosSettleRequest { Order = PosSetup.Order(PosOrderMode.QuickService, (item, 1)), Payments = { PosSetup.Pay(cash, 21) } });
            Assert.True(sale.ReceiptQueued);
            Assert.Null(sale.PrintWarning);

            // Other tests queue jobs on the same branch, so only jobs for this test's two printers
            // are kept.
            var jobs = (await printing.GetJobsAsync(1, 200)).Where(j => j.PrinterId == kitchenPrinter || j.PrinterId == till.PrinterId).ToList();
            var ticket = jobs.Single(j => j.PrinterId == kitchenPrinter);
            // The kitchen ticket goes to the station's printer, refers to the order and is round 1
            // of its sends.
            Assert.Equal((PosPrintType.Kitchen, stationId, "PosOrder", sale.OrderId, 1), (ticket.PrintType, ticket.StationId!.Value, ticket.RefType, ticket.RefId, ticket.KotRound!.Value));
            var receipt = jobs.Single(j => j.PrinterId == till.PrinterId);
            // The cash receipt is set to open the drawer and refers to the sale by its voucher
            // number.
            Assert.Equal((PosPrintType.Receipt, templateId, 2, true, sale.FullVchNo), (receipt.PrintType, receipt.TemplateId!.Value, receipt.Copies, receipt.OpenDrawer, receipt.RefText));

            // the branch's Print Agent pairs, says hello and polls: it is handed both jobs and the branch's printers
            var agent = await printing.PairAgentAsync(new PosAgentPairRequest { BranchId = 1, DeviceName = "Back office PC " + tag }, _t.Login.TenantAppUserId);
            var (deviceId, branchId, branchName) = await printing.ResolveAgentAsync(agent.AgentToken, new PosAgentHello { AppVersion = "2.1" });
            Assert.Equal(agent.DeviceId, deviceId);
            var poll = await printing.PollAsync(deviceId, branchId, branchName);
            // The poll hands the ticket before the receipt.
            Assert.Equal(new[] { ticket.Id, receipt.Id }, poll.Jobs.Where(j => j.PrinterId == kitchenPrinter || j.PrinterId == till.PrinterId).Select(j => j.JobId));
            Assert.Contains(poll.Printers, p => p.Id == kitchenPrinter && p.Address == "192.168.1.60");

            // it fetches the receipt as ESC/POS: initialise, kick the drawer, then the template rendered (Chromium) as raster images
            var escPos = Convert.FromBase64String((await printing.GetJobDataAsync(deviceId, branchId, receipt.Id, 240)).DataBase64);
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x70 }, escPos[..4]);
            // 72 and 0 are the low and high bytes of the row width in bytes: 72 × 8 = 576 dots.
            Assert.True(escPos.AsSpan().IndexOf(new byte[] { 0x1D, 0x76, 0x30, 0x00, 72, 0 }) > 0);   // GS v 0, 576 dots wide

            // a printer the agent cannot reach shows on the till
            await printing.ReportPrintersAsync(branchId, new List<PosAgentPrinterCheck> { new() { PrinterId = kitchenPrinter, Ok = false, Error = "Paper out" } });
            var status = await sales.GetPrintStatusAsync(till.Token, till.CashierId);
            Assert.True(status.AgentOnline && status.HasReceiptPrinter);
            Assert.Equal("Paper out", status.Printers.Single(p => p.PrinterId == kitchenPrinter).Problem);
            // The version sent in the hello is kept on the agent's record.
            Assert.Equal("2.1", (await printing.GetAgentsAsync()).Single(a => a.Id == deviceId).AppVersion);
        }
    }
}
