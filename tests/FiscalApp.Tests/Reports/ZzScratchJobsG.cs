using System.Collections;
using System.Reflection;
using FiscalApp.Lib.Repositories.DashBoardRepo;
using FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo;
using FiscalApp.Lib.Repositories.ReportRepo.GroupReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.InventoryReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.MasterReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.MonitorRepo;
using FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ProductionReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceiptPaymentRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.SalesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.TaxReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.VendorReportRepo;
using FiscalApp.Tests.Finance;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;
using Xunit.Abstractions;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class ZzScratchJobsG
    {
        private readonly TenantFixture _t;
        private readonly ITestOutputHelper _out;
        public ZzScratchJobsG(TenantFixture t, ITestOutputHelper o) { _t = t; _out = o; }

        private static object? Arg(Type t, string name)
        {
            if (t == typeof(List<int>)) return new List<int> { 1 };
            if (t == typeof(int) || t == typeof(int?)) return name.Contains("days", StringComparison.OrdinalIgnoreCase) ? 30 : name.Contains("year", StringComparison.OrdinalIgnoreCase) ? DateTime.Today.Year : name.Contains("Offset") ? 240 : 1;
            if (t == typeof(long)) return 1L;
            if (t == typeof(bool)) return true;
            if (t == typeof(char)) return 'C';
            if (t == typeof(string)) return "x";
            if (t == typeof(DateTime) || t == typeof(DateTime?)) return name.StartsWith("from", StringComparison.OrdinalIgnoreCase) ? DateTime.Today.AddYears(-1) : DateTime.Today.AddDays(1);
            if (t.IsEnum) return Enum.GetValues(t).GetValue(0);
            if (t.IsClass && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var o = Activator.CreateInstance(t)!;
                foreach (var p in t.GetProperties().Where(p => p.CanWrite))
                {
                    var pt = p.PropertyType;
                    if (pt == typeof(DateTime) || pt == typeof(DateTime?))
                        p.SetValue(o, p.Name.StartsWith("From") || p.Name.StartsWith("Start") ? DateTime.Today.AddYears(-1) : DateTime.Today.AddDays(1));
                    else if (pt == typeof(List<int>)) p.SetValue(o, new List<int> { 1 });
                    else if ((pt == typeof(int)) && (p.Name.Contains("Interval") || p.Name.Contains("Days") || p.Name.Contains("Top") || p.Name.Contains("Limit") || p.Name.Contains("Size"))) p.SetValue(o, 30);
                    else if (pt == typeof(int) && p.Name == "Year") p.SetValue(o, DateTime.Today.Year);
                    else if (pt == typeof(string) && p.GetValue(o) == null) p.SetValue(o, "");
                }
                return o;
            }
            return null;
        }

        private async Task Call(object repo)
        {
            foreach (var m in repo.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                         .Concat(repo.GetType().BaseType!.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                         .Where(m => typeof(Task).IsAssignableFrom(m.ReturnType)))
            {
                if (m.Name.StartsWith("Save") || m.Name.StartsWith("Delete") || m.Name.StartsWith("Touch") || m.Name.StartsWith("Set") || m.Name.StartsWith("Claim")) continue;
                var ps = m.GetParameters();
                var enumP = ps.FirstOrDefault(p => p.ParameterType.IsEnum);
                var values = enumP == null ? new object?[] { null } : Enum.GetValues(enumP.ParameterType).Cast<object?>().ToArray();
                var variants = new List<(object? v, Action<object?[]>? tweak, string label)>();
                foreach (var v in values) variants.Add((v, null, ""));
                foreach (var (p, i) in ps.Select((p, i) => (p, i)))
                {
                    if (p.ParameterType == typeof(bool)) variants.Add((values[0], a => a[i] = false, p.Name + "=false"));
                    var pt = p.ParameterType;
                    if (!pt.IsClass || pt == typeof(string) || pt.IsGenericType) continue;
                    foreach (var prop in pt.GetProperties().Where(x => x.CanWrite))
                    {
                        var t = prop.PropertyType; var u = Nullable.GetUnderlyingType(t) ?? t;
                        if (u.IsEnum) foreach (var ev in Enum.GetValues(u)) { var e = ev; variants.Add((values[0], a => prop.SetValue(a[i], e), prop.Name + "=" + e)); }
                        else if (u == typeof(bool)) variants.Add((values[0], a => prop.SetValue(a[i], !(bool)(prop.GetValue(a[i]) ?? false)), prop.Name + "!"));
                        else if (t == typeof(int?) || t == typeof(long?)) variants.Add((values[0], a => prop.SetValue(a[i], Convert.ChangeType(1, u)), prop.Name + "=1"));
                        else if (t == typeof(string)) variants.Add((values[0], a => prop.SetValue(a[i], "x"), prop.Name + "=x"));
                    }
                }
                foreach (var (v, tweak, label) in variants)
                {
                    var args = ps.Select(p => p == enumP ? v : Arg(p.ParameterType, p.Name!)).ToArray();
                    tweak?.Invoke(args);
                    try
                    {
                        var task = (Task)m.Invoke(repo, args)!;
                        await task;
                        var res = task.GetType().GetProperty("Result")?.GetValue(task);
                        var n = res is ICollection c ? c.Count.ToString() : res?.GetType().Name ?? "null";
                        _out.WriteLine($"OK   {repo.GetType().Name}.{m.Name}({v} {label}) -> {n}");
                    }
                    catch (Exception e)
                    {
                        var ex = e is TargetInvocationException ti ? ti.InnerException! : e;
                        _out.WriteLine($"FAIL {repo.GetType().Name}.{m.Name}({v} {label}): {ex.GetType().Name}: {ex.Message.Split('\n')[0]}");
                    }
                }
            }
        }

        [Fact]
        public async Task Smoke()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "SMK");
            await StockSetup.ReceiveAsync(ctx, item, 50, 10, DateTime.Today.AddDays(-40));
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Smoke customer");
            var inv = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, customerId, 40, (inv, 40))));
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(SalesSetup.ReturnOf(ctx, inv, 1)));
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, 5, 8);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            await FinanceSetup.ExpenseAsync(ctx, DateTime.Today, FinanceSetup.Rent, StockSetup.Cash, 100, 5);
            var rec = new ReceivablesReportRepository(ctx);
            var pay = new PayablesReportRepository(ctx);
            var repos = new object[]
            {
                rec, pay, new ClientReportRepository(ctx), new GroupReportRepository(ctx, rec, pay), new SalesReportRepository(ctx), new TaxReportRepository(ctx),
                new InventoryReportRepository(ctx), new StockReportRepository(ctx), new ProductionReportRepository(ctx), new ReceiptPaymentRepository(ctx),
                new MasterReportRepository(ctx), new DashboardRepository(ctx, rec, pay), new AnalysisRepository(ctx, rec), new AnalysisEmailScheduleRepository(ctx), new MonitorRepository(ctx)
            };
            foreach (var r in repos) await Call(r);
            var mon = new MonitorRepository(ctx);
            foreach (var g in await mon.GetAlertsAsync(new FiscalApp.Models.ReportModels.MonitorAlertSettings(), new List<int> { 1 }, new List<int> { 1 }))
                _out.WriteLine($"ALERT {g.Key} {g.Count} {g.Amount} note={g.Note}");
            var sum = await mon.GetSummaryAsync(new List<int> { 1 }, 240);
            _out.WriteLine($"SUMMARY {System.Text.Json.JsonSerializer.Serialize(sum)}");
        }
    }
}
