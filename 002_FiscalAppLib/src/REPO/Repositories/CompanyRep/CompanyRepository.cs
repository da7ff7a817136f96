using Dapper;
using FiscalApp.Lib;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.Mail;
using FiscalApp.Lib.Repositories.TwilioFolder;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.EInvoicingModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {
        public async Task<bool> SaveUserDataAsync(CompanyUser companyUser, int actingUserId)
        {
            if (companyUser == null)
            { throw new Exception("Invalid user model!!!"); }
            if (companyUser.CompanyId <= 0)
            { throw new Exception("Invalid company model!!!"); }
            if (companyUser.TenantAppUserId <= 0)
            { throw new Exception("Invalid App User Id!!!"); }
            if (string.IsNullOrEmpty(companyUser.Email))
            { throw new Exception("Invalid Email!!!"); }
            companyUser.Email = companyUser.Email.Trim();

            //---------------------------
            string? tenantConnection = await GetTenantConnectionStringAsync(companyUser.CompanyId, companyUser?.secret_code ?? "");
            if (string.IsNullOrEmpty(tenantConnection))
            { throw new Exception("Failed to retreive connection details of tenant database!!!"); }

            string passwordString = "";
            //---------------------------

            try
            {
                using IDbConnection dbConnection = DapperConnection(tenantConnection);
                SqlQuery = "SELECT * FROM TblAppUser WHERE Id=@Id";
                var appUser = await dbConnection.QueryFirstOrDefaultAsync(SqlQuery, new { Id = companyUser?.TenantAppUserId, });
                if (appUser == null)
                { throw new Exception("Could not fetch user data from tenant database!"); }

                passwordString = appUser.Password;
            }
            catch (Exception ex)
            { throw new Exception(ex.Message, ex); }
            //---------------------------

            SqlQuery = "SELECT * FROM TblCompanyUser WHERE CompanyId=@companyId AND TenantAppUserId=@TenantAppUserId";
            var userModel = await GetDataSingleAsync<CompanyUser>(SqlQuery,
                new
                {
                    companyId = companyUser.CompanyId,
                    TenantAppUserId = companyUser.TenantAppUserId
                });

            if (await IsTenantUserAuthorizedAsync(tenantConnection, actingUserId, 
                AppActivity.UserManagement, userModel != null ? RightType.Write : RightType.Add) == false)
            { throw new UnauthorizedAccessException("Not authorised to post users to the login system."); }

            if (userModel == null)
            {

                if (await IsEmailExist(companyUser.Email, 0))
                { throw new Exception("Email already exist!!!"); }

                SqlQuery = @"INSERT INTO TblCompanyUser 
                                 (CompanyId,Email,Password,IsMaster,IsActive,TenantAppUserId) 
                                 VALUES 
                                 (@CompanyId,@Email,@Password,@IsMaster,@IsActive,@TenantAppUserId);";

                await ExecuteAsync(SqlQuery, new
                {
                    CompanyId = companyUser.CompanyId,
                    Email = companyUser.Email,
                    Password = passwordString,
                    IsMaster = 0,
                    IsActive = 1,
                    TenantAppUserId = companyUser.TenantAppUserId,
                });
            }
            else
            {
                //check if the given email is used by another user, if yes throw error
                if (await IsEmailExist(companyUser.Email, userModel.Id))
                { throw new Exception("Email already exist!!!"); }

                //update
                SqlQuery = @"UPDATE TblCompanyUser SET Email=@Email,Password=@Password 
                                            WHERE Id=@Id";
                await ExecuteAsync(SqlQuery, new
                {
                    Email = companyUser.Email,
                    Password = passwordString,
                    Id = userModel.Id
                });
            }

            return true;
        }


        /// <summary>
        /// Resolves which ASP the given company sends through: returns the assigned
        /// partner ASP joined with the company's link details (Client-ID and the
        /// at-rest encrypted Client-Secret). Null when the company has no ASP.
        /// When the partner ASP is switched off, the route is reported as Retired
        /// whatever link status the row still carries.
        /// The returned encrypted-secret string is the raw ciphertext; callers decrypt it.
        /// </summary>
        /// <returns>The resolved route (null when unrouted) paired with the at-rest encrypted secret.</returns>
        public async Task<(FenrezoAspRoute? Route, string EncryptedClientSecret)> GetCompanyFenrezoRouteAsync(int companyId)
        {
            var row = await GetDataSingleAsync<FenrezoRouteRow>(@"
SELECT l.`CompanyId`, l.`PartnerAspId`, p.`AspCode`, p.`Environment`, p.`BaseUrl`, p.`SubmitPath`, l.`Trn`,
       IFNULL(l.`ClientId`, '') AS ClientId, l.`ClientSecretEncrypted`, l.`Status`, p.`IsActive` AS PartnerActive
FROM `TblCompanyEInvoiceLink` l
INNER JOIN `TblEInvoicePartnerAsp` p ON p.`Id` = l.`PartnerAspId`
WHERE l.`CompanyId` = @CompanyId;", new { CompanyId = companyId });

            if (row == null) return (null, null);

            var route = new FenrezoAspRoute
            {
                CompanyId = row.CompanyId,
                PartnerAspId = row.PartnerAspId,
                AspCode = row.AspCode,
                Environment = row.Environment,
                BaseUrl = row.BaseUrl,
                SubmitPath = row.SubmitPath,
                Trn = row.Trn,
                ClientId = row.ClientId,
                // Partner off ⇒ the route is dead regardless of what the stale
                // link status says; otherwise surface the link status verbatim.
                Status = row.PartnerActive ? row.Status : EInvoiceLinkStatus.Retired,
            };
            return (route, row.ClientSecretEncrypted);
        }

        /// <summary>
        /// Returns company setup data for loading dropdowns and lookup lists.
        /// </summary>
        /// <param name="companyId">Target company id to filter its data</param>
        /// <returns>The populated company setup data model.</returns>
        public async Task<CompanySetupData> CompanySetupDataAsync(int companyId)
        {
            try
            {
                var companyModel = await GetDataSingleAsync<Company>("SELECT * FROM TblCompany WHERE Id=@Id",
                    new { Id = companyId });
                if (companyModel == null) { throw new Exception("Could not load company setup data!"); }

                var model = new CompanySetupData();
                var currencyRep = new CurrencyRepository();
                var docSettingRep = new DocSettingRepository();
                var userRep = new UserRepository();
                var libRep = new LibraryRepository();

                //---------------------------
                //chart of account dynamic + line level dimension dynamic
                var chartRep = new ChartRepository();
                var chartOfAccList = await chartRep.GetChartTemplateAsync("Default");
                var chartModel = chartOfAccList.Select(e => new SetupListItem { id = e.Id, name = $"{e.Code} {e.Description}" }).ToArray();

                //---------------------------
                model.region = (SetupListItem[])chartModel;
                model.district = (SetupListItem[])chartModel;

                //---------------------------
                //default currency
                if (companyModel.CurrencySetup == "dynamic")
                {
                    //get ConvertFrom and again get only those currencies to fill dropdowns
                    var miscSettingRep = new MiscSettingRepository();
                    SqlQuery = "SELECT LstCurrency FROM TblMiscSetting WHERE ModelName=@modelName";
                    var lstCurrencyList = await miscSettingRep.GetDataListAsync<string>(SqlQuery
                                            , new { modelName = "CurrencyHome" });
                    string lstCurrency = lstCurrencyList.SingleOrDefault() ?? "";
                    model.defaultCurrency = (await currencyRep.GetCurrencyAsync(lstCurrency)).
                                            Select(e => new SetupListItem { name = e.Code, id = e.Id }).ToArray();
                }
                else if (companyModel.CurrencySetup == "fixed")
                {
                    model.defaultCurrency = (await currencyRep.GetCurrencyAsync(companyModel.CurrencyMapped))
                                            .Select(e => new SetupListItem { name = e.Code, id = e.Id }).ToArray();
                }
                else
                {
                    //get all currency to fill dropdowns
                    model.defaultCurrency = (await currencyRep.GetCurrencyAllAsync()).
                                            Select(e => new SetupListItem { name = e.Code, id = e.Id }).ToArray();
                }

                //---------------------------
                // Category lists, defined by the library.
                var categoryRep = new CompanyCategoryRepo();
                model.ListCategoryParent = (await categoryRep.CategoryParentListAsync())
                                                   .Select(e => new SetupListItem { name = e.Name, id = e.Id }).ToArray();

                model.ListCategoryChild = (await categoryRep.CategoryChildListAsync())
                                                   .Select(e => new SetupListItem { name = e.Name, id = e.Id }).ToArray();

                //---------------------------
                //currencies not allowed for masters
                model.currencyNotAllowed = (await currencyRep.GetCurrencyAsync(companyModel.CurrencyMapped))
                                            .Select(e => new SetupListItem { name = e.Code, id = e.Id }).ToArray();

                //---------------------------
                //VAT Type
                SqlQuery = "SELECT * FROM TblLibVatType";
                var vatTypeList = await libRep.GetDataListAsync<LibVatType>(SqlQuery);
                model.VatType = vatTypeList.Select(e => new SetupListItem { name = e.Name, id = e.Ordinal }).ToArray();

                //---------------------------
                //VAT Rate
                SqlQuery = "SELECT * FROM TblLibVatRate";
                var vatRateList = await libRep.GetDataListAsync<LibVatRate>(SqlQuery);
                model.VatRate = vatRateList.Select(e => new SetupListItem { name = e.Name, id = e.Ordinal }).ToArray();

                //---------------------------
                //document settings
                model.DocumentSetting = (await docSettingRep.ListNamesAsync())
                    .Select(e => new SetupListItem { name = $"{e.Code} - {e.DocName}", id = e.Id }).ToArray();

                //users of the same company ie all cashiers and admins included
                model.UserSame = (await userRep.ListNamesAsync()
                    ).Select(e => new SetupListItem { name = e.Username, id = e.Id }).ToArray();

                model.currencySetup = companyModel.CurrencySetup;
                model.currencyMapped = companyModel.CurrencyMapped;

                //---------------------------
                // Discount Allowed on line
                model.DiscountAllowedLine = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.DiscountAllowedLine);

                //---------------------------
                // Item-source dynamic comboboxes
                model.ProductType = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.ProductType);
                model.UnitOfMeasure = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.UnitOfMeasure);
                model.CompanyActivity = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.CompanyActivity, companyId);
                model.VatCode = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.VatCode);
                model.TaxPayerPortalType = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.TaxPayerPortalType);
                model.CurrencyCode = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.CurrencyCode);
                model.CountryCode = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.CountryCode);
                model.Office = await ComboListSetupListAsync(
                    (int)FiscalApp.Models.CommonModels.ComboListType.Office);
                //---------------------------
                //surcharge rates for dropdown
                var surchargeRep = new LibSurchargeRateRepository();
                SqlQuery = "SELECT * FROM TblLibSurchargeRate";
                var surchargeList = await surchargeRep.ListFullAsync();
                model.SurchargeRate = surchargeList.Select(e => new SetupListItem { name = e.Name, id = e.Id }).ToArray();

                SqlQuery = "SELECT * FROM TblCompanyManagement";
                var detailModel = await GetDataSingleAsync<CompanyManagement>(SqlQuery);

                model.InvoiceLevelDimensionsEnabled = detailModel?.InvoiceLevelDimensionsEnabled ?? false;
                model.LineLevelDimensionsEnabled = detailModel?.LineLevelDimensionsEnabled ?? false;

                model.surcharge_from_2996 = companyModel.surcharge_from_2996 == 1;
                model.legacy_number_enabled = companyModel.legacy_number_enabled;
                model.level_2_controls = companyModel.level_2_controls;

                //---------------------------
                // Company TIN; a counterparty is required when the company holds no fiscal invoice.
                model.CompanyTin = companyModel.Tin ?? "";
                model.CounterpartyRequired = !companyModel.HoldsFiscalInvoice;

                return model;
            }
            catch (Exception)
            { throw; }
        }


    }
}
