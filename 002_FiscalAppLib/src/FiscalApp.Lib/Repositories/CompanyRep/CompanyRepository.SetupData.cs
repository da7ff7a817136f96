/*
 * Builds the setup data that fills a company's dropdowns and lookup lists. It loads the company
 * row by id, then queries several repositories and library tables, mapping each result into
 * SetupListItem id/name pairs on one CompanySetupData model. Which currencies go into the
 * default-currency list depends on the company's CurrencySetup value. The method finishes by
 * copying feature flags from the company row and from a TblCompanyManagement row. Any exception,
 * including the one raised for an unknown company id, is rethrown unchanged to the caller.
 */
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
                // An unknown company id stops the method here, before any other repository is
                // created or queried.
                if (companyModel == null) { throw new Exception("Could not load company setup data!"); }

                var model = new CompanySetupData();
                var currencyRep = new CurrencyRepository();
                var docSettingRep = new DocSettingRepository();
                var userRep = new UserRepository();
                var libRep = new LibraryRepository();

                //---------------------------
                //chart of account dynamic + line level dimension dynamic
                var chartRep = new ChartRepository();
                // The chart comes from the template named "Default", not from a template chosen by
                // the company.
                var chartOfAccList = await chartRep.GetChartTemplateAsync("Default");
                // Each account becomes an item whose name is code and description joined by a
                // space, so code 1000 with description Cash gives "1000 Cash".
                var chartModel = chartOfAccList.Select(e => new SetupListItem { id = e.Id, name = $"{e.Code} {e.Description}" }).ToArray();

                //---------------------------
                model.region = (SetupListItem[])chartModel;
                // Region and district are given the same array instance, so a change to one list's
                // items shows in the other.
                model.district = (SetupListItem[])chartModel;

                //---------------------------
                //default currency
                if (companyModel.CurrencySetup == "dynamic")
                {
                    //get ConvertFrom and again get only those currencies to fill dropdowns
                    var miscSettingRep = new MiscSettingRepository();
                    // SqlQuery is a shared member that is assigned just before each query that
                    // takes it, so this assignment must stay next to its call.
                    SqlQuery = "SELECT LstCurrency FROM TblMiscSetting WHERE ModelName=@modelName";
                    var lstCurrencyList = await miscSettingRep.GetDataListAsync<string>(SqlQuery
                                            , new { modelName = "CurrencyHome" });
                    // SingleOrDefault throws if more than one CurrencyHome row exists; with no
                    // row, an empty string is passed on as the currency list.
                    string lstCurrency = lstCurrencyList.SingleOrDefault() ?? "";
                    model.defaultCurrency = (await currencyRep.GetCurrencyAsync(lstCurrency)).
                                            Select(e => new SetupListItem { name = e.Code, id = e.Id }).ToArray();
                }
                else if (companyModel.CurrencySetup == "fixed")
                {
                    // In fixed mode the dropdown is limited to the company's mapped currency.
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
                // Parent and child categories come from separate calls and are not linked to each
                // other in the result.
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
                // The dropdown id is the VAT type's Ordinal, not its row id, so saved selections
                // hold the ordinal.
                model.VatType = vatTypeList.Select(e => new SetupListItem { name = e.Name, id = e.Ordinal }).ToArray();

                //---------------------------
                //VAT Rate
                SqlQuery = "SELECT * FROM TblLibVatRate";
                var vatRateList = await libRep.GetDataListAsync<LibVatRate>(SqlQuery);
                // VAT rates are keyed by Ordinal in the same way as VAT types.
                model.VatRate = vatRateList.Select(e => new SetupListItem { name = e.Name, id = e.Ordinal }).ToArray();

                //---------------------------
                //document settings
                model.DocumentSetting = (await docSettingRep.ListNamesAsync())
                    .Select(e => new SetupListItem { name = $"{e.Code} - {e.DocName}", id = e.Id }).ToArray();

                //users of the same company ie all cashiers and admins included
                model.UserSame = (await userRep.ListNamesAsync()
                    ).Select(e => new SetupListItem { name = e.Username, id = e.Id }).ToArray();

                // The raw CurrencySetup value is passed through so the caller can tell which of
                // the three currency branches filled defaultCurrency.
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
                // Company activity is the only combo list here that is filtered by the company id.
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
                // The surcharge list comes from ListFullAsync; the query text set on the line
                // above is not passed to it.
                var surchargeList = await surchargeRep.ListFullAsync();
                model.SurchargeRate = surchargeList.Select(e => new SetupListItem { name = e.Name, id = e.Id }).ToArray();

                SqlQuery = "SELECT * FROM TblCompanyManagement";
                // This query has no WHERE clause, so the row is not selected by companyId.
                var detailModel = await GetDataSingleAsync<CompanyManagement>(SqlQuery);

                // When no management row is found, both dimension flags fall back to false.
                model.InvoiceLevelDimensionsEnabled = detailModel?.InvoiceLevelDimensionsEnabled ?? false;
                model.LineLevelDimensionsEnabled = detailModel?.LineLevelDimensionsEnabled ?? false;

                // Only a stored value of exactly 1 turns this flag on; 0, 2 or any other value
                // leaves it false.
                model.surcharge_from_2996 = companyModel.surcharge_from_2996 == 1;
                model.legacy_number_enabled = companyModel.legacy_number_enabled;
                model.level_2_controls = companyModel.level_2_controls;

                //---------------------------
                // Company TIN; a counterparty is required when the company holds no fiscal invoice.
                model.CompanyTin = companyModel.Tin ?? "";
                // A company that does not hold a fiscal invoice must name a counterparty, so the
                // flag is the inverse of HoldsFiscalInvoice.
                model.CounterpartyRequired = !companyModel.HoldsFiscalInvoice;

                return model;
            }
            catch (Exception)
            { throw; }
        }

    }
}
