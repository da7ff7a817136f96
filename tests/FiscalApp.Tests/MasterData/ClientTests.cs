/*
 * Tests the client repository against a tenant database. The first test takes a customer and a
 * vendor of one name through add, read, listing, paging, update, statements, adding from a van,
 * deactivation and delete. The second test checks that names and codes are unique per type, that
 * new codes continue the latest series and that a taxable client needs a tax template. Both tests
 * build their prerequisites through two internal static helpers, CityAsync and NewClientAsync,
 * which MasterDataRightsTests also calls. Because other tests may add rows to the same tenant,
 * assertions match rows by id or name rather than by counting every row.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    /// <summary>
    /// Classes in one xUnit collection do not run in parallel with each other, so these tests do
    /// not overlap with the other "tenant" test classes.
    /// </summary>
    [Collection("tenant")]
    public class ClientTests
    {
        private readonly TenantFixture _t;
        public ClientTests(TenantFixture t) => _t = t;

        // A city of its own for the clients of these tests.
        internal static async Task<int> CityAsync(TenantContext ctx)
        {
            var cities = new CityRepository(ctx);
            var city = (await cities.GetAllAsync()).FirstOrDefault(c => c.Name == "Ras Al Khaimah");
            if (city != null) return city.Id;
            var regions = new RegionRepository(ctx);
            await regions.AddAsync(new Region { CountryId = 784, Name = "Ras Al Khaimah Emirate", SubdivisionCode = "RAK" });
            await cities.AddAsync(new City { RegionId = (await regions.GetAllAsync()).Single(r => r.Name == "Ras Al Khaimah Emirate").Id, Name = "Ras Al Khaimah" });
            return (await cities.GetAllAsync()).Single(c => c.Name == "Ras Al Khaimah").Id;
        }

        /// <summary>
        /// A type code of 'C' gets client type 1 and any other character gets 12. A null code
        /// leaves the repository to assign one, as the second test shows. AuthenticatedUserId must
        /// be set, because .Value on a null int? throws InvalidOperationException. The returned
        /// object is the one that was passed to AddAsync, so callers read its Id and ClientCode
        /// from it.
        /// </summary>
        internal static async Task<Client> NewClientAsync(TenantContext ctx, char typeCode, string name, int currencyId = 5, string? code = null)
        {
            var client = new Client
            {
                TypeCode = typeCode, ClientTypeId = typeCode == 'C' ? 1 : 12, ClientName = name, ClientCode = code, CountryId = 784, CityId = await CityAsync(ctx),
                CurrencyId = currencyId, AllowCashInvoice = true, AllowCreditInvoice = true, IsActive = true, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            Assert.True(await new ClientRepository(ctx).AddAsync(client));
            return client;
        }

        [Fact]
        public async Task A_customer_and_a_vendor_of_one_name_are_added_found_edited_stated_and_removed()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var clients = new ClientRepository(ctx);
            // The code is requested with a lowercase 'c'. The customer read back later must carry
            // exactly this code, so the lowercase type is accepted and this is the code AddAsync
            // assigns when ClientCode is left null.
            var next = await clients.GetNextClientCodeAsync('c');

            // The name and the VAT number are padded with spaces, and the pay term is 0. This
            // shows below that text is trimmed and that a zero pay term is stored as null.
            var customer = new Client
            {
                TypeCode = 'C', ClientTypeId = 6, ClientName = " Al Noor Trading ", CountryId = 784, CityId = await CityAsync(ctx), CurrencyId = 5,
                IsTaxable = true, TaxId = MasterSetup.Vat5, VatRegNo = " 100200300400003 ", CreditLimit = 5000, DefaultPayTermId = 0,
                AllowCashInvoice = true, AllowCreditInvoice = true, IsActive = true, UserIdAdd = user
            };
            Assert.True(await clients.AddAsync(customer));
            // The vendor has the customer's trimmed name and is still accepted, because uniqueness
            // is checked per type.
            var vendor = await NewClientAsync(ctx, 'V', "Al Noor Trading");

            var read = await clients.GetByIdAsync(customer.Id);
            Assert.Equal((next, "Al Noor Trading", "100200300400003", "Ras Al Khaimah", (int?)null), (read.ClientCode, read.ClientName, read.VatRegNo, read.CityName, read.DefaultPayTermId));
            Assert.Contains(await clients.GetByTypeAsync('V'), c => c.Id == vendor.Id);
            Assert.DoesNotContain(await clients.GetByTypeAsync('V'), c => c.Id == customer.Id);
            // The lowercase filter "al noor" matches the trimmed name, so paging search ignores
            // case. The vendor is left out of the 'C' page, which gives a TotalCount of 1.
            var page = await clients.GetPageByTypeAsync('C', "al noor", 0, 20);
            Assert.Equal((1, customer.Id), (page.TotalCount, Assert.Single(page.Items).Id));
            // The position is zero-based within the same type and filter that GetPageByTypeAsync
            // uses.
            Assert.Equal(0, await clients.GetPagePositionByTypeAsync('C', customer.Id, "al noor"));

            read.PhoneNo = "+971 7 222 3333";
            read.UserIdModify = user;
            Assert.True(await clients.UpdateAsync(read));
            // SearchClientAsync takes the type as a string and a result limit, and it returns the
            // phone number saved by UpdateAsync.
            Assert.Equal("+971 7 222 3333", Assert.Single(await clients.SearchClientAsync("C", "Noor", 10)).PhoneNo);

            var statement = await clients.GetCustomerStatementAsync(customer.Id);
            // A customer with no documents gets a statement whose total is 0 and which has no open
            // items, rather than no statement at all.
            Assert.Equal((next, 0m), (statement.CustomerCode, statement.TotalOutstanding));
            Assert.Empty(statement.OpenItems);
            Assert.Equal("Al Noor Trading", (await clients.GetVendorStatementAsync(vendor.Id)).VendorName);

            // The request supplies only a name, contact details and a location. The repository
            // returns the new id and fills in type 'C', currency 5 and a code starting with
            // "VAN-".
            int fromVan = await clients.AddFromVanAsync(new AddClientFromVanRequest
            {
                ClientName = "Nakheel Corner Grocery", PhoneNo = "+971 50 333 4444", BillAddress = "Al Nakheel", LocationLat = 25.79m, LocationLng = 55.94m, LocationAccuracy = 12, UserIdAdd = user
            });
            var vanCustomer = await clients.GetByIdAsync(fromVan);
            Assert.Equal(('C', 5, 25.79m), (vanCustomer.TypeCode, vanCustomer.CurrencyId, vanCustomer.LocationLat));
            Assert.StartsWith("VAN-", vanCustomer.ClientCode);

            // Once deactivated, the client is left out of both SearchClientAsync and
            // GetActiveAsync, yet DeleteAsync still removes it.
            Assert.True(await clients.ToggleStatusAsync(customer.Id, false));
            Assert.Empty(await clients.SearchClientAsync("C", "Noor", 10));
            Assert.DoesNotContain(await clients.GetActiveAsync(), c => c.Id == customer.Id);
            Assert.True(await clients.DeleteAsync(customer.Id));
            Assert.True(await clients.DeleteAsync(vendor.Id));
        }

        [Fact]
        public async Task Client_names_and_codes_are_unique_per_type_and_new_codes_continue_the_latest_series()
        {
            var ctx = _t.SignIn();
            var clients = new ClientRepository(ctx);
            // An explicit code seeds the vendor series: "SUP-0099" makes the next code "SUP-0100",
            // which keeps the prefix and the four-digit width.
            await NewClientAsync(ctx, 'V', "Gulf Steel Supplies", code: "SUP-0099");
            Assert.Equal("SUP-0100", await clients.GetNextClientCodeAsync('V'));
            Assert.Equal("SUP-0100", (await NewClientAsync(ctx, 'V', "Gulf Cement Supplies")).ClientCode);

            // A second vendor with the same name is refused with a message containing "already in
            // use", and the line after shows that an explicit code is refused the same way.
            var sameName = await Assert.ThrowsAsync<InvalidOperationException>(() => NewClientAsync(ctx, 'V', "Gulf Steel Supplies"));
            Assert.Contains("already in use", sameName.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => NewClientAsync(ctx, 'V', "Gulf Glass Supplies", code: "SUP-0099"));
            Assert.Equal("SUP-0099", (await NewClientAsync(ctx, 'C', "Gulf Steel Supplies", code: "SUP-0099")).ClientCode);   // customers keep their own series

            // IsTaxable is true but TaxId is not set, so AddAsync must throw with this exact
            // message.
            var noTax = new Client
            {
                TypeCode = 'C', ClientTypeId = 1, ClientName = "Taxable without a tax", CountryId = 784, CityId = await CityAsync(ctx), CurrencyId = 5,
                IsTaxable = true, IsActive = true, UserIdAdd = _t.Login.TenantAppUserId
            };
            Assert.Equal("Tax Template is required.", (await Assert.ThrowsAsync<InvalidOperationException>(() => clients.AddAsync(noTax))).Message);
        }
    }
}
