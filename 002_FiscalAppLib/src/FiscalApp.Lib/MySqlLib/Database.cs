/*
 * Creates and upgrades the platform's master database, prepares a tenant's own database, and holds
 * the standard trading chart of accounts with the preference accounts it maps. OptimizeCompanyDb
 * creates the master tables in foreign-key order with CREATE TABLE IF NOT EXISTS. It then adds
 * later columns and constraints through EnsureColumnAsync and EnsureConstraintAsync, seeds one
 * default setting, backfills onboarding state once, and seeds the chart and template libraries.
 * OptimizeTenantDatabase checks the company and runs four setup steps on one connection opened
 * from the company's connection string. StandardChart copies the static chart and preference list
 * into a ChartTemplateContent.
 */
using Dapper;
using FiscalApp.Lib.Repositories;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CompanyModels;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        #region platform level (master) database

        /// <summary>
        /// Protected, so instances come only from derived classes. The tenant context goes straight
        /// to the MySqlDb base constructor, and nothing else is initialised here.
        /// </summary>
        protected Database(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Creates and upgrades the master tables in dependency order: every table must exist
        /// before a later one declares a foreign key to it. No transaction wraps the steps, and
        /// MySQL commits each DDL statement on its own, so a failure part way leaves the earlier
        /// tables in place. Because each schema step skips what already exists, calling the method
        /// again continues from there. SqlQuery is overwritten before each ExecuteAsync, so a new
        /// statement must be assigned right before its call.
        /// </summary>
        protected async Task OptimizeCompanyDb()
        {
            //---- company table
            SqlQuery = @"
CREATE TABLE IF NOT EXISTS TblCompanies (
    Id INT PRIMARY KEY AUTO_INCREMENT,
    CompanyName VARCHAR(255) NOT NULL,
    Address VARCHAR(500) NULL,
    PhoneNo VARCHAR(100) NULL,
    Email VARCHAR(100) NULL,MasterPassword VARCHAR(100) NULL,
    WebSite VARCHAR(100) NULL,
    FirstMonth INT NULL,
    CountryId INT NULL,
    CountryName VARCHAR(100) NULL,
    CountryCode VARCHAR(100) NULL,
    CityId INT NULL,
    CityCode VARCHAR(100) NULL,
    LogoImage VARCHAR(255) NULL,           
    CompanyRegName VARCHAR(100) NULL,
    CompanyRegRegionalName VARCHAR(100) NULL,
    CompanyRegNumber VARCHAR(100) NULL,
    CompanyVatRegNumber VARCHAR(100) NULL,
    BuildingNo VARCHAR(100) NULL,
    StreetName VARCHAR(100) NULL,
    District VARCHAR(100) NULL,
    PostalCode VARCHAR(100) NULL,
    AdditionalNo VARCHAR(100) NULL,
    DbConnectionString VARCHAR(500) NOT NULL,  
    MaxBranchLimit INT NOT NULL DEFAULT 0,
    MaxUserLimit INT NOT NULL DEFAULT 0,
    SecretCode VARCHAR(36) NOT NULL DEFAULT (UUID()),     
    InitDBResult VARCHAR(500) NULL,
    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    IsActive BOOLEAN DEFAULT 1
);";
            // TblCompanies comes first because the user, subscription, device-route and e-invoice
            // tables point to it. The UUID() expression default gives each new company its own
            // 36-character SecretCode, which exactly fills VARCHAR(36). CREATE TABLE IF NOT EXISTS
            // leaves an existing table untouched, so editing this definition changes only newly
            // created databases. An existing table needs an EnsureColumnAsync entry further down.
            await ExecuteAsync(SqlQuery);

            // database token table used to manage authentication
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblRefreshToken (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    CompanyId INT NOT NULL,
    TenantAppUserId INT NOT NULL,
    TokenHash VARCHAR(128) NOT NULL, -- SHA-256 of the actual token, never store it raw
    ExpiresAt DATETIME NOT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    RevokedAt DATETIME NULL,
    ReplacedByTokenHash VARCHAR(128) NULL, -- rotation chain, for detecting reuse of an old token
    CreatedByIp VARCHAR(64) NULL,
    INDEX IX_TblRefreshToken_TokenHash (TokenHash),
    INDEX IX_TblRefreshToken_CompanyId (CompanyId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
            // An index on TokenHash serves lookups by hash; 128 characters leave room for the
            // 64-character hex form of a SHA-256 digest. CreatedAt defaults to UTC_TIMESTAMP()
            // here, while TblCompanies uses CURRENT_TIMESTAMP, which follows the session time
            // zone. Times from the two tables line up only when the session runs in UTC.
            await ExecuteAsync(SqlQuery);

            //---- company users
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblCompanyUser (
                        Id INT PRIMARY KEY AUTO_INCREMENT,
                        CompanyId INT NOT NULL,
                        Email VARCHAR(100) NOT NULL UNIQUE,
                        Password VARCHAR(150) NOT NULL,                       
                        IsMaster TINYINT(1) NOT NULL DEFAULT 0,
                        IsActive TINYINT(1) NOT NULL DEFAULT 1,  
                        TenantAppUserId INT NULL,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                        FOREIGN KEY (CompanyId) REFERENCES TblCompanies(Id) ON DELETE CASCADE                      
                        );";
            // Email is UNIQUE across the whole table, not per company, so one address can belong
            // to only one company row and a second insert with it fails. ON DELETE CASCADE removes
            // a company's users together with the company.
            await ExecuteAsync(SqlQuery);

            //---- subscription plans
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblSubscriptionPlans (
                        Id INT PRIMARY KEY AUTO_INCREMENT,
                        PlanName VARCHAR(100) NOT NULL,
                        MaxBranchLimit INT NOT NULL DEFAULT 1,
                        MaxUserLimit INT NOT NULL DEFAULT 5,
                        Price DECIMAL(18, 2) NOT NULL, -- Billing price point
                        BillingCycle INT NOT NULL DEFAULT 1,   -- 'Monthly', 'Yearly'
                        EnablePos TINYINT(1) NOT NULL DEFAULT 0, -- Point of Sale included
                        EnableFixedAssets TINYINT(1) NOT NULL DEFAULT 0, -- Fixed Assets included
                        EnablePayroll TINYINT(1) NOT NULL DEFAULT 0, -- HR and payroll included
                        ExtraBranchPrice DECIMAL(18, 2) NOT NULL DEFAULT 0, -- price of one extra branch per billing cycle
                        ExtraUserPrice DECIMAL(18, 2) NOT NULL DEFAULT 0,   -- price of one extra user per billing cycle
                        MaxVanLimit INT NULL,                               -- NULL = no limit
                        MaxEmployeeLimit INT NULL,                          -- NULL = no limit (employees with an HR file)
                        ExtraVanPrice DECIMAL(18, 2) NOT NULL DEFAULT 0,    -- price of one extra van per billing cycle
                        ExtraEmployeePrice DECIMAL(18, 2) NOT NULL DEFAULT 0 -- price of one extra employee per billing cycle
                        );";
            // Plans have no foreign keys but must exist before TblCompanySubscriptions, which
            // references them. A plan inserted without explicit limits gets 1 branch and 5 users,
            // and its van and employee limits stay NULL.
            await ExecuteAsync(SqlQuery);

            //---- company nsubscription table, keep all subscriptions even when they expire, so it will be easy to renew from expired stage
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblCompanySubscriptions (
                        Id INT PRIMARY KEY AUTO_INCREMENT,
                        CompanyId INT NOT NULL,
                        PlanId INT NOT NULL,
                        StartDate DATE NOT NULL,
                        EndDate DATE NOT NULL,                -- Expiration date anchor
                        IsAutoRenew BOOLEAN DEFAULT 1,
                        Status INT DEFAULT 4,  -- 'Active', 'Expired', 'Suspended', 'Pending'
                        ExtraBranches INT NOT NULL DEFAULT 0,  -- bought on top of the plan's branches
                        ExtraUsers INT NOT NULL DEFAULT 0,     -- bought on top of the plan's users
                        ExtraVans INT NOT NULL DEFAULT 0,      -- bought on top of the plan's vans
                        ExtraEmployees INT NOT NULL DEFAULT 0, -- bought on top of the plan's employees
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        FOREIGN KEY (CompanyId) REFERENCES TblCompanies(Id) ON DELETE CASCADE,
                        FOREIGN KEY (PlanId) REFERENCES TblSubscriptionPlans(Id)
                        );";
            // PlanId has a foreign key with no ON DELETE clause. MySQL's default therefore refuses
            // to delete a plan that any subscription row still uses, expired ones included.
            // Deleting a company, by contrast, cascades to its subscriptions.
            await ExecuteAsync(SqlQuery);

            //---- Data Protection key ring. ASP.NET Core's persisted keys must be round-tripped
            // through this connection string rather than the app's (per-tenant) one, or keys de-sync
            // across the fleet and cross-tenant cookie/token decryption breaks.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblDataProtectionKeys` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `FriendlyName` VARCHAR(255) NULL,
    `XmlData` MEDIUMTEXT NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // Standalone table with no foreign keys; MEDIUMTEXT lets each XmlData value grow to 16
            // MB.
            await ExecuteAsync(SqlQuery);

            //---- platform admin accounts (the separate back-office console for Fenrezo staff to manage the fleet)
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblAdminUser (
    Id INT PRIMARY KEY AUTO_INCREMENT,
    Name VARCHAR(150) NOT NULL,
    Email VARCHAR(150) NOT NULL,
    PasswordHash VARCHAR(100) NOT NULL,        -- bcrypt
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    LastLoginAt DATETIME NULL,
    CreatedAt DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UpdatedAt DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    UNIQUE KEY UQ_TblAdminUser_Email (Email)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // UQ_TblAdminUser_Email keeps admin emails unique. PasswordHash at 100 characters fits
            // a 60-character bcrypt string. UpdatedAt stays NULL until the row is first changed,
            // since only the ON UPDATE clause sets it.
            await ExecuteAsync(SqlQuery);

            //---- platform regions, a single layer above branches: an admin can only see
            // companies in their assigned region(s), and every company belongs to exactly one.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblAdminRegion (
    Id INT PRIMARY KEY AUTO_INCREMENT,
    Name VARCHAR(100) NOT NULL,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    CreatedAt DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UNIQUE KEY UQ_TblAdminRegion_Name (Name)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // Regions must exist before the admin-region join table and before the TblCompanies
            // foreign key added in the column block below, since both reference TblAdminRegion.Id.
            // Region names are unique.
            await ExecuteAsync(SqlQuery);

            // The composite primary key stops the same admin being linked to one region twice.
            // Deleting an admin removes their links, while RESTRICT refuses to delete a region
            // that any admin is still assigned to.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblAdminUserRegion (
    AdminUserId INT NOT NULL,
    RegionId INT NOT NULL,
    PRIMARY KEY (AdminUserId, RegionId),
    CONSTRAINT FK_TblAdminUserRegion_Admin FOREIGN KEY (AdminUserId) REFERENCES TblAdminUser(Id) ON DELETE CASCADE,
    CONSTRAINT FK_TblAdminUserRegion_Region FOREIGN KEY (RegionId) REFERENCES TblAdminRegion(Id) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            await ExecuteAsync(SqlQuery);

            //---- tenancy columns added after the first release. Idempotent: each is checked
            // before it is added, since MySQL has no "ADD COLUMN IF NOT EXISTS".
            using (var cn = DapperConnection())
            {
                // One connection serves every check in this block and is disposed at its end.
                // RegionId is nullable so existing companies stay valid without a region. It has
                // to be added before the foreign key on the next call, which refers to it.
                await EnsureColumnAsync(cn, "TblCompanies", "RegionId",
                    "ALTER TABLE `TblCompanies` ADD COLUMN `RegionId` INT NULL;");

                // With ON DELETE SET NULL, deleting a region keeps its companies and clears their
                // RegionId. A region still linked to an admin cannot be deleted at all, because of
                // the RESTRICT rule on TblAdminUserRegion.
                await EnsureConstraintAsync(cn, "TblCompanies", "FK_TblCompanies_AdminRegion",
                    "ALTER TABLE `TblCompanies` ADD CONSTRAINT `FK_TblCompanies_AdminRegion` " +
                    "FOREIGN KEY (`RegionId`) REFERENCES `TblAdminRegion`(`Id`) ON DELETE SET NULL;");

                // The three feature flags are already in the CREATE statement above, so on a
                // freshly built database these checks find them and do nothing. On a table created
                // without them they are added as 0, which leaves the features off for existing
                // plans.
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "EnablePos",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `EnablePos` TINYINT(1) NOT NULL DEFAULT 0;");
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "EnableFixedAssets",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `EnableFixedAssets` TINYINT(1) NOT NULL DEFAULT 0;");
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "EnablePayroll",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `EnablePayroll` TINYINT(1) NOT NULL DEFAULT 0;");

                // Existing subscriptions get 0 extra branches and users, so their limits stay at
                // the plan's own.
                await EnsureColumnAsync(cn, "TblCompanySubscriptions", "ExtraBranches",
                    "ALTER TABLE `TblCompanySubscriptions` ADD COLUMN `ExtraBranches` INT NOT NULL DEFAULT 0;");
                await EnsureColumnAsync(cn, "TblCompanySubscriptions", "ExtraUsers",
                    "ALTER TABLE `TblCompanySubscriptions` ADD COLUMN `ExtraUsers` INT NOT NULL DEFAULT 0;");
                // Extra prices default to 0, so existing plans charge nothing for extras until a
                // price is set.
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "ExtraBranchPrice",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `ExtraBranchPrice` DECIMAL(18,2) NOT NULL DEFAULT 0;");
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "ExtraUserPrice",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `ExtraUserPrice` DECIMAL(18,2) NOT NULL DEFAULT 0;");

                // Van and employee limits are added as NULL, which the CREATE comments define as
                // no limit, so existing plans gain no new cap.
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "MaxVanLimit",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `MaxVanLimit` INT NULL;");
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "MaxEmployeeLimit",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `MaxEmployeeLimit` INT NULL;");
                // Same 0 default as the branch and user extra prices.
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "ExtraVanPrice",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `ExtraVanPrice` DECIMAL(18,2) NOT NULL DEFAULT 0;");
                await EnsureColumnAsync(cn, "TblSubscriptionPlans", "ExtraEmployeePrice",
                    "ALTER TABLE `TblSubscriptionPlans` ADD COLUMN `ExtraEmployeePrice` DECIMAL(18,2) NOT NULL DEFAULT 0;");

                // ExtraVans and ExtraEmployees start at 0 on existing subscriptions.
                await EnsureColumnAsync(cn, "TblCompanySubscriptions", "ExtraVans",
                    "ALTER TABLE `TblCompanySubscriptions` ADD COLUMN `ExtraVans` INT NOT NULL DEFAULT 0;");
                await EnsureColumnAsync(cn, "TblCompanySubscriptions", "ExtraEmployees",
                    "ALTER TABLE `TblCompanySubscriptions` ADD COLUMN `ExtraEmployees` INT NOT NULL DEFAULT 0;");
                // Only UserName is checked, yet the one ALTER adds four columns. A table that has
                // UserName is taken to also have FirstName, LastName and Phone, and a table
                // without it gets all four in one statement.
                await EnsureColumnAsync(cn, "TblCompanyUser", "UserName",
                    "ALTER TABLE `TblCompanyUser` ADD COLUMN `UserName` VARCHAR(100) NULL, ADD COLUMN `FirstName` VARCHAR(100) NULL, ADD COLUMN `LastName` VARCHAR(100) NULL, ADD COLUMN `Phone` VARCHAR(100) NULL;");
            }

            //---- editable platform settings, one row per key instead of wiring every new tunable
            // through appsettings.json (which needs a redeploy/secrets handling for something an
            // operator should be able to change at runtime, e.g. dunning retry cadence).
            SqlQuery = @"CREATE TABLE IF NOT EXISTS TblPlatformSetting (
    SettingKey VARCHAR(100) NOT NULL PRIMARY KEY,
    SettingValue VARCHAR(1000) NULL,
    UpdatedBy INT NULL,                        -- TblAdminUser.Id
    UpdatedAt DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // Key-value table with one row per SettingKey. Values are stored as text up to 1000
            // characters, so a reader has to parse numbers such as the interval seeded next.
            await ExecuteAsync(SqlQuery);

            // INSERT IGNORE adds the row only when the key is missing. SettingKey is the primary
            // key, so on later runs the duplicate is skipped. A value an operator changed, for
            // example to '30', survives instead of being reset to '15'.
            SqlQuery = @"INSERT IGNORE INTO TblPlatformSetting (SettingKey, SettingValue) VALUES ('BackgroundJobs.IntervalMinutes', '15');";
            await ExecuteAsync(SqlQuery);

            //---- onboarding wizard: step tracking on the existing company row.
            using (var cn = DapperConnection())
            {
                // A second connection block, opened after the settings table. BusinessType is
                // nullable text up to 50 characters, so existing companies get NULL.
                await EnsureColumnAsync(cn, "TblCompanies", "BusinessType",
                    "ALTER TABLE `TblCompanies` ADD COLUMN `BusinessType` VARCHAR(50) NULL;");
                // SetupCompletedAt must be added before the SetupStep block below, because that
                // block's backfill UPDATE writes this column.
                await EnsureColumnAsync(cn, "TblCompanies", "SetupCompletedAt",
                    "ALTER TABLE `TblCompanies` ADD COLUMN `SetupCompletedAt` DATETIME NULL;");

                // SetupStep is added together with its backfill: every company that existed
                // before onboarding is marked as already onboarded.
                if (await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblCompanies' AND COLUMN_NAME = 'SetupStep';") == 0)
                {
                    // The check is written inline instead of through EnsureColumnAsync because the
                    // backfill must run only in the pass that adds the column. On every later run
                    // the count is 1 and the block is skipped. Companies created since then keep
                    // the DEFAULT 0 from this ALTER rather than the backfilled value.
                    await cn.ExecuteAsync("ALTER TABLE `TblCompanies` ADD COLUMN `SetupStep` INT NOT NULL DEFAULT 0;");
                    // No WHERE clause: every company present at that moment is updated.
                    // SetupCompletedAt copies its CreatedAt, so a company created on a given day
                    // is recorded as finishing setup that same day.
                    await cn.ExecuteAsync("UPDATE `TblCompanies` SET `SetupStep` = 2, `SetupCompletedAt` = `CreatedAt`;");
                }
            }

            //---- Chart-of-accounts library: built-in plus admin-created chart templates.
            // (BusinessType=null ⇒ applies to every business type; otherwise a Company.BusinessType value.)
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblLibChartTemplate` (
  `Id` INT AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(150) NOT NULL,
  `BusinessType` VARCHAR(50) NULL,
  `Description` VARCHAR(500) NULL,
  `AccountsJson` MEDIUMTEXT NOT NULL,          -- ChartTemplateContent: accounts, groups, Arabic names, Preference accounts
  `IsBuiltIn` TINYINT(1) NOT NULL DEFAULT 0,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  `CreatedBy` INT NULL,                        -- TblAdminUser.Id
  `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
  UNIQUE KEY `UQ_TblLibChartTemplate_Name` (`Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // Chart templates are unique by Name, so a second template with the same name is
            // rejected. AccountsJson holds the serialized chart content as MEDIUMTEXT, up to 16
            // MB.
            await ExecuteAsync(SqlQuery);

            //---- Print-template library: same library shape as TblLibChartTemplate above, for
            // document print layouts. VchTypeId matches the tenant's TblVoucherType ids.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblLibPrintTemplate` (
  `Id` INT AUTO_INCREMENT PRIMARY KEY,
  `VchTypeId` INT NOT NULL,                    -- same ids as the tenant's TblVoucherType
  `Name` VARCHAR(150) NOT NULL,
  `Description` VARCHAR(500) NULL,
  `HtmlContent` LONGTEXT NOT NULL,
  `PageSize` VARCHAR(20) NOT NULL DEFAULT 'A4',
  `Orientation` VARCHAR(20) NOT NULL DEFAULT 'Portrait',
  `IsBuiltIn` TINYINT(1) NOT NULL DEFAULT 0,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  `SourceCompanyId` INT NULL,                  -- company it was customized for, when saved from the wizard
  `CreatedBy` INT NULL,
  `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
  INDEX `IX_TblLibPrintTemplate_VchTypeId` (`VchTypeId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // Print templates have no unique name, so one voucher type can hold several layouts,
            // and the VchTypeId index serves lookups by type. HtmlContent is LONGTEXT, roomy
            // enough for large inline-styled layouts. New rows default to A4 portrait.
            await ExecuteAsync(SqlQuery);

            // Email templates follow the same library shape, with a Subject up to 300 characters
            // and a MEDIUMTEXT body in place of page settings.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblLibEmailTemplate` (
  `Id` INT AUTO_INCREMENT PRIMARY KEY,
  `VchTypeId` INT NOT NULL,
  `Name` VARCHAR(150) NOT NULL,
  `Subject` VARCHAR(300) NOT NULL,
  `BodyHtml` MEDIUMTEXT NOT NULL,
  `IsBuiltIn` TINYINT(1) NOT NULL DEFAULT 0,
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  `SourceCompanyId` INT NULL,
  `CreatedBy` INT NULL,
  `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
  INDEX `IX_TblLibEmailTemplate_VchTypeId` (`VchTypeId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            await ExecuteAsync(SqlQuery);

            //---- attendance device route: maps a biometric device's serial number to its
            // company, so one shared, anonymous ingest endpoint (ext → AttendanceController)
            // knows which tenant DB to load. Master-DB only — no per-tenant copy, matching how
            // TblCompanyEInvoiceLink below is also master-only.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblAttendanceDeviceRoute` (
    `SerialNo` VARCHAR(50) NOT NULL PRIMARY KEY,
    `CompanyId` INT NOT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblAttendanceDeviceRoute_Company` (`CompanyId`),
    CONSTRAINT `FK_TblAttendanceDeviceRoute_Company` FOREIGN KEY (`CompanyId`) REFERENCES `TblCompanies`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // SerialNo is the primary key, so each device serial maps to exactly one company, and
            // inserting the same serial again conflicts. Deleting a company deletes its device
            // routes.
            await ExecuteAsync(SqlQuery);

            //---- Saudi ZATCA e-invoicing — master DB only, same tree as the billing tables above.
            // Fenrezo is an authorised ASP/partner: it e-invoices for many companies under ONE
            // partner plan (so ONE monthly invoice goes to the partner, not one per client).
            // A company's own API user at the ASP is an activation artefact only — never a
            // working credential.

            // The ASPs Fenrezo resells through. One row per ASP x environment; the partner's
            // client secret is encrypted at the app layer (EmailConfiguration.PasswordEncrypted
            // pattern) — never stored in cleartext, never shown to companies.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblEInvoicePartnerAsp` (
  `Id` INT AUTO_INCREMENT PRIMARY KEY,
  `AspCode` VARCHAR(30) NOT NULL,               -- ZALRARO, CLEARTAX, ...
  `Name` VARCHAR(100) NOT NULL,
  `Environment` TINYINT NOT NULL DEFAULT 1,     -- 1 Sandbox, 2 Production
  `BaseUrl` VARCHAR(300) NOT NULL,
  `SubmitPath` VARCHAR(200) NULL,               -- NULL = the connector's default
  `ClientId` VARCHAR(200) NOT NULL,             -- Fenrezo's partner (BAO) API user
  `ClientSecretEncrypted` VARCHAR(1000) NOT NULL,
  `PlanRef` VARCHAR(50) NULL,                   -- partner plan the companies' TRNs are linked to
  `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
  `Note` VARCHAR(500) NULL,
  `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
  UNIQUE KEY `UQ_TblEInvoicePartnerAsp_Code_Env` (`AspCode`, `Environment`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // The unique pair (AspCode, Environment) allows one row per provider code for each
            // environment value. For example, one sandbox row and one production row may coexist,
            // and a second row for the same pair is rejected.
            await ExecuteAsync(SqlQuery);

            // One row per company that a partner has onboarded. CompanyId is the PK on purpose —
            // one company belongs to exactly one ASP; re-pointing a company is an explicit admin
            // action that first confirms its TRN is linked at the new ASP.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblCompanyEInvoiceLink` (
  `CompanyId` INT NOT NULL PRIMARY KEY,
  `PartnerAspId` INT NOT NULL,
  `Trn` VARCHAR(15) NOT NULL,
  `AspVatId` VARCHAR(50) NULL,                  -- the ASP's id of the TRN
  `AspUserEmail` VARCHAR(150) NULL,
  `ClientId` VARCHAR(200) NULL,                 -- the company's own API user at the ASP
  `ClientSecretEncrypted` VARCHAR(1000) NULL,
  `Status` TINYINT NOT NULL DEFAULT 1,          -- 1 Pending, 2 Active, 3 Suspended
  `ActivatedAt` DATETIME NULL,
  `ActivatedBy` INT NULL,                       -- TblAdminUser.Id
  `LastMessage` VARCHAR(1000) NULL,             -- last onboarding result (Admin only)
  `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
  CONSTRAINT `FK_TblCompanyEInvoiceLink_Company` FOREIGN KEY (`CompanyId`) REFERENCES `TblCompanies`(`Id`) ON DELETE CASCADE,
  CONSTRAINT `FK_TblCompanyEInvoiceLink_Asp` FOREIGN KEY (`PartnerAspId`) REFERENCES `TblEInvoicePartnerAsp`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // Created after TblEInvoicePartnerAsp because of its foreign key. With CompanyId as
            // primary key, a company has at most one link. RESTRICT refuses to delete a provider
            // row while any company is linked to it, and deleting the company removes its link.
            await ExecuteAsync(SqlQuery);

            // What Fenrezo reports to the partner each month = count of distinct (company, doc) that
            // the ASP accepted (AspUuid set) in the month. UNIQUE per doc so a retry of a rejected
            // doc cannot create a second row.
            SqlQuery = @"CREATE TABLE IF NOT EXISTS `TblEInvoiceSubmission` (
  `Id` BIGINT AUTO_INCREMENT PRIMARY KEY,
  `CompanyId` INT NOT NULL,
  `PartnerAspId` INT NOT NULL,
  `RefType` VARCHAR(50) NOT NULL,               -- Invoice / CreditNote
  `RefTrId` INT NOT NULL,
  `DocumentNo` VARCHAR(50) NULL,
  `AspUuid` VARCHAR(50) NULL,                   -- set once the ASP accepted it = billable
  `AspStatus` VARCHAR(40) NULL,                 -- QUEUED / SUCCESS / FAILED / REJECTED
  `RawResponse` MEDIUMTEXT NULL,
  `FirstSubmittedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
  `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
  UNIQUE KEY `UQ_TblEInvoiceSubmission_Doc` (`CompanyId`, `RefType`, `RefTrId`),
  INDEX `IX_TblEInvoiceSubmission_Month` (`CompanyId`, `FirstSubmittedAt`),
  CONSTRAINT `FK_TblEInvoiceSubmission_Company` FOREIGN KEY (`CompanyId`) REFERENCES `TblCompanies`(`Id`) ON DELETE CASCADE,
  CONSTRAINT `FK_TblEInvoiceSubmission_Asp` FOREIGN KEY (`PartnerAspId`) REFERENCES `TblEInvoicePartnerAsp`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
            // The unique key on (CompanyId, RefType, RefTrId) makes a second insert for the same
            // document fail, so a resubmission has to work on the existing row. FirstSubmittedAt
            // is set only by its default, so it keeps the first submission time while UpdatedAt
            // moves. The (CompanyId, FirstSubmittedAt) index serves counting one company's rows
            // within a month range.
            await ExecuteAsync(SqlQuery);

            // Seed the built-in chart and document templates into the libraries above.
            await SeedChartLibraryAsync();

            // Seeding runs last, once the chart, print and email library tables exist. The chart
            // library is seeded first, then the templates.
            await SeedTemplateLibraryAsync();
        }

        /// <summary>
        /// Sets up one tenant's own database. A null company or an empty connection string is
        /// rejected with a plain Exception before any connection is opened. The four tenant steps
        /// then run in order on a single connection.
        /// </summary>
        protected async Task OptimizeTenantDatabase(Company company)
        {
            if (company == null)
            {
                throw new Exception("Invalid Company Data!!!");
            }

            // Only null or empty is rejected; a whitespace-only or malformed string passes this
            // check.
            if (string.IsNullOrEmpty(company.DbConnectionString))
            {
                throw new Exception("Invalid Database Connecting string!!!");
            }

            // The connection is opened from the company's own connection string. The using block
            // disposes it when the steps finish or when one of them throws.
            using (IDbConnection connection = DapperConnection(company.DbConnectionString))
            {
                // Tables are created first, then brought up to date by OptimizeTenantTables.
                // Default data is written only after both schema steps, so it meets the tables in
                // their final shape, and the cost-adjustment triggers come last.
                await CreateTenantTables(connection);
                await OptimizeTenantTables(connection);
                await CreateTenantDefaultData(connection, company);
                await CreateCostAdjustmentTriggersAsync(connection);
            }
        }

        // Helpers keep the chart list compact. G builds a row without a parent group.
        private static DefaultAccount G(string no, int type, string name, string arabic) =>
            new(no, null, type, name, arabic, false, null);
        /// <summary>
        /// A builds a child row under its parent group number. Locked defaults to false and
        /// description to null, so a row is locked only when it passes true, as each of the 22
        /// accounts named in DefaultPreferenceAccounts does. For example A("420005", "420000", 15,
        /// "Rounding Differences", ..., true) is the locked account that AccIdRoundOff points to,
        /// under group 420000.
        /// </summary>
        private static DefaultAccount A(string no, string group, int type, string name, string arabic,
            bool locked = false, string description = null) =>
            new(no, group, type, name, arabic, locked, description);

        // The standard chart (trading). Groups carry no parent; every account a setting posts to is locked.
        private static readonly DefaultAccount[] DefaultChartOfAccounts =
        [
            G("110000", 16, "Cash and Bank", "النقدية والبنوك"),
            A("110001", "110000", 16, "Cash in Hand", "النقدية بالصندوق"),
            A("110002", "110000", 16, "Petty Cash", "العهد النقدية"),
            A("110003", "110000", 16, "Bank - Current Account", "البنك - الحساب الجاري"),
            G("111000", 12, "Funds in Transit", "أموال تحت التحصيل"),
            A("111001", "111000", 12, "Undeposited Funds", "أموال غير مودعة", true, "Receipts waiting to be deposited to the bank"),
            A("111002", "111000", 12, "Card Payments Clearing", "تسوية مدفوعات البطاقات", false, "Card receipts until the bank settles them"),
            A("111003", "111000", 12, "Post-dated Cheques Receivable", "شيكات آجلة تحت التحصيل", true),
            G("120000", 2, "Accounts Receivable", "الذمم المدينة"),
            A("120001", "120000", 2, "Trade Receivables", "ذمم العملاء", true),
            A("120002", "120000", 2, "Retention Receivable", "محتجزات لدى العملاء", true),
            G("130000", 12, "Inventory", "المخزون"),
            A("130001", "130000", 12, "Merchandise Inventory", "مخزون البضاعة", true),
            A("130002", "130000", 12, "Goods in Transit", "بضاعة في الطريق"),
            G("140000", 12, "Prepayments and Other Receivables", "المدفوعات المقدمة والذمم المدينة الأخرى"),
            A("140001", "140000", 12, "Prepaid Expenses", "مصروفات مدفوعة مقدماً"),
            A("140002", "140000", 12, "Advances to Suppliers", "دفعات مقدمة للموردين"),
            A("140003", "140000", 12, "Employee Advances and Loans", "سلف وقروض الموظفين"),
            A("140004", "140000", 12, "Refundable Deposits", "تأمينات مستردة"),
            A("140005", "140000", 12, "Inter-Branch Clearing", "جاري الفروع", true, "Stock moved between branches until it is received"),
            A("140006", "140000", 12, "Other Receivables", "ذمم مدينة أخرى"),
            G("150000", 8, "Property, Plant and Equipment", "الممتلكات والآلات والمعدات"),
            A("150001", "150000", 8, "Land", "الأراضي"),
            A("150002", "150000", 8, "Buildings", "المباني"),
            A("150003", "150000", 8, "Furniture and Fixtures", "الأثاث والتجهيزات"),
            A("150004", "150000", 8, "Computers and Office Equipment", "أجهزة الحاسب والمعدات المكتبية"),
            A("150005", "150000", 8, "Vehicles", "السيارات"),
            A("150006", "150000", 8, "Machinery and Equipment", "الآلات والمعدات"),
            G("160000", 8, "Accumulated Depreciation", "مجمع الإهلاك"),
            A("160001", "160000", 8, "Accumulated Depreciation - Buildings", "مجمع إهلاك المباني"),
            A("160002", "160000", 8, "Accumulated Depreciation - Furniture and Fixtures", "مجمع إهلاك الأثاث والتجهيزات"),
            A("160003", "160000", 8, "Accumulated Depreciation - Computers and Office Equipment", "مجمع إهلاك أجهزة الحاسب والمعدات المكتبية"),
            A("160004", "160000", 8, "Accumulated Depreciation - Vehicles", "مجمع إهلاك السيارات"),
            A("160005", "160000", 8, "Accumulated Depreciation - Machinery and Equipment", "مجمع إهلاك الآلات والمعدات"),
            G("210000", 1, "Accounts Payable", "الذمم الدائنة"),
            A("210001", "210000", 1, "Trade Payables", "ذمم الموردين", true),
            G("220000", 13, "Accruals and Other Payables", "المستحقات والذمم الدائنة الأخرى"),
            A("220001", "220000", 13, "Goods Received Not Invoiced", "بضاعة مستلمة لم تصل فواتيرها", true, "Goods received from suppliers before their bill"),
            A("220002", "220000", 13, "Accrued Expenses", "مصروفات مستحقة"),
            A("220003", "220000", 13, "Customer Advances", "دفعات مقدمة من العملاء"),
            A("220004", "220000", 13, "Salaries Payable", "رواتب مستحقة"),
            A("220005", "220000", 13, "Social Insurance Payable", "التأمينات الاجتماعية المستحقة"),
            A("220006", "220000", 13, "Post-dated Cheques Payable", "شيكات آجلة مستحقة الدفع", true),
            A("220007", "220000", 13, "Retention Payable", "محتجزات للموردين", true),
            A("220008", "220000", 13, "Zakat Payable", "الزكاة المستحقة"),
            G("230000", 13, "Value Added Tax", "ضريبة القيمة المضافة"),
            A("230001", "230000", 13, "Output VAT", "ضريبة القيمة المضافة على المبيعات", true, "VAT charged on sales"),
            A("230002", "230000", 13, "Input VAT", "ضريبة القيمة المضافة على المشتريات", true, "VAT paid on purchases"),
            G("240000", 10, "Long-term Liabilities", "الالتزامات طويلة الأجل"),
            A("240001", "240000", 10, "End of Service Benefits Provision", "مخصص مكافأة نهاية الخدمة"),
            A("240002", "240000", 10, "Long-term Loans", "القروض طويلة الأجل"),
            G("310000", 3, "Equity", "حقوق الملكية"),
            A("310001", "310000", 3, "Share Capital", "رأس المال"),
            A("310002", "310000", 3, "Statutory Reserve", "الاحتياطي النظامي"),
            A("310003", "310000", 3, "Retained Earnings", "الأرباح المبقاة"),
            A("310004", "310000", 3, "Opening Balance Equity", "حقوق ملكية الأرصدة الافتتاحية", true),
            A("310005", "310000", 3, "Owner's Current Account", "جاري المالك"),
            G("410000", 9, "Sales", "المبيعات"),
            A("410001", "410000", 9, "Sales - Goods", "مبيعات البضاعة", true),
            A("410002", "410000", 9, "Sales - Services", "مبيعات الخدمات"),
            A("410003", "410000", 9, "Sales Returns", "مردودات المبيعات"),
            A("410004", "410000", 9, "Discount Allowed", "خصم مسموح به", true),
            A("410005", "410000", 9, "Other Sales Income", "إيرادات مبيعات أخرى"),
            G("420000", 15, "Other Income", "إيرادات أخرى"),
            A("420001", "420000", 15, "Discount Received", "خصم مكتسب", true),
            A("420002", "420000", 15, "Realized Exchange Gain or Loss", "أرباح وخسائر فروق العملة المحققة", true),
            A("420003", "420000", 15, "Excess Payments Income", "إيرادات المبالغ الزائدة المستلمة", true),
            A("420004", "420000", 15, "Uncategorized Income", "إيرادات غير مصنفة", true),
            A("420005", "420000", 15, "Rounding Differences", "فروق التقريب", true),
            A("420006", "420000", 15, "Gain on Disposal of Fixed Assets", "أرباح بيع الأصول الثابتة"),
            G("510000", 5, "Cost of Sales", "تكلفة المبيعات"),
            A("510001", "510000", 5, "Cost of Goods Sold", "تكلفة البضاعة المباعة", true),
            A("510002", "510000", 5, "Inventory Usage", "المخزون المستهلك", true),
            A("510003", "510000", 5, "Inventory Adjustments", "تسويات المخزون", true),
            A("510004", "510000", 5, "Freight and Landed Costs", "مصاريف الشحن وتكاليف الاستيراد"),
            G("610000", 7, "Salaries and Employee Costs", "الرواتب وتكاليف الموظفين"),
            A("610001", "610000", 7, "Basic Salaries", "الرواتب الأساسية"),
            A("610002", "610000", 7, "Allowances", "البدلات"),
            A("610003", "610000", 7, "Overtime", "العمل الإضافي"),
            A("610004", "610000", 7, "Social Insurance Expense", "مصروف التأمينات الاجتماعية"),
            A("610005", "610000", 7, "End of Service Benefits", "مكافأة نهاية الخدمة"),
            A("610006", "610000", 7, "Medical Insurance", "التأمين الطبي"),
            A("610007", "610000", 7, "Visas and Work Permits", "التأشيرات ورخص العمل"),
            A("610008", "610000", 7, "Bonuses and Incentives", "المكافآت والحوافز"),
            G("620000", 7, "Rent and Utilities", "الإيجارات والمرافق"),
            A("620001", "620000", 7, "Rent", "الإيجار"),
            A("620002", "620000", 7, "Electricity", "الكهرباء"),
            A("620003", "620000", 7, "Water", "المياه"),
            A("620004", "620000", 7, "Telephone and Internet", "الهاتف والإنترنت"),
            G("630000", 7, "General and Administrative Expenses", "المصروفات العمومية والإدارية"),
            A("630001", "630000", 7, "Office Supplies and Stationery", "الأدوات المكتبية والقرطاسية"),
            A("630002", "630000", 7, "Repairs and Maintenance", "الإصلاح والصيانة"),
            A("630003", "630000", 7, "Insurance", "التأمين"),
            A("630004", "630000", 7, "Government Fees and Licences", "الرسوم الحكومية والتراخيص"),
            A("630005", "630000", 7, "Professional Fees", "الأتعاب المهنية"),
            A("630006", "630000", 7, "Bank Charges", "المصاريف البنكية"),
            A("630007", "630000", 7, "Depreciation Expense", "مصروف الإهلاك"),
            A("630008", "630000", 7, "Travel", "السفر والتنقلات"),
            A("630009", "630000", 7, "Vehicle Expenses", "مصروفات السيارات"),
            A("630010", "630000", 7, "Postage and Courier", "البريد والشحن"),
            A("630011", "630000", 7, "Software and Subscriptions", "البرامج والاشتراكات"),
            A("630012", "630000", 7, "Uncategorized Expenses", "مصروفات غير مصنفة", true),
            A("630013", "630000", 7, "Miscellaneous Expenses", "مصروفات متنوعة"),
            G("640000", 7, "Selling and Marketing Expenses", "مصروفات البيع والتسويق"),
            A("640001", "640000", 7, "Advertising and Marketing", "الدعاية والإعلان"),
            A("640002", "640000", 7, "Sales Commissions", "عمولات المبيعات"),
            A("640003", "640000", 7, "Delivery and Shipping", "مصاريف التوصيل والشحن"),
            G("650000", 14, "Other Expenses", "مصروفات أخرى"),
            A("650001", "650000", 14, "Loss on Disposal of Fixed Assets", "خسائر بيع الأصول الثابتة"),
            A("650002", "650000", 14, "Zakat", "الزكاة")
        ];

        // The account each preference setting posts to in the standard chart.
        private static readonly (string Column, string No)[] DefaultPreferenceAccounts =
        [
            ("AccIdReceivable", "120001"),
            ("AccIdPayable", "210001"),
            ("AccIdIncome", "410001"),
            ("AccIdCogs", "510001"),
            ("AccIdAsset", "130001"),
            ("AccIdRoundOff", "420005"),
            ("AccIdDiscountAllowed", "410004"),
            ("AccIdDiscountReceived", "420001"),
            ("AccIdRetentionPayable", "220007"),
            ("AccIdRetentionReceivable", "120002"),
            ("AccIdUndepositedFunds", "111001"),
            ("AccIdRealizedExchangeGainLoss", "420002"),
            ("AccIdInventoryUsage", "510002"),
            ("AccIdInventoryAdjustment", "510003"),
            ("AccIdPDCReceivable", "111003"),
            ("AccIdPDCPayable", "220006"),
            ("AccIdOpeningBalanceEquity", "310004"),
            ("AccIdUnCategorizedExpenses", "630012"),
            ("AccIdUnCategorizedIncome", "420004"),
            ("AccIdExcessPaymentIncome", "420003"),
            ("AccIdInterBranchClearing", "140005"),
            ("AccIdGoodsReceivedNotInvoiced", "220001")
        ];

        // The TblPreference columns that hold an account.
        internal static readonly HashSet<string> PreferenceAccountColumns =
            DefaultPreferenceAccounts.Select(p => p.Column).ToHashSet(StringComparer.Ordinal);

        // The standard chart as the shared wizard type, including IsGroup.
        internal static ChartTemplateContent StandardChart() => new()
        {
            Accounts = DefaultChartOfAccounts.Select(a => new ChartTemplateAccount
            {
                No = a.No,
                Group = a.Group,
                IsGroup = a.IsGroup,
                Type = a.Type,
                Name = a.Name,
                Arabic = a.Arabic,
                Locked = a.Locked,
                Description = a.Description
            }).ToList(),
            Preferences = DefaultPreferenceAccounts.ToDictionary(p => p.Column, p => p.No)
        };
        #endregion
    }
}
