using EInvoiceStandIn;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Lib.Services.UaeAsp;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace FiscalApp.Tests.EInvoicing
{
    // A Saudi company of its own (ZATCA), registered in Riyadh with a VAT number.
    public sealed class SaudiCompanyFixture : TenantFixture
    {
        public const string Vat = "310123456700003", RegName = "Riyadh Trading Co";

        protected override Company NewCompany() => new()
        {
            CompanyName = RegName, Email = OwnerEmail, MasterPassword = OwnerPassword, CountryId = EInvoiceSetup.SaudiArabia,
            Address = "King Fahd Road, Riyadh", CompanyVatRegNumber = Vat, CompanyRegName = RegName, CompanyRegNumber = "1010123456",
            BusinessType = "trading"
        };

        /// <summary>
        /// The company's address comes from the setup wizard's steps, not from NewCompany.
        /// </summary>
        protected override Task CompleteSetupAsync(TenantSetupOptions options) =>
            EInvoiceSetup.AddressAsync(this, options, "Riyadh", "Riyadh", "King Fahd Road", "Al Olaya");
    }

    // A company in Dubai of its own (UAE e-invoicing), with its TRN, trade licence and emirate.
    public sealed class UaeCompanyFixture : TenantFixture
    {
        public const string Trn = "100123456700003", RegName = "Gulf Trading LLC";

        protected override Company NewCompany() => new()
        {
            CompanyName = RegName, Email = OwnerEmail, MasterPassword = OwnerPassword, CountryId = EInvoiceSetup.Uae,
            Address = "Sheikh Zayed Road, Dubai", CompanyVatRegNumber = Trn, CompanyRegName = RegName, CompanyRegNumber = "CN-1234567",
            BusinessType = "trading"
        };

        protected override Task CompleteSetupAsync(TenantSetupOptions options) =>
            EInvoiceSetup.AddressAsync(this, options, "Dubai", "Dubai", "Sheikh Zayed Road", "Trade Centre");
    }

    [CollectionDefinition("ksa")]
    public sealed class KsaCollection : ICollectionFixture<SaudiCompanyFixture> { }

    [CollectionDefinition("uae")]
    public sealed class UaeCollection : ICollectionFixture<UaeCompanyFixture> { }

    // The e-invoicing services as a host builds them, pointed at the stand-in; the documents the tests send.
    public static class EInvoiceSetup
    {
        /// <summary>
        /// Passed as CountryId to the fixtures and customers; CustomerAsync also picks SAR or AED
        /// from them.
        /// </summary>
        public const int SaudiArabia = 682, Uae = 784;

        // The host's one data-protection key ring: what the settings store encrypted, the dispatch decrypts.
        public static readonly IEmailCredentialProtector Protector = new EmailCredentialProtector(new EphemeralDataProtectionProvider());

        // The company's region, city and address, as the setup wizard adds them.
        public static async Task AddressAsync(TenantFixture t, TenantSetupOptions options, string region, string city, string street, string district)
        {
            // The region is added first because the city request needs its id. The branch gets the
            // same region and city as the company.
            var regionId = (await t.Master.AddSetupRegionAsync(t.CompanyId, new SetupRegionRequest { CountryId = options.CountryId, Name = region })).Id;
            options.RegionId = options.BranchRegionId = regionId;
            options.CityId = options.BranchCityId = (await t.Master.AddSetupCityAsync(t.CompanyId,
                new SetupCityRequest { CountryId = options.CountryId, RegionId = regionId, Name = city })).Id;
            options.StreetName = street;
            options.District = district;
            options.BuildingNo = "2121";
            options.PostalCode = "12345";
        }

        public static EInvoiceDispatchService Dispatch(TenantContext ctx, EInvoiceApi? api = null, ICompanyRepository? master = null)
        {
            var records = new EInvoiceRecordRepository(ctx);
            var clients = api?.Clients ?? new NoNetwork();
            var providers = new List<IEInvoiceProvider>
            {
                new KsaPhase1Provider(),
                new KsaPhase2Provider(clients, new KsaEgsRepository(ctx), records),
                new UaePeppolProvider(new UaeEInvoiceRepository(ctx), records,
                    new IUaeAspConnector[] { new ClearTaxConnector(clients), new ZalraroConnector(clients) },
                    master!, Protector, new MemoryCache(new MemoryCacheOptions()))
            };
            return new EInvoiceDispatchService(providers, new PreferenceRepository(ctx), new TenantCompanyRepository(ctx), Protector, records, ctx);
        }

        // ZATCA Phase 2 for the Saudi company: an EGS unit onboarded with the gateway stand-in (ZATCA simulation), and the
        // settings that point the company at it, from the given start date.
        public static async Task<EgsDevice> Phase2Async(TenantContext ctx, EInvoiceApi api, DateTime? startDate = null)
        {
            // The random suffix gives each onboarded device its own computer id. Tests can onboard
            // a second device for the same company this way.
            var device = new EgsDevice
            {
                DeviceKey = Guid.NewGuid().ToString("N"), ComputerUniqueId = "1-Fiscal|2-EGS1|3-" + Guid.NewGuid().ToString("N")[..8],
                SellerVat = SaudiCompanyFixture.Vat, ClientName = SaudiCompanyFixture.RegName
            };
            api.Egs.AddDevice(device);
            var prefs = new PreferenceRepository(ctx);
            // Regime 2 has to fit the company's country before it is saved. The settings test
            // shows a mismatch throws.
            await prefs.EnsureRegimeFitsCountryAsync(2);
            // The device key is stored encrypted; the dispatch decrypts it with the same
            // Protector.
            Assert.True(await prefs.SaveEInvoiceSettingsAsync(2, api.BaseUrl, Protector.Encrypt(device.DeviceKey), ctx.AuthenticatedUserId!.Value));
            Assert.True(await prefs.SaveEgsDeviceAsync(device.ClientUid, device.DeviceUid, device.ComputerUniqueId, startDate, (int)ZatcaEnvironment.Simulation));
            return device;
        }

        // A Saudi business customer with everything a standard (B2B) tax invoice needs.
        public static Task<int> SaudiBusinessAsync(TenantContext ctx, string buildingNo = "7421") =>
            CustomerAsync(ctx, "Najd Contracting", SaudiArabia, c =>
            {
                c.VatRegNo = "300987654300003";
                c.eInvoiceType = (int)eInvoiceType.B2B;
                c.StreetName = "Prince Sultan Road";
                c.BuildingNo = buildingNo;
                c.District = "Al Rawdah";
                c.PostalCode = "13211";
                c.AdditionalNo = "3344";
            });

        // A business customer in Dubai with its TRN, whose Peppol endpoint id is the TRN's first ten digits.
        public const string BuyerTrn = "100987654300003", BuyerEndpoint = "1009876543";

        public static Task<int> UaeBusinessAsync(TenantContext ctx) =>
            CustomerAsync(ctx, "Emirates Build", Uae, c =>
            {
                c.VatRegNo = BuyerTrn;
                c.CompanyName = "Emirates Build LLC";
                c.StreetName = "Al Wasl Road";
                c.BuildingNo = "Villa 12";
            });

        // UAE e-invoicing (Peppol) for the company, through the given ASP.
        public static async Task UaeAsync(TenantContext ctx, string aspCode, string? clientId = null, string? clientSecret = null)
        {
            var prefs = new PreferenceRepository(ctx);
            await prefs.EnsureRegimeFitsCountryAsync(3);
            // The UAE regime keeps no gateway URL or key.
            Assert.True(await prefs.SaveEInvoiceSettingsAsync(3, null, null, ctx.AuthenticatedUserId!.Value));
            // Environment 1 is set only when a client id is given. FENREZO is saved with no
            // environment, client or secret, as the settings test expects.
            Assert.True(await prefs.SaveUaeAspAsync(aspCode, clientId == null ? null : 1, clientId,
                clientSecret == null ? null : Protector.Encrypt(clientSecret), null));
        }

        public static InvoiceRepository Invoices(TenantContext ctx, EInvoiceDispatchService dispatch)
        {
            var units = new UnitRepository(ctx);
            return new InvoiceRepository(ctx, new ItemRepository(ctx, units), units, dispatch, new EInvoiceRecordRepository(ctx), new UserBranchAccessRepository(ctx));
        }

        // A customer in the given country, in its currency, in the company's city; configure adds a VAT number (TRN),
        // an address or the e-invoice type.
        public static async Task<int> CustomerAsync(TenantContext ctx, string name, int countryId, Action<Client>? configure = null)
        {
            var client = new Client
            {
                TypeCode = 'C', ClientTypeId = 1, ClientName = name + " " + Guid.NewGuid().ToString("N")[..4], CountryId = countryId,
                CityId = (await new CityRepository(ctx).GetAllAsync()).First().Id, CurrencyId = countryId == SaudiArabia ? Sar : Aed,
                AllowCashInvoice = true, AllowCreditInvoice = true, IsActive = true, UserIdAdd = ctx.AuthenticatedUserId!.Value
            };
            configure?.Invoke(client);
            Assert.True(await new ClientRepository(ctx).AddAsync(client));
            return client.Id;
        }

        public const int Sar = 4, Aed = 5;

        // A posted credit invoice of one service line, 4 at 20 under tax template 1 (VAT 15% in Saudi Arabia, 5% in the UAE),
        // in the customer's currency.
        public static async Task<InvoiceMaster> InvoiceAsync(TenantContext ctx, EInvoiceDispatchService dispatch, int customerId, int currencyId)
        {
            // Worked numbers: 4 × 20 = 80. At 15% the VAT is 12 and the total 92; at 5% they are 4
            // and 84.
            var item = await StockSetup.NewItemAsync(ctx, "EI", configure: i => i.TypeId = ItemTypeValues.Service);
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 4, 20);
            invoice.CurrencyId = currencyId;
            // Adding the invoice runs the dispatch. The e-invoice record exists when this returns,
            // and a guard failure surfaces here as an exception.
            Assert.True(await Invoices(ctx, dispatch).AddAsync(invoice));
            return invoice;
        }

        public static async Task<EInvoiceRecord> RecordAsync(TenantContext ctx, string refType, int id) =>
            (await new EInvoiceRecordRepository(ctx).GetByRefAsync(refType, id))!;

        // The tags and values of a ZATCA QR code (TLV: tag, one-byte length, value).
        public static List<(int Tag, string Value)> Tlv(string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            var fields = new List<(int, string)>();
            // Each field takes 2 + length bytes. Example: tag 4 with "92.00" is 4, 5 and five
            // bytes, so i moves on by 7. The length counts UTF-8 bytes, not characters, and can't
            // exceed 255. An empty string gives an empty list, and a truncated field throws.
            for (var i = 0; i < bytes.Length; i += 2 + bytes[i + 1])
                fields.Add((bytes[i], System.Text.Encoding.UTF8.GetString(bytes, i + 2, bytes[i + 1])));
            return fields;
        }

        private sealed class NoNetwork : IHttpClientFactory
        {
            public HttpClient CreateClient(string name) => throw new InvalidOperationException("No network here.");
        }
    }
}
