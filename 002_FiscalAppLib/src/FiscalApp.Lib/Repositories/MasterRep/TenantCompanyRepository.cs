/*
 * Reads and updates the tenant's company record in TblTenantCompany. Get flattens a joined query
 * into one TenantCompany with its country, base currency and assigned currencies. UpdateAsync
 * calls Get first so it can refuse to run without a stored company or base currency. Then, in one
 * transaction, it makes sure a base row exists in TblTenantCurrency and writes the address fields.
 * UpdateLogoAsync writes the logo image on its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using Dapper;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class TenantCompanyRepository : MasterBase, ITenantCompanyRepository
    {
        public TenantCompanyRepository(ITenantContext tenantContext) : base(tenantContext)
        {

        }
        public async Task<TenantCompany?> Get()
        {


            try
            {
                // The join to TblTenantCurrency has no condition, so each company row repeats once
                // per tenant currency row; the mapping below folds those repeats back into one
                // object.
                string query = @"
    SELECT 
        tc.*,
        ci.`Name` AS CityName,
        c.*,
        bc.*, 
        ac.*
    FROM `TblTenantCompany` tc
    LEFT JOIN `TblCountries` c ON tc.CountryId = c.Id
    LEFT JOIN `TblCities` ci ON tc.CityId = ci.Id
    LEFT JOIN `TblCurrency` bc ON tc.BaseCurrencyId = bc.Id
    LEFT JOIN `TblTenantCurrency` ttc ON 1 = 1 -- Fetches assigned currencies without condition
    LEFT JOIN `TblCurrency` ac ON ttc.CurrencyId = ac.Id;";

                var tenantDictionary = new Dictionary<int, TenantCompany>();

                using (var dbConnection = DapperConnection())
                {
                    // splitOn "Id,Id,Id" cuts each row at the Id columns of c, bc and ac. tc.*
                    // plus CityName fill the tenant, and the next three blocks fill country, base
                    // currency and assigned currency in that order, so reordering the SELECT would
                    // shift the mapping.
                    await dbConnection.QueryAsync<TenantCompany, Models.CommonModels.Country, Currency, Currency, TenantCompany>(
                        query,
                        (tenant, country, baseCurrency, assignedCurrency) =>
                        {
                            // The first row for a tenant Id supplies the entry with its country
                            // and base currency; later rows only add currencies.
                            if (!tenantDictionary.TryGetValue(tenant.Id, out var tenantEntry))
                            {
                                tenantEntry = tenant;
                                tenantEntry.country = country;
                                tenantEntry.BaseCurrency = baseCurrency;  // Assign BaseCurrency properly
                                tenantEntry.AssignedCurrencies = new List<Currency>();
                                tenantDictionary.Add(tenantEntry.Id, tenantEntry);
                            }

                            // Each currency Id is added once, and rows with no mapped assigned
                            // currency are skipped.
                            if (assignedCurrency != null && tenantEntry.AssignedCurrencies != null && !tenantEntry.AssignedCurrencies.Any(x => x.Id == assignedCurrency.Id))
                            {
                                tenantEntry.AssignedCurrencies.Add(assignedCurrency);
                            }


                            return tenantEntry;
                        },
                        splitOn: "Id,Id,Id"
                    );
                }



                // Returns the first company found, or null when the table has no rows.
                return tenantDictionary.Values.FirstOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<bool> UpdateAsync(TenantCompany model)
        {
            // The checks below use the stored company, not the incoming model.
            TenantCompany? currentData = await Get();

            if (currentData == null)
            {
                throw new Exception("No company details found!!!, Please contact support...");
            }

            if (currentData.BaseCurrencyId < 1)
            {
                throw new Exception("The company has no base currency. Please contact support.");
            }

            SqlQuery = "SELECT * FROM TblTenantCurrency WHERE IsBaseCurrency=1";

            // A missing base row is not an error here; it is created inside the transaction below.
            TenantCurrency baseCurrency = await GetDataSingleAsync<TenantCurrency>(SqlQuery, null!);


            using (IDbConnection? cn = DapperConnection())
            {
                if (cn.State != ConnectionState.Open)
                {
                    cn.Open();
                }

                using (var transaction = cn.BeginTransaction())
                {
                    try
                    {

                        //add base currency if not exists
                        if (baseCurrency == null)
                        {
                            SqlQuery = @"
                        INSERT INTO `TblTenantCurrency` (`CurrencyId`, `ExchangeRate`, `IsBaseCurrency`)
                        VALUES (@CurrencyId, @ExchangeRate, @IsBaseCurrency);";

                            // The base row is seeded from the stored BaseCurrencyId at rate 1. It
                            // shares the transaction with the address update, so both roll back
                            // together.
                            await cn.ExecuteAsync(SqlQuery, new
                            {
                                CurrencyId = currentData.BaseCurrencyId,
                                ExchangeRate = 1,
                                IsBaseCurrency = 1
                            }, transaction);
                        }

                        //update the tenant details
                        SqlQuery = @"UPDATE `TblTenantCompany`
                        SET BuildingNo=@BuildingNo,
                        StreetName=@StreetName,
                        District=@District,
                        PostalCode=@PostalCode,
                        AdditionalNo=@AdditionalNo
                        WHERE `Id` = @Id;";

                        // Only the five address columns are written, matched on model.Id; other
                        // properties on the model are ignored.
                        await cn.ExecuteAsync(SqlQuery, model, transaction);

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // After rollback the error is rethrown as a plain Exception carrying only
                        // its message.
                        throw new Exception(ex.Message);
                    }
                }

            }


            return true;
        }

        public async Task<bool> UpdateLogoAsync(byte[] logoBytes)
        {
            // With no WHERE clause, LIMIT 1 updates a single row, which is the company when the
            // table holds one company row.
            SqlQuery = "UPDATE `TblTenantCompany` SET `LogoImage` = @LogoImage LIMIT 1;";

            int rows = await ExecuteAsync(SqlQuery, new { LogoImage = logoBytes });

            return rows > 0;
        }


    }
}
