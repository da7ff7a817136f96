/*
 * Seeds a tenant's database with its default data in one transaction. It inserts or updates the
 * single company row, then goes through the tables one at a time, inserting reference rows only
 * when the target table is empty or a specific row is missing, so a repeat run fills gaps without
 * duplicating rows. When completeFirstSetup is true, it skips the branch, warehouse, chart of
 * accounts, payment modes, taxes, HR defaults and three print templates. Helper methods of this
 * partial class receive the same connection and transaction. Each statement is staged in the
 * SqlQuery member just before it runs. The order matters: branches come before warehouses,
 * accounts before payment modes and the preference link, and the master user before the templates
 * that take its id.
 */
using Dapper;
using System;
using System.Collections.Generic;
using MySqlConnector;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        /// <summary>Seeds the tenant's default data inside one transaction: the company row, the first branch and
        /// warehouse, reference lists, the Admin role with its rights, the master user and the starter print templates.</summary>
        public async Task CreateTenantDefaultData(IDbConnection cn, Company company, TenantSetupOptions? setup = null, ChartTemplateContent? chart = null, bool completeFirstSetup = false)
        {
            // The first pass, from the database set-up, leaves the wizard's choices (chart, branch, taxes...) for later.
            bool deferChoices = completeFirstSetup;
            // A null company is rejected before the connection is touched, so nothing is opened or
            // written. The check throws a plain Exception, which the outer catch re-wraps with the
            // same message.
            if (company == null) { throw new Exception("Invalid company data!!!"); }
            // The outer try covers opening the connection and starting the transaction. Failures
            // there cannot be rolled back, so they are only re-thrown as a new Exception that
            // carries the original message.
            try
            {
                // A connection the caller has already opened is reused as it is. This method opens
                // the connection only when needed and never closes it, so the caller keeps
                // ownership of its lifetime.
                if(cn.State != ConnectionState.Open)
                {
                    // The connection is opened synchronously before BeginTransaction, because a
                    // transaction can only be started on an open connection.
                    cn.Open();
                }

                using IDbTransaction transaction = cn.BeginTransaction();
                // The inner try exists so that any failure after the transaction starts reaches
                // the Rollback in its catch. The using declaration then disposes the transaction
                // whichever way the block ends.
                try
                {
                    // The select reads only the first row, so the table is treated as holding at
                    // most one company. Any extra rows would be ignored by the check and the
                    // update below.
                    SqlQuery = "SELECT * FROM `TblTenantCompany`;";
                    // QueryFirstOrDefaultAsync returns null for an empty table, and that is the
                    // signal for a first run. The commandTimeout value is in seconds, so 180
                    // allows three minutes.
                    TenantCompany? companies = await cn.QueryFirstOrDefaultAsync<TenantCompany>(SqlQuery, transaction: transaction, commandTimeout: 180, commandType: CommandType.Text); 
                    // With no stored company, the row is built from the incoming Company. A null
                    // CompanyName becomes an empty string, because Name is the only field given a
                    // fallback.
                    if (companies == null)
                    {
                            // map company data from business setup
                            companies = new TenantCompany 
                            {
                                Name = company.CompanyName ?? "",
                                CompanyRegNumber = company.CompanyRegNumber,
                                CompanyRegName = company.CompanyRegName,
                                CompanyRegRegionalName = company.CompanyRegRegionalName,
                                CompanyVatRegNumber = company.CompanyVatRegNumber,
                                AdditionalNo=company.AdditionalNo,
                                BuildingNo=company.BuildingNo,
                                PostalCode=company.PostalCode,
                                SecretCode=company.SecretCode,
                                StreetName=company.StreetName,
                                District = company.District,
                                MaxBranchLimit = company.MaxBranchLimit,
                                MaxUserLimit = company.MaxUserLimit
                            };
                            // Dapper binds each @name to the TenantCompany property of the same
                            // name. The column list and the parameter list must stay aligned with
                            // the properties set in the initializer above.
                            SqlQuery=@"INSERT INTO TblTenantCompany 
                                 (Name, CompanyRegName, CompanyRegRegionalName, CompanyRegNumber, CompanyVatRegNumber
                                , BuildingNo, StreetName, District , PostalCode, AdditionalNo
                                ,SecretCode,MaxBranchLimit,MaxUserLimit) 
                                 VALUES 
                                 (@Name, @CompanyRegName, @CompanyRegRegionalName, @CompanyRegNumber, @CompanyVatRegNumber
                                , @BuildingNo, @StreetName, @District , @PostalCode, @AdditionalNo
                                ,@SecretCode,@MaxBranchLimit,@MaxUserLimit) ;";
                            // The built TenantCompany object itself supplies the parameters. The
                            // insert is part of the transaction, so a later failure also removes
                            // this row.
                            await cn.ExecuteAsync(SqlQuery,companies, transaction);
                    }
                    else
                    {

                        // A stored row with a different SecretCode stops the whole run. The
                        // exception reaches the catch, which rolls back the currencies and
                        // anything else already written.
                        if (companies.SecretCode != company.SecretCode)
                        { throw new Exception("This database is already configured for another company. Please check connection string..."); }

                        // The update changes only the name, registration, VAT and limit columns.
                        // BuildingNo, StreetName, District, PostalCode, AdditionalNo and
                        // SecretCode keep their stored values on a repeat run.
                        SqlQuery=@"UPDATE TblTenantCompany SET 
                                        Name=@Name,
                                        CompanyRegName=@CompanyRegName,
                                        CompanyRegRegionalName=@CompanyRegRegionalName,
                                        CompanyRegNumber=@CompanyRegNumber,
                                        CompanyVatRegNumber=@CompanyVatRegNumber,
                                        MaxBranchLimit=@MaxBranchLimit,
                                        MaxUserLimit=@MaxUserLimit WHERE Id=@id";
                        // Unlike the insert path, Name here gets no empty-string fallback, so a
                        // null CompanyName is written as NULL. The row is matched by the Id read
                        // above.
                        await cn.ExecuteAsync(SqlQuery, new { Name = company.CompanyName,
                                                            CompanyRegName = company.CompanyRegName,
                                                            CompanyRegRegionalName = company.CompanyRegRegionalName,
                                                            CompanyRegNumber = company.CompanyRegNumber,
                                                            CompanyVatRegNumber = company.CompanyVatRegNumber,
                                                            MaxBranchLimit = company.MaxBranchLimit,
                                                            MaxUserLimit = company.MaxUserLimit,
                                                            id = companies.Id }, transaction);
                    }

                    // This is the pattern used for most tables below: count the rows, then seed
                    // only when the count is 0. A table that already has even one row is left
                    // exactly as it is.
                    SqlQuery = "SELECT COUNT(*) FROM `TblCurrency`;";
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                    {
                        // ISO codes and common symbols; Arab currencies also carry their Arabic regional names.
                        SqlQuery = @"
INSERT INTO `TblCurrency`
(`Code`, `Name`, `RegionalName`, `Symbol`, `DecimalPlaces`, `IsActive`)
VALUES
('USD', 'US Dollar', NULL, '$', 2, 1),
('EUR', 'Euro', NULL, '€', 2, 1),
('GBP', 'British Pound', NULL, '£', 2, 1),
('SAR', 'Saudi Riyal', 'ريال سعودي', '﷼', 2, 1),
('AED', 'UAE Dirham', 'درهم إماراتي', 'د.إ', 2, 1),
('KWD', 'Kuwaiti Dinar', 'دينار كويتي', 'د.ك', 3, 1),
('BHD', 'Bahraini Dinar', 'دينار بحريني', '.د.ب', 3, 1),
('OMR', 'Omani Rial', 'ريال عماني', '﷼', 3, 1),
('QAR', 'Qatari Riyal', 'ريال قطري', '﷼', 2, 1),
('EGP', 'Egyptian Pound', 'جنيه مصري', '£', 2, 1),
('JOD', 'Jordanian Dinar', 'دينار أردني', 'د.ا', 3, 1),
('LBP', 'Lebanese Pound', 'ليرة لبنانية', 'ل.ل', 2, 1),
('IQD', 'Iraqi Dinar', 'دينار عراقي', 'ع.د', 3, 1),
('SYP', 'Syrian Pound', 'ليرة سورية', '£', 2, 1),
('YER', 'Yemeni Rial', 'ريال يمني', '﷼', 2, 1),
('PKR', 'Pakistani Rupee', NULL, '₨', 2, 1),
('INR', 'Indian Rupee', NULL, '₹', 2, 1),
('BDT', 'Bangladeshi Taka', NULL, '৳', 2, 1),
('LKR', 'Sri Lankan Rupee', NULL, '₨', 2, 1),
('NPR', 'Nepalese Rupee', NULL, '₨', 2, 1),
('PHP', 'Philippine Peso', NULL, '₱', 2, 1),
('IDR', 'Indonesian Rupiah', NULL, 'Rp', 2, 1),
('MYR', 'Malaysian Ringgit', NULL, 'RM', 2, 1),
('SGD', 'Singapore Dollar', NULL, 'S$', 2, 1),
('THB', 'Thai Baht', NULL, '฿', 2, 1),
('VND', 'Vietnamese Dong', NULL, '₫', 0, 1),
('CNY', 'Chinese Yuan', NULL, '¥', 2, 1),
('HKD', 'Hong Kong Dollar', NULL, 'HK$', 2, 1),
('JPY', 'Japanese Yen', NULL, '¥', 0, 1),
('KRW', 'South Korean Won', NULL, '₩', 0, 1),
('AUD', 'Australian Dollar', NULL, 'A$', 2, 1),
('NZD', 'New Zealand Dollar', NULL, 'NZ$', 2, 1),
('CAD', 'Canadian Dollar', NULL, 'C$', 2, 1),
('CHF', 'Swiss Franc', NULL, 'CHF', 2, 1),
('SEK', 'Swedish Krona', NULL, 'kr', 2, 1),
('NOK', 'Norwegian Krone', NULL, 'kr', 2, 1),
('DKK', 'Danish Krone', NULL, 'kr', 2, 1),
('TRY', 'Turkish Lira', NULL, '₺', 2, 1),
('RUB', 'Russian Ruble', NULL, '₽', 2, 1),
('ZAR', 'South African Rand', NULL, 'R', 2, 1),
('NGN', 'Nigerian Naira', NULL, '₦', 2, 1),
('KES', 'Kenyan Shilling', NULL, 'KSh', 2, 1),
('GHS', 'Ghanaian Cedi', NULL, '₵', 2, 1),
('MAD', 'Moroccan Dirham', 'درهم مغربي', 'د.م.', 2, 1),
('TND', 'Tunisian Dinar', 'دينار تونسي', 'د.ت', 3, 1),
('DZD', 'Algerian Dinar', 'دينار جزائري', 'د.ج', 2, 1),
('SDG', 'Sudanese Pound', 'جنيه سوداني', 'ج.س', 2, 1),
('LYD', 'Libyan Dinar', 'دينار ليبي', 'ل.د', 3, 1),
('BRL', 'Brazilian Real', NULL, 'R$', 2, 1),
('MXN', 'Mexican Peso', NULL, 'Mex$', 2, 1),
('ARS', 'Argentine Peso', NULL, '$', 2, 1);";
                        // The statement has no parameters. The symbols and Arabic names are sent
                        // as literal text, so the connection's character set must carry them.
                        await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                    }

                    SqlQuery = "SELECT COUNT(*) FROM `TblBranch`;";
                    // The count runs first and deferChoices is tested second, so the query still
                    // executes when choices are deferred. The result is simply discarded in that
                    // case.
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0 && !deferChoices)
                    {
                        // The branch row is inserted without an explicit Id, so it gets the
                        // table's generated key. The warehouse step depends on that row.
                        SqlQuery = @"INSERT INTO TblBranch
                                 (Code,Name,Address,ShipToAddress,RegionId,CityId)
                                 VALUES
                                 (@Code,@Name,@Address,@ShipToAddress,@RegionId,@CityId) ;";
                        // A blank or whitespace code or name falls back to a default, and other
                        // values are trimmed. For example, with setup null the row gets Code
                        // "BR-1", Name "Main Branch" and company.Address. Because the address uses
                        // ??, an empty BranchAddress string is kept as it is.
                        await cn.ExecuteAsync(SqlQuery,new
                        {
                            Code   = string.IsNullOrWhiteSpace(setup?.BranchCode)   ? "BR-1"       : setup.BranchCode.Trim(),
                            Name   = string.IsNullOrWhiteSpace(setup?.BranchName)   ? "Main Branch" : setup.BranchName.Trim(),
                            Address= setup?.BranchAddress ?? company.Address
                                     ,ShipToAddress=""
                                     ,RegionId= setup?.BranchRegionId, CityId= setup?.BranchCityId
                        },transaction: transaction);
                    }

                    SqlQuery = "SELECT COUNT(*) FROM `TblWarehouse`;";
                    // Here deferChoices is tested first, so the count query is skipped entirely
                    // when choices are deferred.
                    if (!deferChoices && await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                    {
                        // The warehouse is attached to the branch with the lowest Id. If TblBranch
                        // is empty, the SELECT yields no row and no warehouse is created, which
                        // leaves this table empty for the next run to retry.
                        SqlQuery = @"
INSERT INTO `TblWarehouse` (`BranchId`, `Code`, `Name`, `LocationAddress`)
SELECT `Id`, @Code, @Name, COALESCE(@Address, `Address`) FROM `TblBranch` ORDER BY `Id` LIMIT 1;";
                        // A blank WarehouseAddress is turned into null so that COALESCE uses the
                        // branch's Address instead. For example, with an address of "   " the
                        // warehouse takes the branch address, while "Dock 2" is stored as given.
                        await cn.ExecuteAsync(SqlQuery,
                            new
                            {
                                Code   = string.IsNullOrWhiteSpace(setup?.WarehouseCode)    ? "WH-1"          : setup.WarehouseCode.Trim(),
                                Name   = string.IsNullOrWhiteSpace(setup?.WarehouseName)    ? "Main Warehouse": setup.WarehouseName.Trim(),
                                Address= string.IsNullOrWhiteSpace(setup?.WarehouseAddress)? null             : setup.WarehouseAddress
                            },
                            transaction: transaction);
                    }

                    SqlQuery = "SELECT COUNT(*) FROM `TblAccountTypes`;";
                    // The account types get fixed Ids from 1 to 17. Later SQL in this method
                    // relies on them; for example, the payment-mode fallback selects AccTypeId 16,
                    // which is 'Bank' in this list.
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                    {
                        SqlQuery = @"
                                    INSERT INTO `TblAccountTypes` (`Id`, `TypeName`, `MasterType`, `ValueIncreaseBy`, `SortOrder`) VALUES
                                    -- SortOrder follows the financial statements: assets, liabilities, equity, income, costs.
                                    (1, 'Accounts Payable', 3, 'Credit', 7),
                                    (2, 'Accounts Receivable', 2, 'Debit', 3),
                                    (3, 'Capital / Equity', 1, 'Credit', 12),
                                    (4, 'Cheque or Saving', 2, 'Debit', 2),
                                    (5, 'Cost of Goods Sold', 4, 'Debit', 14),
                                    (6, 'Credit Card Account', 3, 'Credit', 8),
                                    (7, 'Expense', 4, 'Debit', 15),
                                    (8, 'Fixed Asset', 2, 'Debit', 5),
                                    (9, 'Income', 5, 'Credit', 13),
                                    (10, 'Long Term Liability', 3, 'Credit', 11),
                                    (11, 'Other Asset', 2, 'Debit', 6),
                                    (12, 'Other Current Asset', 2, 'Debit', 4),
                                    (13, 'Other Current Liability', 3, 'Credit', 9),
                                    (14, 'Other Expense', 4, 'Debit', 17),
                                    (15, 'Other Income', 5, 'Credit', 16),
                                    (16, 'Bank', 2, 'Debit', 1),
                                    (17, 'Bank Loan', 3, 'Credit', 10)
                                    
                                    ;";
                        // The insert runs only on an empty table. A table holding different types
                        // under the same Ids is not corrected.
                        await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                    }

                    SqlQuery = "SELECT COUNT(*) FROM `TblRole`;";
                    // The Admin role and its initial rights are created only when no role exists
                    // at all. A database that already has roles goes straight to Step 4.
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction, commandTimeout: 180) == 0)
                    {
                        // Step 1: Create the "Admin" role
                        SqlQuery = @"
                                    INSERT INTO `TblRole` (`RoleName`, `Description`, `CreatedAt`) 
                                    VALUES ('Admin', 'System Administrator with full master access privileges', UTC_TIMESTAMP());
                                    SELECT LAST_INSERT_ID();";
                        int adminRoleId = await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction);

                        // Step 2: Clean up any existing permissions for this RoleId to avoid PK collision
                        SqlQuery = "DELETE FROM `TblRoleRight` WHERE RoleId=@RoleId";
                        // Any TblRoleRight rows left under the new role's Id are removed. This
                        // ensures the upserts below start from nothing for that role.
                        await cn.ExecuteAsync(SqlQuery, new { RoleId = adminRoleId }, transaction, commandTimeout: 180);

                        // Step 3: Insert full permissions for every activity
                        var activityIds = Enum.GetValues(typeof(AppActivity)).Cast<int>();
                        // Every right is set to 1 except CancelRight, which comes from
                        // ActivityRegistry.IsCancellable for each activity. The ON DUPLICATE KEY
                        // clause applies the same values if a row for the role and activity
                        // already exists.
                        SqlQuery = @"
                                    INSERT INTO `TblRoleRight` 
                                    (`RoleId`, `Activity`, `ViewRight`, `CreateRight`, `ModifyOneDayRight`, `ModifyRight`, `CancelRight`, `DeleteRight`, `PrintRight`)
                                    VALUES
                                    (@RoleId, @ActivityId, 1, 1, 1, 1, @Cancel, 1, 1)
                                    ON DUPLICATE KEY UPDATE
                                    `ViewRight` = 1, `CreateRight` = 1, `ModifyOneDayRight` = 1, `ModifyRight` = 1, `CancelRight` = @Cancel, `DeleteRight` = 1, `PrintRight` = 1;";
                        
                        // One statement runs per AppActivity value. The number of round trips
                        // therefore grows with the size of the enum, all inside the same
                        // transaction.
                        foreach (int activityId in activityIds)
                        {
                            await cn.ExecuteAsync(SqlQuery, new { RoleId = adminRoleId, ActivityId = activityId, Cancel = ActivityRegistry.IsCancellable((AppActivity)activityId) }, transaction, commandTimeout: 180);
                        }
                    }

                    // Step 4: Add any activity the Admin role is still missing (also for roles that already existed)
                    SqlQuery = @"
                                INSERT INTO `TblRoleRight`
                                (`RoleId`, `Activity`, `ViewRight`, `CreateRight`, `ModifyOneDayRight`, `ModifyRight`, `CancelRight`, `DeleteRight`, `PrintRight`)
                                SELECT r.`Id`, @ActivityId, 1, 1, 1, 1, @Cancel, 1, 1 FROM `TblRole` r
                                WHERE r.`RoleName` = 'Admin'
                                  AND NOT EXISTS (SELECT 1 FROM `TblRoleRight` x WHERE x.`RoleId` = r.`Id` AND x.`Activity` = @ActivityId);";
                    // This loop runs on every call. Just after Step 3 it inserts nothing, because
                    // NOT EXISTS finds the rows already there. On older databases it adds only the
                    // activities with no row, and existing rows keep whatever rights they hold. It
                    // affects every role named 'Admin', and none if there is no such role.
                    foreach (int activityId in Enum.GetValues(typeof(AppActivity)).Cast<int>())
                    {
                        // The role Id is found by the SELECT on RoleName, so no role Id parameter
                        // is needed. The activity and its cancel flag are the only values bound.
                        await cn.ExecuteAsync(SqlQuery, new { ActivityId = activityId, Cancel = ActivityRegistry.IsCancellable((AppActivity)activityId) }, transaction, commandTimeout: 180);
                    }

                    // Master user: created once per company database, updated on later runs
                    if (company.Users == null || company.Users.Count(x => x.IsMaster) == 0)
                    {
                        // A null Users list, or one with no IsMaster entry, aborts the run. The
                        // rollback then undoes the company row, reference lists and role data
                        // written above.
                        throw new Exception("No master user found!!!. Update company data and try again...");
                    }
                    // FirstOrDefault takes the first user flagged IsMaster. Any further master
                    // entries in the list are ignored.
                    CompanyUser? masterUser = company.Users.FirstOrDefault(x => x.IsMaster);
                    if (masterUser == null)
                    {
                        throw new Exception("No master user found!!!. Update company data and try again...");
                    }

                    // Resolve the Admin role's current id by name so the master user's RoleId always matches TblRole.
                    SqlQuery = "SELECT `Id` FROM `TblRole` WHERE `RoleName` = 'Admin' LIMIT 1;";
                    // The role Id is looked up by name instead of reusing adminRoleId, because the
                    // role may have come from an earlier run. A missing row gives 0 here, which
                    // the check below turns into an error.
                    int resolvedRoleId = await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction);
                    if (resolvedRoleId == 0)
                    { throw new Exception("Failed to update Master user!!!, User role with Admin name not found..."); }

                    // check for user setup for the master user
                    SqlQuery = "SELECT COUNT(*) FROM `TblAppUser` WHERE IsMaster=1;";
                    // The master user is inserted when no row has IsMaster=1 and updated
                    // otherwise. This keeps a single master row across repeated runs.
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction, commandTimeout: 180) == 0)
                    {
                        SqlQuery = @"
                                INSERT INTO `TblAppUser` 
                                (`Name`, `Email`, `Password`, `RoleId`, `IsMaster`, `IsActive`, `HasAllBranchAccess`) 
                                VALUES 
                                (@Name, @Email, @Password, @RoleId, @IsMaster, @IsActive, 1);";
                        // On insert, the name is fixed to "Admin", the email and password come
                        // from company.Email and company.MasterPassword, and HasAllBranchAccess is
                        // always 1. The password value is written as it is passed in.
                        await cn.ExecuteAsync(SqlQuery, 
                            new { Name = "Admin",
                                  Email = company.Email, 
                                  Password = company.MasterPassword,
                                  RoleId = resolvedRoleId,
                                  IsMaster = (int)1,
                                  IsActive = masterUser.IsActive}
                            , transaction: transaction, commandTimeout: 180);
                    }
                    else
                    {
                        // The update matches every row with IsMaster=1. It changes only Email,
                        // Password and IsActive, taken from masterUser; RoleId and Name keep their
                        // stored values.
                        SqlQuery = @"UPDATE TblAppUser 
                                        SET Email=@Email,Password=@Password,IsActive=@IsActive 
                                        WHERE IsMaster=1";
                        await cn.ExecuteAsync(SqlQuery, 
                            new { Name = "Admin",
                                  Email = masterUser.Email,
                                  Password = masterUser.Password,
                                  IsActive = masterUser.IsActive}
                            , transaction: transaction, commandTimeout: 180);
                    }

                SqlQuery = "SELECT COUNT(*) FROM `TblCountries`;";
                // Countries are seeded only into an empty table, with their ISO numeric code as
                // Id. INSERT IGNORE skips any row whose key clashes instead of failing the
                // transaction.
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction, commandTimeout: 180) == 0)
                {
                    // ISO 3166-1 countries with Arabic names; all are seeded inactive.
                    SqlQuery = @"
INSERT IGNORE INTO `TblCountries` (`Id`, `Code`, `Name`, `RegionalName`) VALUES
(4, 'AF', 'Afghanistan', 'أفغانستان'),
(8, 'AL', 'Albania', 'ألبانيا'),
(12, 'DZ', 'Algeria', 'الجزائر'),
(16, 'AS', 'American Samoa', 'ساموا الأمريكية'),
(20, 'AD', 'Andorra', 'أندورا'),
(24, 'AO', 'Angola', 'أنغولا'),
(660, 'AI', 'Anguilla', 'أنجويلا'),
(10, 'AQ', 'Antarctica', 'أنتاركتيكا'),
(28, 'AG', 'Antigua and Barbuda', 'أنتيجوا وبربودا'),
(32, 'AR', 'Argentina', 'الأرجنتين'),
(51, 'AM', 'Armenia', 'أرمينيا'),
(533, 'AW', 'Aruba', 'أروبا'),
(36, 'AU', 'Australia', 'أستراليا'),
(40, 'AT', 'Austria', 'النمسا'),
(31, 'AZ', 'Azerbaijan', 'أذربيجان'),
(44, 'BS', 'Bahamas', 'جزر البهاما'),
(48, 'BH', 'Bahrain', 'البحرين'),
(50, 'BD', 'Bangladesh', 'بنجلاديش'),
(52, 'BB', 'Barbados', 'باربادوس'),
(112, 'BY', 'Belarus', 'بيلاروسيا'),
(56, 'BE', 'Belgium', 'بلجيكا'),
(84, 'BZ', 'Belize', 'بليز'),
(204, 'BJ', 'Benin', 'بنين'),
(60, 'BM', 'Bermuda', 'برمودا'),
(64, 'BT', 'Bhutan', 'بوتان'),
(68, 'BO', 'Bolivia', 'بوليفيا'),
(535, 'BQ', 'Bonaire, Sint Eustatius and Saba', 'بونير وسينت أوستاتيوس وسابا'),
(70, 'BA', 'Bosnia and Herzegovina', 'البوسنة والهرسك'),
(72, 'BW', 'Botswana', 'بوتسوانا'),
(74, 'BV', 'Bouvet Island', 'جزيرة بوفيه'),
(76, 'BR', 'Brazil', 'البرازيل'),
(86, 'IO', 'British Indian Ocean Territory', 'إقليم المحيط الهندي البريطاني'),
(96, 'BN', 'Brunei Darussalam', 'بروناي دار السلام'),
(100, 'BG', 'Bulgaria', 'بلغاريا'),
(854, 'BF', 'Burkina Faso', 'بوركينا فاسو'),
(108, 'BI', 'Burundi', 'بوروندي'),
(132, 'CV', 'Cabo Verde', 'كابو فيردي'),
(116, 'KH', 'Cambodia', 'كمبوديا'),
(120, 'CM', 'Cameroon', 'الكاميرون'),
(124, 'CA', 'Canada', 'كندا'),
(136, 'KY', 'Cayman Islands', 'جزر كايمان'),
(140, 'CF', 'Central African Republic', 'جمهورية أفريقيا الوسطى'),
(148, 'TD', 'Chad', 'تشاد'),
(152, 'CL', 'Chile', 'شيلي'),
(156, 'CN', 'China', 'الصين'),
(162, 'CX', 'Christmas Island', 'جزيرة الكريسماس'),
(166, 'CC', 'Cocos (Keeling) Islands', 'جزر كوكوس (كيلينغ)'),
(170, 'CO', 'Colombia', 'كولومبيا'),
(174, 'KM', 'Comoros', 'جزر القمر'),
(178, 'CG', 'Congo', 'الكونغو'),
(180, 'CD', 'Congo (Democratic Republic of the)', 'جمهورية الكونغو الديمقراطية'),
(184, 'CK', 'Cook Islands', 'جزر كوك'),
(188, 'CR', 'Costa Rica', 'كوستاريكا'),
(384, 'CI', 'Côte d''Ivoire', 'ساحل العاج'),
(191, 'HR', 'Croatia', 'كرواتيا'),
(192, 'CU', 'Cuba', 'كوبا'),
(531, 'CW', 'Curaçao', 'كوراساو'),
(196, 'CY', 'Cyprus', 'قبرص'),
(203, 'CZ', 'Czechia', 'تشيكيا'),
(208, 'DK', 'Denmark', 'الدانمرك'),
(262, 'DJ', 'Djibouti', 'جيبوتي'),
(212, 'DM', 'Dominica', 'دومينيكا'),
(214, 'DO', 'Dominican Republic', 'جمهورية الدومينيكان'),
(218, 'EC', 'Ecuador', 'الإكوادور'),
(818, 'EG', 'Egypt', 'مصر'),
(222, 'SV', 'El Salvador', 'السلفادور'),
(226, 'GQ', 'Equatorial Guinea', 'غينيا الاستوائية'),
(232, 'ER', 'Eritrea', 'إريتريا'),
(233, 'EE', 'Estonia', 'إستونيا'),
(748, 'SZ', 'Eswatini', 'إسواتيني'),
(231, 'ET', 'Ethiopia', 'إثيوبيا'),
(238, 'FK', 'Falkland Islands (Malvinas)', 'جزر فوكلاند (مالفيناس)'),
(234, 'FO', 'Faroe Islands', 'جزر فارو'),
(242, 'FJ', 'Fiji', 'فيجي'),
(246, 'FI', 'Finland', 'فنلندا'),
(250, 'FR', 'France', 'فرنسا'),
(254, 'GF', 'French Guiana', 'غويانا الفرنسية'),
(258, 'PF', 'French Polynesia', 'بولينيزيا الفرنسية'),
(260, 'TF', 'French Southern Territories', 'الأقاليم الجنوبية الفرنسية'),
(266, 'GA', 'Gabon', 'الغابون'),
(270, 'GM', 'Gambia', 'غامبيا'),
(268, 'GE', 'Georgia', 'جورجيا'),
(276, 'DE', 'Germany', 'ألمانيا'),
(288, 'GH', 'Ghana', 'غانا'),
(292, 'GI', 'Gibraltar', 'جبل طارق'),
(300, 'GR', 'Greece', 'اليونان'),
(304, 'GL', 'Greenland', 'جرينلاند'),
(308, 'GD', 'Grenada', 'غرينادا'),
(312, 'GP', 'Guadeloupe', 'غوادلوب'),
(316, 'GU', 'Guam', 'غوام'),
(320, 'GT', 'Guatemala', 'غواتيمالا'),
(831, 'GG', 'Guernsey', 'غيرنزي'),
(324, 'GN', 'Guinea', 'غينيا'),
(624, 'GW', 'Guinea-Bissau', 'غينيا بيساو'),
(328, 'GY', 'Guyana', 'غويانا'),
(332, 'HT', 'Haiti', 'هايتي'),
(334, 'HM', 'Heard Island and McDonald Islands', 'جزيرة هيرد وجزر ماكدونالد'),
(336, 'VA', 'Holy See', 'الكرسي الرسولي'),
(340, 'HN', 'Honduras', 'هندوراس'),
(344, 'HK', 'Hong Kong', 'هونغ كونغ'),
(348, 'HU', 'Hungary', 'المجر'),
(352, 'IS', 'Iceland', 'آيسلندا'),
(356, 'IN', 'India', 'الهند'),
(360, 'ID', 'Indonesia', 'إندونيسيا'),
(364, 'IR', 'Iran (Islamic Republic of)', 'إيران'),
(368, 'IQ', 'Iraq', 'العراق'),
(372, 'IE', 'Ireland', 'أيرلندا'),
(833, 'IM', 'Isle of Man', 'جزيرة مان'),
(376, 'IL', 'Israel', 'إسرائيل'),
(380, 'IT', 'Italy', 'إيطاليا'),
(388, 'JM', 'Jamaica', 'جامايكا'),
(392, 'JP', 'Japan', 'اليابان'),
(832, 'JE', 'Jersey', 'جيرسي'),
(400, 'JO', 'Jordan', 'الأردن'),
(398, 'KZ', 'Kazakhstan', 'كازاخستان'),
(404, 'KE', 'Kenya', 'كينيا'),
(296, 'KI', 'Kiribati', 'كيريباتي'),
(408, 'KP', 'Korea (Democratic People''s Republic of)', 'كوريا الشمالية'),
(410, 'KR', 'Korea (Republic of)', 'كوريا الجنوبية'),
(414, 'KW', 'Kuwait', 'الكويت'),
(417, 'KG', 'Kyrgyzstan', 'قيرغيزستان'),
(418, 'LA', 'Lao People''s Democratic Republic', 'لاوس'),
(428, 'LV', 'Latvia', 'لاتفيا'),
(422, 'LB', 'Lebanon', 'لبنان'),
(426, 'LS', 'Lesotho', 'ليسوتو'),
(430, 'LR', 'Liberia', 'ليبيريا'),
(434, 'LY', 'Libya', 'ليبيا'),
(438, 'LI', 'Liechtenstein', 'ليختنشتاين'),
(440, 'LT', 'Lithuania', 'ليتوانيا'),
(442, 'LU', 'Luxembourg', 'لوكسمبورغ'),
(446, 'MO', 'Macao', 'ماكاو'),
(807, 'MK', 'North Macedonia', 'مقدونيا الشمالية'),
(450, 'MG', 'Madagascar', 'مدغشقر'),
(454, 'MW', 'Malawi', 'ملاوي'),
(458, 'MY', 'Malaysia', 'ماليزيا'),
(462, 'MV', 'Maldives', 'جزر المالديف'),
(466, 'ML', 'Mali', 'مالي'),
(470, 'MT', 'Malta', 'مالطا'),
(584, 'MH', 'Marshall Islands', 'جزر مارشال'),
(474, 'MQ', 'Martinique', 'مارتينيك'),
(478, 'MR', 'Mauritania', 'موريتانيا'),
(480, 'MU', 'Mauritius', 'موريشيوس'),
(175, 'YT', 'Mayotte', 'مايوت'),
(484, 'MX', 'Mexico', 'المكسيك'),
(583, 'FM', 'Micronesia (Federated States of)', 'ميكرونيزيا'),
(498, 'MD', 'Moldova (Republic of)', 'مولدوفا'),
(492, 'MC', 'Monaco', 'موناكو'),
(496, 'MN', 'Mongolia', 'منغوليا'),
(499, 'ME', 'Montenegro', 'الجبل الأسود'),
(500, 'MS', 'Montserrat', 'مونتسرات'),
(504, 'MA', 'Morocco', 'المغرب'),
(508, 'MZ', 'Mozambique', 'موزمبيق'),
(104, 'MM', 'Myanmar', 'ميانمار'),
(516, 'NA', 'Namibia', 'ناميبيا'),
(520, 'NR', 'Nauru', 'ناورو'),
(524, 'NP', 'Nepal', 'نيبال'),
(528, 'NL', 'Netherlands', 'هولندا'),
(540, 'NC', 'New Caledonia', 'كاليدونيا الجديدة'),
(554, 'NZ', 'New Zealand', 'نيوزيلندا'),
(558, 'NI', 'Nicaragua', 'نيكاراجوا'),
(562, 'NE', 'Niger', 'النيجر'),
(566, 'NG', 'Nigeria', 'نيجيريا'),
(570, 'NU', 'Niue', 'نيوي'),
(574, 'NF', 'Norfolk Island', 'جزيرة نورفولك'),
(580, 'MP', 'Northern Mariana Islands', 'جزر ماريانا الشمالية'),
(578, 'NO', 'Norway', 'النرويج'),
(512, 'OM', 'Oman', 'عُمان'),
(586, 'PK', 'Pakistan', 'باكستان'),
(585, 'PW', 'Palau', 'بالاو'),
(275, 'PS', 'Palestine, State of', 'فلسطين'),
(591, 'PA', 'Panama', 'بنما'),
(598, 'PG', 'Papua New Guinea', 'بابوا غينيا الجديدة'),
(600, 'PY', 'Paraguay', 'باراغواي'),
(604, 'PE', 'Peru', 'بيرو'),
(608, 'PH', 'Philippines', 'الفلبين'),
(612, 'PN', 'Pitcairn', 'بيتكيرن'),
(616, 'PL', 'Poland', 'بولندا'),
(620, 'PT', 'Portugal', 'البرتغال'),
(630, 'PR', 'Puerto Rico', 'بورتوريكو'),
(634, 'QA', 'Qatar', 'قطر'),
(638, 'RE', 'Réunion', 'رِيُونِيُون'),
(642, 'RO', 'Romania', 'رومانيا'),
(643, 'RU', 'Russian Federation', 'روسيا الاتحادية'),
(646, 'RW', 'Rwanda', 'رواندا'),
(652, 'BL', 'Saint Barthélemy', 'سان بارتلمي'),
(654, 'SH', 'Saint Helena, Ascension and Tristan da Cunha', 'سانت هيلانة وأسينشين وتريستان دا كونا'),
(659, 'KN', 'Saint Kitts and Nevis', 'سانت كيتس ونيفيس'),
(662, 'LC', 'Saint Lucia', 'سانت لوسيا'),
(663, 'MF', 'Saint Martin (French part)', 'سانت مارتن (الجزء الفرنسي)'),
(666, 'PM', 'Saint Pierre and Miquelon', 'سان بيير وميكلون'),
(670, 'VC', 'Saint Vincent and the Grenadines', 'سانت فينسنت وغرينادين'),
(882, 'WS', 'Samoa', 'ساموا'),
(674, 'SM', 'San Marino', 'سان مارينو'),
(678, 'ST', 'Sao Tome and Principe', 'ساو تومي وبرينسيبي'),
(682, 'SA', 'Saudi Arabia', 'المملكة العربية السعودية'),
(686, 'SN', 'Senegal', 'السنغال'),
(688, 'RS', 'Serbia', 'صربيا'),
(690, 'SC', 'Seychelles', 'سيشل'),
(694, 'SL', 'Sierra Leone', 'سيراليون'),
(702, 'SG', 'Singapore', 'سنغافورة'),
(534, 'SX', 'Sint Maarten (Dutch part)', 'سينت مارتن (الجزء الهولندي)'),
(703, 'SK', 'Slovakia', 'سلوفاكيا'),
(705, 'SI', 'Slovenia', 'سلوفينيا'),
(90, 'SB', 'Solomon Islands', 'جزر سليمان'),
(706, 'SO', 'Somalia', 'الصومال'),
(710, 'ZA', 'South Africa', 'جنوب أفريقيا'),
(239, 'GS', 'South Georgia and the South Sandwich Islands', 'جورجيا الجنوبية وجزر ساندويتش الجنوبية'),
(728, 'SS', 'South Sudan', 'جنوب السودان'),
(724, 'ES', 'Spain', 'إسبانيا'),
(144, 'LK', 'Sri Lanka', 'سريلانكا'),
(729, 'SD', 'Sudan', 'السودان'),
(740, 'SR', 'Suriname', 'سورينام'),
(744, 'SJ', 'Svalbard and Jan Mayen', 'سفالبارد وجان ماين'),
(752, 'SE', 'Sweden', 'السويد'),
(756, 'CH', 'Switzerland', 'سويسرا'),
(760, 'SY', 'Syrian Arab Republic', 'الجمهورية العربية السورية'),
(158, 'TW', 'Taiwan, Province of China', 'تايوان'),
(762, 'TJ', 'Tajikistan', 'طاجيكستان'),
(834, 'TZ', 'Tanzania, United Republic of', 'تنزانيا'),
(764, 'TH', 'Thailand', 'تايلاند'),
(626, 'TL', 'Timor-Leste', 'تيمور الشرقية'),
(768, 'TG', 'Togo', 'توغو'),
(772, 'TK', 'Tokelau', 'توكيلاو'),
(776, 'TO', 'Tonga', 'تونغا'),
(780, 'TT', 'Trinidad and Tobago', 'ترينيداد وتوباغو'),
(788, 'TN', 'Tunisia', 'تونس'),
(792, 'TR', 'Türkiye', 'تركيا'),
(795, 'TM', 'Turkmenistan', 'تركمانستان'),
(796, 'TC', 'Turks and Caicos Islands', 'جزر تركس وكايكوس'),
(798, 'TV', 'Tuvalu', 'توفالو'),
(800, 'UG', 'Uganda', 'أوغندا'),
(804, 'UA', 'Ukraine', 'أوكرانيا'),
(784, 'AE', 'United Arab Emirates', 'الإمارات العربية المتحدة'),
(826, 'GB', 'United Kingdom of Great Britain and Northern Ireland', 'المملكة المتحدة'),
(581, 'UM', 'United States Minor Outlying Islands', 'جزر الولايات المتحدة الصغيرة النائية'),
(840, 'US', 'United States of America', 'الولايات المتحدة الأمريكية'),
(858, 'UY', 'Uruguay', 'أوروغواي'),
(860, 'UZ', 'Uzbekistan', 'أوزبكستان'),
(548, 'VU', 'Vanuatu', 'فانواتو'),(862, 'VE', 'Venezuela (Bolivarian Republic of)', 'فنزويلا'),(704, 'VN', 'Viet Nam', 'فيتنام'),(92, 'VG', 'Virgin Islands (British)', 'جزر العذراء البريطانية'),(850, 'VI', 'Virgin Islands (U.S.)', 'جزر العذراء الأمريكية'),(876, 'WF', 'Wallis and Futuna', 'واليس وفوتونا'),(732, 'EH', 'Western Sahara', 'الصحراء الغربية'),(887, 'YE', 'Yemen', 'اليمن'),(894, 'ZM', 'Zambia', 'زامبيا'),(716, 'ZW', 'Zimbabwe', 'زيمبابوي');";
                    // The whole list is a single statement with a three-minute timeout.
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                    // The UPDATE has no WHERE clause, but it runs only inside this branch, where
                    // the table was empty before the insert. So it reaches only the rows just
                    // added and never a tenant's own activation choices.
                    SqlQuery = "UPDATE `TblCountries` SET `IsActive`=0";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // master config data added from the application not in SQL                   
                if (setup != null) { await ApplySetupProfileAsync(cn, transaction, setup); }

                // chart of accounts - skipped when the choice is deferred to the Settings wizard
                SqlQuery = "SELECT COUNT(*) FROM `TblAccount`;";
                // The chart is seeded only into an empty TblAccount when choices are not deferred.
                // With no chart passed in, StandardChart() supplies one. The later preference and
                // payment-mode steps look up accounts in this table.
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0 && !deferChoices)
                    await SeedChartOfAccountsAsync(cn, transaction, chart ?? StandardChart());

                // Goods received not invoiced: account 220001 when present, otherwise the 1130005 inventory account.
                SqlQuery = @"
UPDATE `TblPreference`
SET `AccIdGoodsReceivedNotInvoiced` = (SELECT `Id` FROM `TblAccount`
    WHERE (`AccNumber` = '220001' AND `AccName` = 'Goods Received Not Invoiced') OR `AccNumber` = '1130005'
    ORDER BY `AccNumber` = '220001' DESC LIMIT 1)
WHERE `Id` = 1 AND `AccIdGoodsReceivedNotInvoiced` IS NULL;";
                // Only the preference row with Id 1 is changed, and only while the column is still
                // NULL, so a value already chosen is kept. ORDER BY AccNumber='220001' DESC puts
                // that match first, because a true comparison sorts as 1. If neither account
                // exists, the subquery gives NULL and the next run tries again.
                await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);

                // Voucher types
                SqlQuery = "SELECT COUNT(*) FROM `TblVoucherType`;";
                // The voucher types get fixed Ids, and later steps refer to 12 (Invoice), 14
                // (Invoice Pmt) and 50 (Group Receipt) by number. Changing an Id here breaks the
                // template steps below.
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    SqlQuery = @"
        INSERT INTO `TblVoucherType` 
        (`Id`, `Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`) 
        VALUES
        (1, 'Opening Balance', 'OB', 'Opening Balance', 0, 'OB-', 5, 2),
        (2, 'Journal Voucher', 'JV', 'Journal Voucher', 0, 'JV-', 5, 2),
        (3, 'Purchase Order', 'PO', 'Purchase Order', 0, 'PO-', 5, 2),
        (4, 'Reserved', 'SI', 'Reserved', 0, 'SI-', 5, 2),
        (5, 'Item Receipt', 'IR', 'Item Receipt', 0, 'IR-', 5, 2),
        (6, 'Bill', 'BL', 'Bill', 0, 'BL-', 5, 2),
        (7, 'Bill Pmt', 'BP', 'Bill Pmt', 0, 'BP-', 5, 2),
        (8, 'Credit', 'CRD', 'Credit', 0, 'CRD-', 5, 2),
        (9, 'Stock Issue', 'STI', 'Stock Issue', 0, 'STI-', 5, 2),
        (10, 'Job Order', 'JO', 'Job Order', 0, 'JO-', 5, 2),
        (11, 'Estimate', 'EST', 'Estimate', 0, 'EST-', 5, 2),
        (12, 'Invoice', 'INV', 'Invoice', 0, 'INV-', 5, 2),      
        (14, 'Invoice Pmt', 'IP', 'Invoice Pmt', 0, 'IP-', 5, 2),
        (15, 'Misc Receipt', 'MRPT', 'Misc Receipt', 0, 'MRPT-', 5, 2),
        (16, 'Misc Payment', 'MPMT', 'Misc Payment', 0, 'MPMT-', 5, 2),
        (17, 'Bank Deposit', 'BDEP', 'Bank Deposit', 0, 'BDEP-', 5, 2),       
        (21, 'Transfer Out', 'TrOut', 'Transfer Out', 0, 'TRO-', 5, 2),
        (22, 'Inventory Adjustment', 'IADJ', 'Inventory Adjustment', 0, 'IADJ-', 5, 2),
        (23, 'Transfer In', 'TrIn', 'Transfer In', 0, 'TRI-', 5, 2),
        (24, 'Build Assembly', 'BLDASM', 'Build Assembly', 0, 'BLDASM-', 5, 2),
        (25, 'Transfer Fund', 'TF', 'Transfer Fund', 0, 'TF-', 5, 2),
        (26, 'Inventory Usage', 'INVUSE', 'Inventory Usage', 0, 'INVUSE-', 5, 2),
        (27, 'Vendor Prepayment', 'VPPMT', 'Vendor Prepayment', 0, 'VPP-', 5, 2),
        (28, 'Customer Prepayment', 'CPPMT', 'Customer Prepayment', 0, 'CPP-', 5, 2),
        (29, 'Credit Memo', 'CM', 'Credit Memo', 0, 'CM-', 5, 2),
        (30, 'POS Sale', 'POS', 'POS Sale', 0, 'POS-', 5, 2),
        (31, 'Purchase Request', 'PRq', 'Purchase Request', 0, 'PRQ-', 5, 2), -- Changed 'PR' Code duplicate to 'PRq' to satisfy UNIQUE constraint
        (32, 'Fixed Asset Purchase Request', 'FAPR', 'Fixed Asset Purchase Request', 0, 'FAPR-', 5, 2),
        (33, 'Inventory Request', 'INVREQ', 'Inventory Request', 0, 'INVREQ-', 5, 2),
        (34, 'Quotation Request', 'QReq', 'Quotation Request', 0, 'QREQ-', 5, 2),
        (35, 'Sales Order', 'SO', 'Sales Order', 0, 'SO-', 5, 2),
        (36, 'Delivery Note', 'DNote', 'Delivery Note', 0, 'DN-', 5, 2),
        (37, 'Rent Out', 'ROut', 'Rent Out', 0, 'ROUT-', 5, 2),
        (38, 'Rent Return', 'RRtn', 'Rent Return', 0, 'RRTN-', 5, 2),
        (39, 'Pre-Delivery', 'PreDn', 'Pre-Delivery', 0, 'PDN-', 5, 2),
        (40, 'Landed Cost Allocation', 'LCA', 'Landed Cost Allocation', 0, 'LCA-', 5, 2),
        (41, 'Vendor Credit Refund', 'VCR', 'Vendor Credit Refund', 0, 'VCR-', 5, 2),
        (42, 'Customer Credit Refund', 'CCR', 'Customer Credit Refund', 0, 'CCR-', 5, 2),
        (43, 'Post Delivery Note', 'PDN', 'Post Delivery Note', 0, 'PDN-', 5, 2),  
        (44, 'Customer Opening Balance', 'COB', 'Customer Opening Balance', 0, 'COB-', 5, 2),  
        (45, 'Stock Transfer', 'STRF', 'Stock Transfer', 0, 'STRF-', 5, 2),  
        (46, 'Vendor Opening Balance', 'VOB', 'Vendor Opening Balance', 0, 'VOB-', 5, 2),  
        (47, 'PDC Receipt', 'PDCR', 'PDC Receipt', 0, 'PDCR-', 5, 2),   
        (48, 'PDC Payment', 'PDCP', 'PDC Payment', 0, 'PDCP-', 5, 2),   
        (49, 'Bank Reconciliation', 'BREC', 'Bank Reconciliation', 0, 'BREC-', 5, 2),
        (50, 'Group Receipt', 'GRCPT', 'Group Receipt print templates (numbered with Invoice Pmt)', 0, 'GRCPT-', 5, 2),
        (98, 'Ticket Sale', 'Tkt', 'Ticket Sale', 0, 'TKT-', 5, 2),
        (99, 'Ticket Void', 'Void', 'Ticket Void', 0, 'VOID-', 5, 2);";
                    // The insert happens only when the table is empty. Types added to this list
                    // later reach existing tenants only through separate statements, as with Group
                    // Receipt and Assembly Request further down.
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // Payment terms
                SqlQuery = "SELECT COUNT(*) FROM `TblPaymentTerm`;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction, commandTimeout: 180) == 0)
                {
                    // DAYS holds a plain day count, and EOM, EOM_PLUS_EOM and EOM_PLUS_DAYS carry
                    // the month-end options. For example, 'EOM+20' has EOM 'Y' with 20 extra days,
                    // while '30 Days' has DAYS 30 and no month-end flag.
                    SqlQuery = @"INSERT INTO `TblPaymentTerm` 
        (`ID`, `NAME`, `DESCR`, `DAYS`, `EOM`, `EOM_PLUS_EOM`, `EOM_PLUS_DAYS`) 
        VALUES
        (1, '7 Days', '7 Days from the date of the invoice', 7, 'N', 'N', 0),
        (2, '14 Days', '14 Days from the date of the invoice', 14, 'N', 'N', 0),
        (3, '30 Days', '30 Days from the date of the invoice', 30, 'N', 'N', 0),
        (4, 'EOM', 'Due at the end of the current month', 0, 'Y', 'N', 0),
        (5, 'EOM+20', 'Due at the end of the current month plus 20 days', 0, 'Y', 'N', 20),
        (6, 'EOM+EOM', 'Due at the end of the following Month', 0, 'Y', 'Y', 0),
        (7, 'Due on Receipt', 'Due at the time of receiving the invoice', 0, 'N', 'N', 0),
        (8, 'COD', 'Cash on Delivery', 0, 'N', 'N', 0),
        (9, 'CUSTOM', 'User can decide', 0, 'N', 'N', 0);";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // Payment modes, linked to the seeded cash / bank accounts
                SqlQuery = "SELECT COUNT(*) FROM `TblPaymentMode`;";
                // Payment modes need accounts, so this step is skipped whenever the chart step was
                // deferred. If the accounts were missing and nothing was inserted, the table stays
                // empty and a later run tries again.
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0 && !deferChoices)
                {
                    // Each mode first looks for its own non-group account number. Failing that, it
                    // takes the lowest-numbered non-group account of type 16. For example, a chart
                    // without 111002 but with a bank account 110002 links Card to 110002. Modes
                    // that find neither are dropped by the outer WHERE.
                    SqlQuery = @"
INSERT INTO `TblPaymentMode` (`ModeName`, `DefAccId`, `IsCash`, `Active`)
SELECT x.`ModeName`, x.`DefAccId`, x.`IsCash`, 1
FROM (
    SELECT m.`ModeName`, m.`IsCash`, COALESCE(
               (SELECT `Id` FROM `TblAccount` WHERE `AccNumber` = m.`AccNumber` AND `IsGroup` = 0 LIMIT 1),
               (SELECT `Id` FROM `TblAccount` WHERE `AccTypeId` = 16 AND `IsGroup` = 0 ORDER BY `AccNumber` LIMIT 1)) AS DefAccId
    FROM (SELECT 'Cash' AS ModeName, '110001' AS AccNumber, 1 AS IsCash
          UNION ALL SELECT 'Card', '111002', 0
          UNION ALL SELECT 'Bank Transfer', '110003', 0) m
) x
WHERE x.`DefAccId` IS NOT NULL;";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // With no setup, taxes are seeded. With a setup, its SeedTaxes value decides.
                // Deferred choices skip this step in both cases.
                if (!deferChoices && (setup?.SeedTaxes ?? true))
                    await SeedDefaultTaxesAsync(cn, transaction, company);

                // The HR defaults receive the company as well as the shared transaction, and they
                // are skipped like the other deferred choices.
                if (!deferChoices)
                    await SeedHrDefaultsAsync(cn, transaction, company);

                // Document defaults run on every call, whether or not choices are deferred. Any
                // duplicate handling is left to that method.
                await SeedDocumentDefaultsAsync(cn, transaction);

                // Client types
                SqlQuery = "SELECT COUNT(*) FROM `TblClientType`;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // The client types get fixed Ids 1 to 15, with SortOrder equal to Id. TypeCode
                    // holds one of two letters as seeded here.
                    SqlQuery = @"INSERT INTO `TblClientType` (`Id`, `TypeCode`, `TypeName`, `SortOrder`) VALUES
        (1, 'C', 'Commercial', 1),
        (2, 'C', 'From Advertisement', 2),
        (3, 'C', 'Referral', 3),
        (4, 'C', 'Residential', 4),
        (5, 'C', 'Retail', 5),
        (6, 'C', 'Wholesale', 6),
        (7, 'V', 'Consultant', 7),
        (8, 'V', 'Equipment', 8),
        (9, 'V', 'Materials', 9),
        (10, 'V', 'Permits', 10),
        (11, 'V', 'Subcontractors', 11),
        (12, 'V', 'Supplies', 12),
        (13, 'V', 'Tax agency', 13),
        (14, 'V', 'Utility', 14),
        (15, 'C', 'Social Media', 15);";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // Units
                SqlQuery = "SELECT COUNT(*) FROM `TblUnits`;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // The units have no explicit Id, so their keys come from the table's
                    // auto-increment. Each row carries only a code and a name.
                    SqlQuery = @"
        INSERT INTO `TblUnits` (`Code`, `Name`) VALUES
        ('PCS', 'Pieces'),
        ('KG', 'Kilograms'),
        ('BOX', 'Box'),
        ('LTR', 'Liters'),
        ('MTR', 'Meters'),
        ('HRS', 'Hours');";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // Item types
                SqlQuery = "SELECT COUNT(*) FROM `TblItemType`;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // Only types 1 to 4 are inserted on an empty table. Types 5 and 6 are handled
                    // by the statement that follows.
                    SqlQuery = @"
        INSERT INTO `TblItemType` (`Id`, `TypeName`, `SortOrder`) VALUES
        (1, 'Service', 1),
        (2, 'Inventory', 2),    
        (3, 'Inventory Assembly', 3),       
        (4, 'FixedAsset', 4);";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // INSERT IGNORE runs on every call. A table seeded earlier with only types 1 to 4
                // therefore gains 5 and 6, and any existing row with those Ids is left untouched.
                SqlQuery = "INSERT IGNORE INTO `TblItemType` (`Id`, `TypeName`, `SortOrder`) VALUES (5, 'Menu Item', 5), (6, 'Combo', 6);";
                await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);

                // Pos Setting — ALWAYS create if it doesn't exist
                SqlQuery = "INSERT IGNORE INTO `TblPosSetting` (`Id`) VALUES (1);";
                // The settings row with Id 1 is created on every call when it is absent. INSERT
                // IGNORE leaves an existing row and its values as they are.
                await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);

                // Pos Tender — create if missing
                SqlQuery = "SELECT COUNT(*) FROM `TblPosTender`;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // The two tenders carry their English and Arabic names, a TenderType value and
                    // an OpensDrawer flag, and are ordered by SortOrder.
                    SqlQuery = @"
INSERT INTO `TblPosTender` (`Name`, `RegionalName`, `TenderType`, `OpensDrawer`, `SortOrder`) VALUES
('Cash', 'نقدي', 1, 1, 1),
('Card', 'بطاقة', 2, 0, 2);";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // Pos Reason — create if missing
                SqlQuery = "SELECT COUNT(*) FROM `TblPosReason`;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // Each reason has an English and an Arabic text, grouped by the ReasonType
                    // number.
                    SqlQuery = @"
INSERT INTO `TblPosReason` (`ReasonType`, `Text`, `RegionalText`) VALUES
(1, 'Customer changed mind', 'العميل غيّر رأيه'),
(1, 'Wrong order', 'طلب خاطئ'),
(1, 'Spilled / damaged', 'انسكب / تلف'),
(2, 'Change top-up', 'تعزيز الفكة'),
(3, 'Bought supplies', 'شراء مستلزمات'),
(4, 'Give change', 'صرف فكة'),
(5, 'Customer complaint', 'شكوى عميل');";
                    await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);
                }

                // Group Receipt voucher type (Id=50) for tenants whose voucher types were seeded before it existed.
                SqlQuery = @"
INSERT INTO `TblVoucherType` (`Id`, `Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`)
SELECT 50, 'Group Receipt', 'GRCPT', 'Group Receipt print templates (numbered with Invoice Pmt)', 0, 'GRCPT-', 5, 2
WHERE NOT EXISTS (SELECT 1 FROM `TblVoucherType` WHERE `Id` = 50 OR `Code` = 'GRCPT');";
                // The insert is skipped when any row already uses Id 50 or the code GRCPT. On a
                // freshly seeded table it does nothing, because the voucher-type list above
                // already includes Id 50.
                await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);

                // Assembly Request voucher type, added by code when missing.
                SqlQuery = @"
INSERT INTO `TblVoucherType` (`Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`)
SELECT 'Assembly Request', 'ASMREQ', 'Assembly Request', 0, 'ASMREQ-', 5, 2
WHERE NOT EXISTS (SELECT 1 FROM `TblVoucherType` WHERE `Code` = 'ASMREQ');";
                // Assembly Request has no fixed Id, so its key comes from auto-increment and
                // differs between databases. Code must refer to it by its code 'ASMREQ', not by
                // number.
                await cn.ExecuteAsync(SqlQuery, transaction: transaction, commandTimeout: 180);

                // The wizard settings are applied only when a setup is given, and only after the
                // reference tables and voucher types above exist.
                if (setup != null)
                    await ApplySetupSettingsAsync(cn, transaction, setup);

                // Receipt templates chosen in the wizard - before the template seeds below.
                if (setup != null)
                    await ApplySetupTemplatesAsync(cn, transaction, setup);

                // Invoice print format: seed the default bilingual Tax Invoice template when the tenant
                // has none for the Invoice voucher type (id 12). A tenant's own templates are never replaced.
                SqlQuery = "SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = 12;";
                // Any template for type 12 present at this point blocks the default, including one
                // just added by ApplySetupTemplatesAsync. The default is also skipped when choices
                // are deferred.
                if (!deferChoices && await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // An aggregate with no GROUP BY always returns one row, so the insert always
                    // happens. MIN(Id) over no master users is NULL, and COALESCE then makes
                    // UserIdAdd 1. With master users 3 and 7 it is 3.
                    SqlQuery = @"
INSERT INTO `TblVoucherTemplate` (`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)
SELECT 12, 'Tax Invoice (bilingual)', 1, @HtmlContent, 'A4', 'Portrait', COALESCE(MIN(`Id`), 1)
FROM `TblAppUser` WHERE `IsMaster` = 1;";
                    // The HTML is bound as a parameter from DefaultTaxInvoiceTemplate and is not
                    // spliced into the SQL text.
                    await cn.ExecuteAsync(SqlQuery, new { HtmlContent = DefaultTaxInvoiceTemplate },
                        transaction: transaction, commandTimeout: 180);
                }

                // Same guard for the Customer Payment Receipt (voucher type 14).
                SqlQuery = "SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = 14;";
                // This uses the same guard as the Invoice template, applied to voucher type 14.
                if (!deferChoices && await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction) == 0)
                {
                    // UserIdAdd is resolved the same way: the lowest master user Id, or 1 when
                    // there is none.
                    SqlQuery = @"
INSERT INTO `TblVoucherTemplate` (`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)
SELECT 14, 'Customer Payment Receipt', 1, @HtmlContent, 'A4', 'Portrait', COALESCE(MIN(`Id`), 1)
FROM `TblAppUser` WHERE `IsMaster` = 1;";
                    await cn.ExecuteAsync(SqlQuery, new { HtmlContent = DefaultCustomerPaymentTemplate },
                        transaction: transaction, commandTimeout: 180);
                }

                // Group receipt starter template, only when the Group Receipt voucher type exists and has no template yet.
                SqlQuery = @"
SELECT (SELECT COUNT(*) FROM `TblVoucherType` WHERE `Id` = 50 AND `Code` = 'GRCPT') = 1
   AND (SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = 50) = 0;";
                // One SELECT returns both conditions combined with AND, and MySQL yields 1 or 0,
                // which Dapper reads as a bool. The type must match both Id 50 and code GRCPT. If
                // Id 50 holds a different code, no template is added.
                if (!deferChoices && await cn.ExecuteScalarAsync<bool>(SqlQuery, transaction: transaction))
                {
                    // The Group Receipt template is inserted with the same UserIdAdd rule, marked
                    // as the default and set to A4 portrait.
                    SqlQuery = @"
INSERT INTO `TblVoucherTemplate` (`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)
SELECT 50, 'Group Receipt', 1, @HtmlContent, 'A4', 'Portrait', COALESCE(MIN(`Id`), 1)
FROM `TblAppUser` WHERE `IsMaster` = 1;";
                    // The HTML comes from DefaultGroupReceiptTemplate and is bound as a parameter.
                    await cn.ExecuteAsync(SqlQuery, new { HtmlContent = DefaultGroupReceiptTemplate },
                        transaction: transaction, commandTimeout: 180);
                }

                // The commit happens only after every step, including the helper methods, has
                // succeeded. Until then none of the rows are committed.
                transaction.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback undoes every insert and update made in this call, including
                    // those made by the helper methods, because they all ran under this
                    // transaction.
                    transaction.Rollback();
                    // The caller receives a new Exception with the same message text. The outer
                    // catch then wraps it once more in the same way.
                    throw new Exception(ex.Message);
                }
            }
            catch (Exception ex)
            {
                // This catch handles failures from opening the connection, starting the
                // transaction, and the re-thrown inner exception. In every case it throws a new
                // Exception with the original message.
                throw new Exception(ex.Message);
            }
        }
    }
}
