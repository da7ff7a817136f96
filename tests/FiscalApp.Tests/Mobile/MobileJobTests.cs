/*
 * Drives the owner's phone and the counter PCs through the library the way their hosts call it.
 * The steps are: pairing a phone with a one-time code and a PIN, the phone's dashboard figures for
 * chosen branches, pairing a counter to a branch with PIN sign-in there, and a counter sale with a
 * partial return. Tests share the "mobile" collection's tenant, so each one creates its own item,
 * customer, branch or device under a distinct name and finds it by that name. The device token
 * from pairing is what later sign-ins present, together with the company id and secret code, to
 * the master repository.
 */
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.CounterRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MobileRepo;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CounterModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.MobileModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Tests.MasterData;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Mobile
{
    // The owner's phone app and the counter PCs, as their hosts call the library: pairing, PIN sign-in,
    // the phone's dashboard, and selling and taking returns at a counter.
    [Collection("mobile")]
    public class MobileJobTests
    {
        private readonly TenantFixture _t;
        public MobileJobTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_phone_pairs_once_with_a_one_time_code_and_a_pin_then_signs_in_by_pin_until_it_is_unpaired()
        {
            var ctx = _t.SignIn();
            var owner = _t.Login.TenantAppUserId;
            var devices = new MobileDeviceRepository(ctx);
            // The code is issued for the owner and by the owner, and it starts with the company id
            // and a dash.
            var code = await devices.CreatePairCodeAsync(_t.CompanyId, owner, owner);
            Assert.StartsWith(_t.CompanyId + "-", code.Code);

            var paired = await _t.Master.PairMobileDeviceAsync(new MobilePairRequest { PairCode = code.Code, Pin = MobileSetup.OwnerPin, DeviceName = "Owner's phone", AppVersion = "2.4.0" });
            Assert.Equal((owner, _t.CompanyId), (paired.Login.TenantAppUserId, paired.Login.CompanyId));
            // The same code used a second time is refused, even with another PIN and device name.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                _t.Master.PairMobileDeviceAsync(new MobilePairRequest { PairCode = code.Code, Pin = "1111", DeviceName = "Second phone" }));
            var device = (await devices.GetDevicesAsync(owner)).Single(d => d.Id == paired.DeviceId);
            Assert.Equal(("Owner's phone", "2.4.0"), (device.DeviceName, device.AppVersion));

            // Besides the PIN, sign-in needs the company id, the secret code and the device token.
            var login = await _t.Master.AuthenticateMobilePinAsync(_t.CompanyId, _t.SecretCode, paired.DeviceToken, new MobilePinLoginRequest { Pin = MobileSetup.OwnerPin });
            Assert.Equal((owner, paired.DeviceId), (login.Login.TenantAppUserId, login.DeviceId));
            Assert.True(await devices.IsDeviceActiveAsync(paired.DeviceToken, owner));

            // After unpairing, the token is inactive and PIN sign-in raises
            // MobileDeviceGoneException rather than a plain refusal.
            await devices.UnpairAsync(paired.DeviceId, owner);
            Assert.False(await devices.IsDeviceActiveAsync(paired.DeviceToken, owner));
            await Assert.ThrowsAsync<MobileDeviceGoneException>(() =>
                _t.Master.AuthenticateMobilePinAsync(_t.CompanyId, _t.SecretCode, paired.DeviceToken, new MobilePinLoginRequest { Pin = MobileSetup.OwnerPin }));
        }

        [Fact]
        public async Task The_owners_phone_shows_the_company_and_the_receivables_cash_and_stock_value_of_the_branches_asked_for()
        {
            var ctx = _t.SignIn();
            var regions = new RegionRepository(ctx);
            await regions.AddAsync(new Region { CountryId = 784, Name = "Sharjah" });
            var branches = new BranchRepository(ctx);
            // A new region and branch give the dashboard a second branch to filter on, beside
            // branch 1.
            Assert.True(await branches.AddAsync(new Branch { RegionId = (await regions.GetAllAsync()).Single(r => r.Name == "Sharjah").Id, Code = "BR-SHJ", Name = "Sharjah Branch", Address = "Al Wahda Street" }));
            var branch = (await branches.GetAllAsync()).Single(b => b.Code == "BR-SHJ").Id;
            var warehouses = new WarehouseRepository(ctx);
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = branch, Code = "WH-SHJ", Name = "Sharjah Store" }));
            var store = (await warehouses.GetAllAsync()).Single(w => w.Code == "WH-SHJ").Id;
            var item = await StockSetup.NewItemAsync(ctx, "OWNER");
            // Stock in is 10 units at 12.5. The invoice below sells 4 at 20 from the same branch
            // and warehouse.
            await MasterSetup.StockInAsync(ctx, item, branch, store, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Sharjah customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 4, 20);
            (invoice.BranchId, invoice.WarehouseId) = (branch, store);
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            // The receipt of 50 is allocated to that invoice.
            var receipt = SalesSetup.Receipt(ctx, customerId, 50, (invoice, 50));
            receipt.BranchId = branch;
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(receipt));
            var mobile = new MobileRepository(ctx);

            // The branch ids passed decide which branches the profile lists, here both.
            var profile = await mobile.GetProfileAsync(_t.Login.TenantAppUserId, new List<int> { 1, branch });
            Assert.Equal(("Gulf Trading LLC", "AED", 2), (profile.CompanyName, profile.CurrencyCode, profile.DecimalPlaces));
            Assert.Equal(new[] { "Dubai Branch", "Sharjah Branch" }, profile.Branches.Select(b => b.Name));
            var receivables = await mobile.GetPartiesAsync(true, new List<int> { branch }, DateTime.Today, 5);
            // 34 outstanding is the invoice total less the 50 received, so the invoice came to 84.
            // It is one document, with nothing overdue as of today.
            Assert.Equal((34m, 1, 0m), (receivables.Total, receivables.DocumentCount, receivables.Overdue));
            // The only customer holds the whole total, hence 100 percent.
            Assert.Equal((customerId, 34m, 100m), (receivables.TopParties.Single().Id, receivables.TopParties.Single().Amount, receivables.TopParties.Single().SharePercent));
            Assert.Equal(34m, receivables.Aging.Single(a => a.Key == "current").Amount);
            var cash = await mobile.GetCashBankAsync(new List<int> { branch }, DateTime.Today, 7);
            // The 50 received sits in the cash account, not a bank account.
            Assert.Equal((StockSetup.Cash, 50m, false), (cash.Accounts.Single().AccId, cash.Accounts.Single().Balance, cash.Accounts.Single().IsBank));
            Assert.Equal(50m, cash.Total);
            // 75 is the 6 units left (10 in, 4 sold) at 12.5 each.
            Assert.Equal((75m, 1), await mobile.GetStockValueAsync(new List<int> { store }));
            // Of the warehouse ids given, only the one in the asked branch comes back; id 1 is
            // dropped.
            Assert.Equal(new[] { store }, await mobile.GetWarehouseIdsOfBranchesAsync(new List<int> { 1, store }, new List<int> { branch }));
        }

        [Fact]
        public async Task A_counter_pc_is_paired_to_a_branch_and_a_user_with_a_pin_signs_in_on_it_until_it_is_paired_again()
        {
            var ctx = _t.SignIn();
            var owner = _t.Login.TenantAppUserId;
            var counters = new CounterRepository(ctx);
            // The owner pairs the PC to branch 1, and the pairing reports that branch's name.
            var pair = await counters.PairDeviceAsync(owner, new CounterPairRequest { BranchId = 1, DeviceName = "Front desk PC", AppVersion = "1.2" });
            Assert.Equal("Dubai Branch", pair.BranchName);
            // A PIN containing a letter is rejected, while an all-digit PIN is accepted next.
            await Assert.ThrowsAsync<InvalidOperationException>(() => counters.SetPinAsync(owner, "12a4"));
            await counters.SetPinAsync(owner, "1357");
            Assert.True(await counters.HasPinAsync(owner));

            var info = await _t.Master.GetCounterDeviceInfoAsync(_t.CompanyId, _t.SecretCode, pair.DeviceToken);
            Assert.Equal(("Dubai Branch", "Gulf Trading LLC"), (info.BranchName, info.CompanyName));
            Assert.Contains(owner, info.Users.Select(u => u.UserId));
            var login = await _t.Master.AuthenticateCounterUserAsync(_t.CompanyId, _t.SecretCode, pair.DeviceToken, new PosPinLoginRequest { UserId = owner, Pin = "1357" });
            Assert.Equal((owner, _t.CompanyId), (login.TenantAppUserId, login.CompanyId));

            // ReplaceToken pairs the PC again and retires the old token, which then fails even for
            // device info.
            var again = await counters.PairDeviceAsync(owner, new CounterPairRequest { BranchId = 1, DeviceName = "Front desk PC", ReplaceToken = pair.DeviceToken });
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _t.Master.GetCounterDeviceInfoAsync(_t.CompanyId, _t.SecretCode, pair.DeviceToken));
            // Unpairing the new token blocks PIN sign-in with it as well.
            await counters.UnpairDeviceAsync(owner, again.DeviceToken);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                _t.Master.AuthenticateCounterUserAsync(_t.CompanyId, _t.SecretCode, again.DeviceToken, new PosPinLoginRequest { UserId = owner, Pin = "1357" }));
        }

        [Fact]
        public async Task A_counter_sells_from_the_branch_stock_and_takes_part_of_it_back_through_a_credit_note_built_from_the_invoice()
        {
            var ctx = _t.SignIn();
            var owner = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "COUNTER");
            // 10 units are received at 12.5, and the counter's stock for branch 1 shows those 10.
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Counter customer");
            var counters = new CounterRepository(ctx);
            Assert.Contains(item.ItemId, (await counters.GetSellableItemsAsync()).Select(i => i.ItemId));
            Assert.Contains(customerId, (await counters.GetCustomersAsync()).Select(c => c.Id));
            Assert.Equal(10m, (await counters.GetStockAsync(1)).Single(s => s.ItemId == item.ItemId).Qty);

            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 3, 20);
            (invoice.InvoiceMode, invoice.PayModeId, invoice.PayTermId, invoice.MasAccId) = (InvoiceMode.Cash, 1, null, await counters.GetPayModeAccountAsync(1));
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            Assert.Contains(invoice.Id, (await counters.GetUserInvoicesAsync(owner, DateTime.Today)).Select(r => r.Id));
            // 3 units at 20 come to 60, and 63 with tax.
            Assert.Equal(63m, (await counters.GetBranchInvoicesAsync(1, DateTime.Today, owner)).Single(r => r.Id == invoice.Id).TotalAmountWithTax);

            // The source invoice is found by branch and full voucher number.
            var source = (await counters.FindReturnSourceAsync(1, invoice.FullVchNo))!;
            var line = Assert.Single(source.Lines);
            var back = new CounterReturnRequest
            {
                InvoiceId = source.InvoiceId, BranchId = 1, WarehouseId = 1, Reason = "Damaged",
                Lines = new List<CounterReturnPick> { new() { InvoiceDetailId = line.InvoiceDetailId, Qty = 1 } }
            };
            var note = await counters.BuildCreditNoteAsync(back, owner);
            // The note is tied to the invoice, for 1 unit, and returns that unit to stock.
            Assert.Equal((invoice.Id, 1m, true), (note.SourceInvoiceId, note.Details.Single().Qty, note.Details.Single().ReturnToStock));
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(note));

            // 10 received, 3 sold and 1 returned leaves 8.
            Assert.Equal(8m, (await counters.GetStockAsync(1)).Single(s => s.ItemId == item.ItemId).Qty);
            Assert.Equal(1m, (await counters.GetReturnSourceAsync(invoice.Id))!.Lines.Single().ReturnedQty);
            back.Lines[0].Qty = 3;
            // Of the 3 sold, 1 is already returned, so asking to return 3 more fails with "Only
            // 2".
            Assert.Contains("Only 2", (await Assert.ThrowsAsync<InvalidOperationException>(() => counters.BuildCreditNoteAsync(back, owner))).Message);
        }
    }
}
