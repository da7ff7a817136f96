/*
 * Builds the table set of one tenant's database on a connection that the caller supplies.
 * CreateTenantTables opens that connection when needed, turns foreign-key checks off for its
 * session, then calls eight group methods in a fixed order. Each group walks an array of CREATE
 * TABLE IF NOT EXISTS statements and runs them one after another on the same connection. The
 * groups share nothing but that connection, and they depend on being called from inside
 * CreateTenantTables, because some tables refer to a table that a later group creates. Once checks
 * are back on, the preferences row with Id 1 is added if it is absent.
 */
using System.Data;
using Dapper;

namespace FiscalApp.Lib.MySqlLib;

public partial class Database : MySqlDb
{
    // Creates every tenant table that is still missing, so it also brings an older database up to date, then
    // seeds the single preferences row (every other column of it has a default). Foreign-key checks are off
    // while the tables go in, on this one open connection, so a table may name one that is created after it.
    private async Task CreateTenantTables(IDbConnection cn)
    {
        // The connection is opened here rather than left to Dapper. Dapper opens a closed
        // connection for a single call and closes it again afterwards. The SET below changes a
        // session variable, so on a closed connection that setting would be gone before the first
        // CREATE TABLE ran.
        if (cn.State != ConnectionState.Open)
        {
            // Any state other than Open leads to a synchronous Open, and that includes Closed. The
            // method never closes the connection, so the caller keeps ownership of it. A
            // connection that was already open when passed in stays open for whatever the caller
            // does next.
            cn.Open();
        }

        // FOREIGN_KEY_CHECKS is a per-session setting in MySQL. While it is 0, CREATE TABLE
        // accepts a FOREIGN KEY clause that names a table which does not exist yet. The setting
        // touches only this connection, so other sessions on the same database keep their checks.
        await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0;");
        // The try starts only after checks are off, so the finally never turns on checks that this
        // method did not turn off. If any group throws, the exception still reaches the caller
        // once the finally has run, and the preferences insert below is skipped.
        try
        {
            // Setup tables come first. Within this group the warehouse and user-access tables hold
            // foreign keys to branches, users and warehouses that are created earlier in the same
            // array.
            await CreateTenantSetupTablesAsync(cn);
            // Accounting runs before sales, so its bank deposit lines point at the invoice table
            // while that table is still missing. With checks on, this call would fail on that
            // CREATE TABLE.
            await CreateTenantAccountingTablesAsync(cn);
            // Customers and vendors, their opening balances and their credit pools. Only the
            // client-group and client-document links in this group are enforced foreign keys.
            await CreateTenantPartyTablesAsync(cn);
            // Sales documents. This group creates the invoice table that the earlier deposit lines
            // refer to, so from this call on that reference resolves.
            await CreateTenantSalesTablesAsync(cn);
            // Purchase documents. Their only foreign keys tie detail rows to master rows created
            // earlier in the same array.
            await CreateTenantPurchaseTablesAsync(cn);
            // This call and the next two also run on the same session before checks are switched
            // back on, so their tables are created under the same relaxed rules as the five groups
            // above.
            await CreateTenantOperationsTablesAsync(cn);
            await CreateHrTablesAsync(cn);
            await CreateDocumentTablesAsync(cn);
        }
        finally
        {
            // Turning checks back on does not recheck references that were made while they were
            // off, so this line cannot fail because of the tables created above. It runs even when
            // a group threw, so the caller's later statements on this connection run with checks
            // on again.
            await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 1;");
        }

        // Runs only after every group has succeeded and checks are back on. INSERT IGNORE turns a
        // duplicate-key error into a warning: on the first run row 1 is added, and on any later
        // run the existing row 1, with whatever settings it holds, is left unchanged. The account
        // columns of the new row are NULL, so none of its foreign keys to TblAccount is tested.
        await cn.ExecuteAsync("INSERT IGNORE INTO `TblPreference` (`Id`) VALUES (1);", commandTimeout: 180);
    }

    // Company, branches and warehouses, users and rights, voucher types and templates, e-mail, shared lists,
    // employees, projects, memorized transactions, attachments and scheduled report e-mails.
    private async Task CreateTenantSetupTablesAsync(IDbConnection cn)
    {
        // Each statement is a single CREATE TABLE IF NOT EXISTS, so a table that already exists is
        // skipped whole. Columns, keys or constraints added to its text here never reach a
        // database that already has that table. Enforced links in this group are as follows. A
        // branch cannot be deleted while it has warehouses. Role rights go with their role, and
        // custom-field configs and default data go with their voucher type. Access rows go with
        // their user, branch or warehouse, and memorized runs go with their transaction. Composite
        // keys allow one right row per role and activity, and one access row per user and branch
        // or warehouse.
        string[] statements = new string[]
        {
            // geography and currencies
            @"CREATE TABLE IF NOT EXISTS `TblCountries` (
    `Id` INT NOT NULL PRIMARY KEY,                -- ISO 3166-1 numeric
    `Code` VARCHAR(2) NOT NULL,                   -- ISO 3166-1 alpha-2
    `Name` VARCHAR(100) NOT NULL,
    `RegionalName` VARCHAR(100) NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    UNIQUE KEY `UQ_TblCountries_Code` (`Code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblRegions` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CountryId` INT NOT NULL,
    `Name` VARCHAR(100) NOT NULL,
    `RegionalName` VARCHAR(100) NULL,
    `SubdivisionCode` VARCHAR(10) NULL COMMENT 'UAE emirate code: AUH, DXB, SHJ, AJM, UAQ, RAK, FUJ',
    INDEX `IX_TblRegions_Country` (`CountryId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCities` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CountryId` INT NOT NULL,
    `RegionId` INT NULL,
    `Name` VARCHAR(100) NOT NULL,
    `RegionalName` VARCHAR(100) NULL,
    INDEX `IX_TblCities_Country` (`CountryId`, `RegionId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCurrency` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(10) NOT NULL,                  -- ISO 4217
    `Name` VARCHAR(100) NOT NULL,
    `RegionalName` VARCHAR(100) NULL,
    `Symbol` VARCHAR(10) NULL,
    `DecimalPlaces` INT NOT NULL DEFAULT 2,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // the company this database belongs to
            @"CREATE TABLE IF NOT EXISTS `TblTenantCompany` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,          -- one row
    `Name` VARCHAR(255) NOT NULL,
    `CompanyRegName` VARCHAR(100) NULL,
    `CompanyRegRegionalName` VARCHAR(100) NULL,
    `CompanyRegNumber` VARCHAR(100) NULL,
    `CompanyVatRegNumber` VARCHAR(100) NULL,
    `BuildingNo` VARCHAR(100) NULL,
    `StreetName` VARCHAR(100) NULL,
    `District` VARCHAR(100) NULL,
    `PostalCode` VARCHAR(100) NULL,
    `AdditionalNo` VARCHAR(100) NULL,
    `CountryId` INT NULL,
    `RegionId` INT NULL,
    `CityId` INT NULL,
    `BaseCurrencyId` INT NULL,
    `SecretCode` VARCHAR(36) NOT NULL,            -- TblCompanies.SecretCode of the owning company
    `MaxBranchLimit` INT NOT NULL DEFAULT 0,
    `MaxUserLimit` INT NOT NULL DEFAULT 0,
    `LogoImage` LONGBLOB NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblTenantCurrency` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CurrencyId` INT NOT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,   -- base currency units for one unit of this currency
    `IsBaseCurrency` TINYINT(1) NOT NULL DEFAULT 0,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblTenantEmailAccount` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,          -- one row
    `SmtpHost` VARCHAR(200) NULL,
    `SmtpPort` INT NOT NULL DEFAULT 587,
    `SmtpUsername` VARCHAR(200) NULL,
    `SmtpPasswordEncrypted` VARCHAR(1000) NULL,
    `UseSsl` TINYINT(1) NOT NULL DEFAULT 1,
    `FromEmail` VARCHAR(150) NULL,
    `FromDisplayName` VARCHAR(150) NULL,
    `DefaultReplyTo` VARCHAR(150) NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // branches and warehouses
            @"CREATE TABLE IF NOT EXISTS `TblBranch` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(50) NULL,
    `Name` VARCHAR(150) NOT NULL,
    `Address` VARCHAR(500) NULL,
    `ShipToAddress` VARCHAR(500) NULL,
    `RegionId` INT NULL,
    `CityId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblWarehouse` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BranchId` INT NOT NULL,
    `Code` VARCHAR(50) NULL,
    `Name` VARCHAR(150) NOT NULL,
    `LocationAddress` VARCHAR(500) NULL,
    `IsVirtual` TINYINT(1) NOT NULL DEFAULT 0,
    `AllowUnpackedStock` TINYINT(1) NOT NULL DEFAULT 0,     -- whole-unit stock without packing rows
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    CONSTRAINT `FK_TblWarehouse_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // users, roles and rights
            @"CREATE TABLE IF NOT EXISTS `TblRole` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RoleName` VARCHAR(100) NOT NULL,
    `Description` VARCHAR(500) NULL,
    `DefaultLandingRoute` VARCHAR(200) NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblRoleRight` (
    `RoleId` INT NOT NULL,
    `Activity` INT NOT NULL,                      -- AppActivity
    `ViewRight` TINYINT(1) NOT NULL DEFAULT 0,
    `CreateRight` TINYINT(1) NOT NULL DEFAULT 0,
    `ModifyOneDayRight` TINYINT(1) NOT NULL DEFAULT 0,
    `ModifyRight` TINYINT(1) NOT NULL DEFAULT 0,
    `CancelRight` TINYINT(1) NOT NULL DEFAULT 0,
    `DeleteRight` TINYINT(1) NOT NULL DEFAULT 0,
    `PrintRight` TINYINT(1) NOT NULL DEFAULT 0,
    PRIMARY KEY (`RoleId`, `Activity`),
    CONSTRAINT `FK_TblRoleRight_Role` FOREIGN KEY (`RoleId`) REFERENCES `TblRole`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAppUser` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(150) NOT NULL,
    `UserName` VARCHAR(100) NULL,
    `Email` VARCHAR(150) NULL,
    `Password` VARCHAR(255) NULL,                 -- BCrypt hash
    `RoleId` INT NULL,
    `IsMaster` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `HasAllBranchAccess` TINYINT(1) NOT NULL DEFAULT 0,
    `PosPinHash` VARCHAR(255) NULL,
    `IsPosOnly` TINYINT(1) NOT NULL DEFAULT 0,
    `UiLanguage` VARCHAR(5) NULL,
    `DefaultNavGroup` VARCHAR(40) NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblAppUser_Email` (`Email`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblUserBranchAccess` (
    `UserId` INT NOT NULL,
    `BranchId` INT NOT NULL,
    `AllWarehouses` TINYINT(1) NOT NULL DEFAULT 1,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    PRIMARY KEY (`UserId`, `BranchId`),
    CONSTRAINT `FK_TblUserBranchAccess_User` FOREIGN KEY (`UserId`) REFERENCES `TblAppUser`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblUserBranchAccess_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblUserWarehouseAccess` (
    `UserId` INT NOT NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    PRIMARY KEY (`UserId`, `WarehouseId`),
    INDEX `IX_TblUserWarehouseAccess_Warehouse` (`WarehouseId`),
    CONSTRAINT `FK_TblUserWarehouseAccess_User` FOREIGN KEY (`UserId`) REFERENCES `TblAppUser`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblUserWarehouseAccess_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblUserLoginLog` (
    `Id` BIGINT AUTO_INCREMENT PRIMARY KEY,
    `UserId` INT NOT NULL,
    `Succeeded` TINYINT(1) NOT NULL DEFAULT 1,
    `IpAddress` VARCHAR(64) NULL,
    `UserAgent` VARCHAR(300) NULL,
    `LoginAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `LastSeenAt` DATETIME NULL,
    `LogoutAt` DATETIME NULL,
    INDEX `IX_TblUserLoginLog_User` (`UserId`, `LoginAt`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblActivityLog` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RefType` VARCHAR(50) NULL,
    `RefTrId` INT NULL,
    `Action` VARCHAR(50) NOT NULL,
    `Description` VARCHAR(1000) NULL,
    `UserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblActivityLog_Ref` (`RefType`, `RefTrId`),
    INDEX `IX_TblActivityLog_CreatedAt` (`CreatedAt`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblMobileDevice` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `UserId` INT NOT NULL,
    `DeviceName` VARCHAR(100) NULL,
    `AppVersion` VARCHAR(30) NULL,
    `PairCodeHash` VARCHAR(255) NULL,             -- until paired
    `PairCodeExpiresAt` DATETIME NULL,
    `PairedAt` DATETIME NULL,
    `TokenHash` VARCHAR(255) NULL,
    `PinHash` VARCHAR(255) NULL,
    `FailedCount` INT NOT NULL DEFAULT 0,         -- wrong PINs in a row
    `LastSeenAt` DATETIME NULL,
    `RevokedAt` DATETIME NULL,
    `RevokedByUserId` INT NULL,
    `CreatedByUserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblMobileDevice_User` (`UserId`),
    INDEX `IX_TblMobileDevice_Token` (`TokenHash`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // voucher types, numbering and templates
            @"CREATE TABLE IF NOT EXISTS `TblVoucherType` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,          -- built-in types keep fixed Ids (1-99)
    `Name` VARCHAR(100) NOT NULL,
    `Code` VARCHAR(20) NOT NULL,
    `Description` VARCHAR(250) NULL,
    `IsUserDefined` TINYINT(1) NOT NULL DEFAULT 0,
    `PrefixString` VARCHAR(20) NULL,              -- numbering prefix, e.g. INV-
    `SufixLength` INT NOT NULL DEFAULT 5,         -- digits after the prefix
    `AccountPostingMethod` INT NOT NULL DEFAULT 2,
    UNIQUE KEY `UQ_TblVoucherType_Code` (`Code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVoucherTemplate` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `Name` VARCHAR(150) NOT NULL,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    `HtmlContent` MEDIUMTEXT NULL,
    `PageSize` VARCHAR(20) NULL,
    `Orientation` VARCHAR(20) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblVoucherTemplate_VchType` (`VchTypeId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVoucherTypeCustomFieldConfig` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `FieldKey` VARCHAR(50) NOT NULL,
    `FieldLabel` VARCHAR(150) NULL,
    `DataType` INT NOT NULL DEFAULT 0,
    `DefaultValue` VARCHAR(500) NULL,
    `Data` MEDIUMTEXT NULL,                       -- list choices
    `IsOptional` TINYINT(1) NOT NULL DEFAULT 1,
    UNIQUE KEY `UQ_TblVoucherTypeCustomFieldConfig_Field` (`VchTypeId`, `FieldKey`),
    CONSTRAINT `FK_TblVoucherTypeCustomFieldConfig_VchType` FOREIGN KEY (`VchTypeId`) REFERENCES `TblVoucherType`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVoucherTypeDefaultData` (
    `VchTypeId` INT NOT NULL PRIMARY KEY,
    `Subject` VARCHAR(500) NULL,
    `Terms` TEXT NULL,
    CONSTRAINT `FK_TblVoucherTypeDefaultData_VchType` FOREIGN KEY (`VchTypeId`) REFERENCES `TblVoucherType`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // e-mail
            @"CREATE TABLE IF NOT EXISTS `TblEmailTemplate` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `Name` VARCHAR(150) NOT NULL,
    `Subject` VARCHAR(300) NULL,
    `BodyHtml` MEDIUMTEXT NULL,
    `DefaultCc` VARCHAR(500) NULL,
    `DefaultBcc` VARCHAR(500) NULL,
    `PageSize` VARCHAR(20) NULL,
    `Orientation` VARCHAR(20) NULL,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblEmailTemplate_VchType` (`VchTypeId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblEmailLog` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RefType` VARCHAR(50) NULL,
    `RefTrId` INT NULL,
    `ToEmail` VARCHAR(500) NOT NULL,
    `CcEmail` VARCHAR(500) NULL,
    `BccEmail` VARCHAR(500) NULL,
    `Subject` VARCHAR(300) NULL,
    `EmailTemplateId` INT NULL,
    `AttachmentTemplateId` INT NULL,              -- TblVoucherTemplate rendered as the PDF
    `Status` INT NOT NULL DEFAULT 0,
    `ErrorMessage` VARCHAR(1000) NULL,
    `SentByUserId` INT NULL,
    `SentAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblEmailLog_Ref` (`RefType`, `RefTrId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // shared lists, people and projects
            @"CREATE TABLE IF NOT EXISTS `TblSavedDescription` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Text` VARCHAR(500) NOT NULL,
    `UseCount` INT NOT NULL DEFAULT 0,
    `LastUsedAt` DATETIME NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UNIQUE KEY `UQ_TblSavedDescription_Text` (`Text`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblEmployee` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(50) NULL,
    `Name` VARCHAR(150) NOT NULL,
    `Email` VARCHAR(150) NULL,
    `PhoneNo` VARCHAR(50) NULL,
    `EmployeeType` INT NOT NULL DEFAULT 1,
    `IsSalesMan` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `Note` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `UserIdModify` INT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblProject` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(50) NULL,
    `Name` VARCHAR(150) NOT NULL,
    `RegionalName` VARCHAR(150) NULL,
    `ClientId` INT NULL,
    `ContactPerson` VARCHAR(150) NULL,
    `ContactNumber` VARCHAR(50) NULL,
    `StartDate` DATE NULL,
    `EndDate` DATE NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `Note` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `UserIdModify` INT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // memorized (recurring) transactions
            @"CREATE TABLE IF NOT EXISTS `TblMemorizedTransaction` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(100) NOT NULL,
    `DocType` INT NOT NULL,                       -- MemorizedDocType
    `BranchId` INT NULL,
    `PartyId` INT NULL,                           -- customer or vendor
    `DisplayAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `PayloadJson` MEDIUMTEXT NULL,                -- the document as saved
    `Notes` VARCHAR(500) NULL,
    `IsScheduled` TINYINT(1) NOT NULL DEFAULT 0,
    `Frequency` INT NULL,                         -- MemorizedFrequency, when scheduled
    `IntervalCount` INT NULL,
    `DayOfWeek` INT NULL,
    `DayOfMonth` INT NULL,
    `StartDate` DATE NULL,
    `EndDate` DATE NULL,
    `MaxOccurrences` INT NULL,
    `OccurrencesDone` INT NOT NULL DEFAULT 0,
    `NextDueDate` DATE NULL,
    `RemindDaysBefore` INT NOT NULL DEFAULT 0,
    `LastUsedAt` DATETIME NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblMemorizedTransaction_Due` (`IsActive`, `IsScheduled`, `NextDueDate`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblMemorizedTransactionRun` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `MemorizedTransactionId` INT NOT NULL,
    `DueDate` DATE NULL,
    `Status` INT NOT NULL,                        -- MemorizedRunStatus
    `RefType` VARCHAR(50) NULL,                   -- the document it made
    `RefTrId` INT NULL,
    `Note` VARCHAR(500) NULL,
    `UserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    CONSTRAINT `FK_TblMemorizedTransactionRun_Memorized` FOREIGN KEY (`MemorizedTransactionId`) REFERENCES `TblMemorizedTransaction`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblMemorizedReminderSetting` (
    `Id` INT NOT NULL DEFAULT 1 PRIMARY KEY,      -- one row
    `EmailEnabled` TINYINT(1) NOT NULL DEFAULT 0,
    `Recipients` VARCHAR(1000) NULL,              -- comma-separated emails
    `SendHour` INT NOT NULL DEFAULT 8,            -- local hour 0-23
    `UtcOffsetMinutes` INT NOT NULL DEFAULT 0,
    `LastSentAt` DATETIME NULL,                   -- UTC
    `LastError` VARCHAR(1000) NULL,
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // attachments and scheduled report e-mails
            @"CREATE TABLE IF NOT EXISTS `TblTransactionDocument` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RefType` VARCHAR(50) NOT NULL,
    `RefTrId` INT NOT NULL,
    `FileName` VARCHAR(255) NOT NULL,
    `FileType` VARCHAR(100) NULL,                 -- MIME type
    `FileSizeBytes` BIGINT NOT NULL DEFAULT 0,
    `FileData` LONGBLOB NOT NULL,
    `Note` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblTransactionDocument_Ref` (`RefType`, `RefTrId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAnalysisEmailSchedule` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(100) NOT NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `Frequency` INT NOT NULL DEFAULT 1,           -- AnalysisEmailFrequency
    `SendHour` INT NOT NULL DEFAULT 8,            -- local hour 0-23
    `SendDayOfWeek` INT NULL,                     -- weekly
    `SendDayOfMonth` INT NULL,                    -- monthly
    `UtcOffsetMinutes` INT NOT NULL DEFAULT 0,
    `Recipients` VARCHAR(1000) NOT NULL,          -- comma-separated emails
    `BranchIds` VARCHAR(500) NULL,                -- comma-separated; NULL = all branches
    `IncludeTax` TINYINT(1) NOT NULL DEFAULT 0,
    `LastSentAt` DATETIME NULL,                   -- UTC
    `LastError` VARCHAR(1000) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        // Statements run strictly in array order, one round trip each. An exception stops the loop
        // at the failing table and propagates out through the finally in CreateTenantTables. MySQL
        // commits each CREATE TABLE at once, so tables made before the failure remain, and the
        // next run skips them.
        foreach (string statement in statements)
        {
            // commandTimeout is in seconds, so each statement gets up to 180 seconds. No parameter
            // object is given, so the statement text is sent as written.
            await cn.ExecuteAsync(statement, commandTimeout: 180);
        }
    }

    // Chart of accounts and the ledger, preferences, journal vouchers, expenses, fund transfers, banking,
    // post-dated cheques, taxes, payment modes and terms, closing the books.
    private async Task CreateTenantAccountingTablesAsync(IDbConnection cn)
    {
        // TblAccount points at itself through ParentAccId, which is computed from ParentId.
        // ParentId 0 gives NULL, which the foreign key accepts, while ParentId 12 gives 12, which
        // must be an existing account Id. An account is refused deletion while it has child
        // accounts, journal entries, preference links, tax templates or payment modes. Deleting a
        // journal entry removes its TblAccountBalance row. TblBankDepositDetail references
        // TblInvoiceMaster, which the sales group creates later. Deleting a tax group removes its
        // membership rows, but a tax that belongs to any group cannot be deleted.
        string[] statements = new string[]
        {
            // chart of accounts and the ledger
            @"CREATE TABLE IF NOT EXISTS `TblAccountTypes` (
    `Id` INT NOT NULL PRIMARY KEY,                -- fixed Ids 1-17
    `TypeName` VARCHAR(100) NOT NULL,
    `MasterType` INT NOT NULL,                    -- AccountMasterType
    `ValueIncreaseBy` VARCHAR(10) NOT NULL,       -- Debit / Credit
    `SortOrder` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAccount` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ParentId` INT NOT NULL DEFAULT 0,            -- 0 = top level
    `ParentAccId` INT AS (NULLIF(`ParentId`, 0)) PERSISTENT,  -- ParentId for the foreign key, NULL at the top level
    `AccTypeId` INT NOT NULL,
    `AccNumber` VARCHAR(50) NULL,
    `AccName` VARCHAR(150) NOT NULL,
    `RegionalName` VARCHAR(150) NULL,
    `Description` VARCHAR(500) NULL,
    `Note` VARCHAR(500) NULL,
    `FullPathName` VARCHAR(500) NULL,
    `AccountLevel` INT NOT NULL DEFAULT 1,
    `OpBalTrId` INT NULL,                         -- opening balance source marker
    `IsGroup` TINYINT(1) NOT NULL DEFAULT 0,
    `IsFreeze` TINYINT(1) NOT NULL DEFAULT 0,
    `IsLocked` TINYINT(1) NOT NULL DEFAULT 0,     -- system account: cannot be deleted or moved
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdCreated` INT NULL,
    `UserIdModified` INT NULL,
    INDEX `IX_TblAccount_Parent` (`ParentId`),
    INDEX `IX_TblAccount_Number` (`AccNumber`),
    INDEX `IX_TblAccount_Type` (`AccTypeId`),
    CONSTRAINT `FK_TblAccount_Parent` FOREIGN KEY (`ParentAccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblJournalEntry` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `TranDate` DATETIME NOT NULL,
    `AccId` INT NOT NULL,
    `DrAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CrAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RefType` VARCHAR(50) NOT NULL,               -- the document that posted it
    `RefTrId` INT NOT NULL,
    `Narration` VARCHAR(500) NULL,
    `BranchId` INT NULL,
    `ProjectId` INT NULL,
    `ItemId` INT NULL,
    `ClientId` INT NULL,
    `ReconciliationId` INT NULL,                  -- cleared in this bank reconciliation
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblJournalEntry_Ref` (`RefType`, `RefTrId`),
    INDEX `IX_TblJournalEntry_Acc` (`AccId`, `TranDate`),
    INDEX `IX_TblJournalEntry_Date` (`TranDate`),
    INDEX `IX_TblJournalEntry_Client` (`ClientId`),
    CONSTRAINT `FK_TblJournalEntry_Account` FOREIGN KEY (`AccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAccountBalance` (
    `TrId` INT NOT NULL PRIMARY KEY,              -- TblJournalEntry.Id
    `AccId` INT NOT NULL,
    `BranchId` INT NULL,
    `VchDate` DATETIME NOT NULL,
    `AccBalance` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- signed by the account type's ValueIncreaseBy
    `AccTypeId` INT NULL,
    INDEX `IX_TblAccountBalance_Acc` (`AccId`, `VchDate`),
    CONSTRAINT `FK_TblAccountBalance_JournalEntry` FOREIGN KEY (`TrId`) REFERENCES `TblJournalEntry`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // preferences: one row, seeded by CreateTenantTables, so every column has a default
            @"CREATE TABLE IF NOT EXISTS `TblPreference` (
    `Id` INT NOT NULL DEFAULT 1 PRIMARY KEY,      -- one row
    `AccIdReceivable` INT NULL,
    `AccIdPayable` INT NULL,
    `AccIdIncome` INT NULL,
    `AccIdCogs` INT NULL,
    `AccIdAsset` INT NULL,
    `AccIdRoundOff` INT NULL,
    `AccIdDiscountAllowed` INT NULL,
    `AccIdDiscountReceived` INT NULL,
    `AccIdRetentionPayable` INT NULL,
    `AccIdRetentionReceivable` INT NULL,
    `AccIdUndepositedFunds` INT NULL,
    `AccIdRealizedExchangeGainLoss` INT NULL,
    `AccIdInventoryUsage` INT NULL,
    `AccIdInventoryAdjustment` INT NULL,
    `AccIdPDCReceivable` INT NULL,
    `AccIdPDCPayable` INT NULL,
    `AccIdOpeningBalanceEquity` INT NULL,
    `AccIdUnCategorizedExpenses` INT NULL,
    `AccIdUnCategorizedIncome` INT NULL,
    `AccIdExcessPaymentIncome` INT NULL,
    `AccIdInterBranchClearing` INT NULL,
    `AccIdGoodsReceivedNotInvoiced` INT NULL,
    `AmountDecimalPlaces` INT NOT NULL DEFAULT 2,
    `QtyDecimalPlaces` INT NOT NULL DEFAULT 2,
    `RateDecimalPlaces` INT NOT NULL DEFAULT 2,
    `EnableRoundOff` TINYINT(1) NOT NULL DEFAULT 0,
    `RoundOffMode` INT NOT NULL DEFAULT 1,
    `AllowSaleIfNoStock` TINYINT(1) NOT NULL DEFAULT 0,
    `AllowNegativeStock` TINYINT(1) NOT NULL DEFAULT 0,
    `AllowMultiWarehouseInTransaction` TINYINT(1) NOT NULL DEFAULT 0,
    `AllowZeroCostPosting` TINYINT(1) NOT NULL DEFAULT 0,
    `AllowEditPostedVoucher` TINYINT(1) NOT NULL DEFAULT 1,
    `AllowBackdatedEntry` TINYINT(1) NOT NULL DEFAULT 1,
    `RequireApprovalForCreditInvoice` TINYINT(1) NOT NULL DEFAULT 0,
    `RequireApprovalForVanSaleOpen` TINYINT(1) NOT NULL DEFAULT 0,
    `ShowCostPriceToSalesUser` TINYINT(1) NOT NULL DEFAULT 0,
    `EnableMultiCurrency` TINYINT(1) NOT NULL DEFAULT 0,
    `EnableArabicLanguage` TINYINT(1) NOT NULL DEFAULT 0,
    `AutoAllocatePayments` TINYINT(1) NOT NULL DEFAULT 1,
    `CancelJournalMode` TINYINT NOT NULL DEFAULT 1,
    `FirstEstimateNumber` INT NOT NULL DEFAULT 1,
    `FirstInvoiceNumber` INT NOT NULL DEFAULT 1,
    `FirstJournalVoucherNumber` INT NOT NULL DEFAULT 1,
    `FirstPurchaseOrderNumber` INT NOT NULL DEFAULT 1,
    `FirstSalesOrderNumber` INT NOT NULL DEFAULT 1,
    `FirstBillNumber` INT NOT NULL DEFAULT 1,
    `CostingMethod` INT NOT NULL DEFAULT 1,       -- 1 FIFO, 2 moving average
    `CostingMethodFrom` DATE NULL,
    `EnableDispatchCenter` TINYINT(1) NOT NULL DEFAULT 0,
    `DispatchStartDate` DATE NULL,
    `DispatchForInvoice` TINYINT(1) NOT NULL DEFAULT 1,
    `DispatchForDeliveryNote` TINYINT(1) NOT NULL DEFAULT 1,
    `DispatchForVendorCredit` TINYINT(1) NOT NULL DEFAULT 1,
    `BatchAllocationMode` INT NOT NULL DEFAULT 1,
    `BatchAllocationRule` INT NOT NULL DEFAULT 1,
    `SkipExpiredBatches` TINYINT(1) NOT NULL DEFAULT 1,
    `MinShelfLifeDaysForSales` INT NOT NULL DEFAULT 0,
    `AutoCreateBatchOnStockIn` TINYINT(1) NOT NULL DEFAULT 0,
    `BooksClosedUpTo` DATE NULL,
    `EInvoiceRegime` INT NOT NULL DEFAULT 0,      -- 0 none, 1-2 ZATCA, 3 Peppol (UAE)
    `EInvoiceGatewayUrl` VARCHAR(500) NULL,
    `EInvoiceGatewayApiKeyEncrypted` VARCHAR(1000) NULL,
    `EgsClientUid` CHAR(36) NULL,
    `EgsDeviceUid` CHAR(36) NULL,
    `EgsComputerUniqueId` VARCHAR(200) NULL,
    `ZatcaPhase2StartDate` DATE NULL COMMENT 'ZATCA Phase 2 applies to documents dated on/after this; NULL = all',
    `ZatcaEnvironment` TINYINT NULL COMMENT 'ZATCA Phase 2 device: 1 = Simulation, 2 = Production (from ZatcaSetup.json Mode)',
    `UaeAspCode` VARCHAR(30) NULL COMMENT 'FENREZO, ZALRARO, ...; NULL = not set',
    `UaeAspEnvironment` TINYINT NULL COMMENT 'Own ASP: 1 Sandbox, 2 Production',
    `UaeAspClientId` VARCHAR(200) NULL,
    `UaeAspClientSecretEncrypted` VARCHAR(1000) NULL,
    `UaeEInvoiceStartDate` DATE NULL COMMENT 'Documents dated earlier are not sent; NULL = all',
    CONSTRAINT `FK_TblPreference_AccIdGoodsReceivedNotInvoiced` FOREIGN KEY (`AccIdGoodsReceivedNotInvoiced`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdExcessPaymentIncome` FOREIGN KEY (`AccIdExcessPaymentIncome`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdReceivable` FOREIGN KEY (`AccIdReceivable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdPayable` FOREIGN KEY (`AccIdPayable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdIncome` FOREIGN KEY (`AccIdIncome`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdCogs` FOREIGN KEY (`AccIdCogs`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdAsset` FOREIGN KEY (`AccIdAsset`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdRoundOff` FOREIGN KEY (`AccIdRoundOff`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdDiscountAllowed` FOREIGN KEY (`AccIdDiscountAllowed`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdDiscountReceived` FOREIGN KEY (`AccIdDiscountReceived`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdRetentionPayable` FOREIGN KEY (`AccIdRetentionPayable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdRetentionReceivable` FOREIGN KEY (`AccIdRetentionReceivable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdUndepositedFunds` FOREIGN KEY (`AccIdUndepositedFunds`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdRealizedExchangeGainLoss` FOREIGN KEY (`AccIdRealizedExchangeGainLoss`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdInventoryUsage` FOREIGN KEY (`AccIdInventoryUsage`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdInventoryAdjustment` FOREIGN KEY (`AccIdInventoryAdjustment`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdPDCReceivable` FOREIGN KEY (`AccIdPDCReceivable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdPDCPayable` FOREIGN KEY (`AccIdPDCPayable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdOpeningBalanceEquity` FOREIGN KEY (`AccIdOpeningBalanceEquity`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdUnCategorizedExpenses` FOREIGN KEY (`AccIdUnCategorizedExpenses`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdUnCategorizedIncome` FOREIGN KEY (`AccIdUnCategorizedIncome`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPreference_AccIdInterBranchClearing` FOREIGN KEY (`AccIdInterBranchClearing`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // journal vouchers, expenses, fund transfers
            @"CREATE TABLE IF NOT EXISTS `TblJournalVoucherMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `Status` INT NOT NULL DEFAULT 0,
    `RefNumber` VARCHAR(100) NULL,
    `Narration` VARCHAR(1000) NULL,
    `CustomFieldData` MEDIUMTEXT NULL,            -- JSON
    `TotalDebit` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalCredit` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ProjectId` INT NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblJournalVoucherMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblJournalVoucherDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `JournalVoucherId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `AccId` INT NOT NULL,
    `DrAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CrAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ClientId` INT NULL,
    `Narration` VARCHAR(500) NULL,
    CONSTRAINT `FK_TblJournalVoucherDetail_Master` FOREIGN KEY (`JournalVoucherId`) REFERENCES `TblJournalVoucherMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblExpense` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `ExpenseAccId` INT NULL,
    `PaidAccId` INT NULL,
    `VendorId` INT NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TaxId` INT NULL,
    `TaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `Status` INT NOT NULL DEFAULT 0,
    `IsBillable` TINYINT(1) NOT NULL DEFAULT 0,   -- to be charged on to ClientId
    `ClientId` INT NULL,
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Narration` VARCHAR(1000) NULL,
    `ReceiptFileUrl` VARCHAR(500) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblExpense_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblFundTransfer` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `FromAccId` INT NOT NULL,
    `ToAccId` INT NOT NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // banking
            @"CREATE TABLE IF NOT EXISTS `TblBankDeposit` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `ToBankAccId` INT NOT NULL,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CashBackAccId` INT NULL,
    `CashBackAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `NetDepositedAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBankDepositDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `DepositId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `SourceType` INT NOT NULL,                    -- BankDepositSourceType: 1 invoice, 2 customer payment
    `CustomerPaymentId` INT NULL,
    `InvoiceId` INT NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblBankDepositDetail_Payment` (`CustomerPaymentId`),
    INDEX `IX_TblBankDepositDetail_InvoiceId` (`InvoiceId`),
    CONSTRAINT `FK_TblBankDepositDetail_Deposit` FOREIGN KEY (`DepositId`) REFERENCES `TblBankDeposit`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblBankDepositDetail_Invoice` FOREIGN KEY (`InvoiceId`) REFERENCES `TblInvoiceMaster`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBankReconciliation` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `BranchId` INT NULL,
    `BankAccId` INT NOT NULL,
    `StatementDate` DATE NOT NULL,
    `BeginningBalance` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `StatementEndingBalance` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ClearedBalance` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `CompletedAt` DATETIME NULL,
    `Note` VARCHAR(1000) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblBankReconciliation_Bank` (`BankAccId`, `StatementDate`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBankReconciliationLine` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ReconciliationId` INT NOT NULL,
    `JournalEntryId` INT NOT NULL,
    `IsCleared` TINYINT(1) NOT NULL DEFAULT 0,
    UNIQUE KEY `UQ_TblBankReconciliationLine_Entry` (`ReconciliationId`, `JournalEntryId`),
    CONSTRAINT `FK_TblBankReconciliationLine_Reconciliation` FOREIGN KEY (`ReconciliationId`) REFERENCES `TblBankReconciliation`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // post-dated cheques
            @"CREATE TABLE IF NOT EXISTS `TblPDCReceipt` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NOT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `ChequeNumber` VARCHAR(50) NULL,
    `ChequeDate` DATE NULL,
    `DraweeBankName` VARCHAR(150) NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `ClearedDate` DATE NULL,
    `ClearedToAccId` INT NULL,
    `BounceReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblPDCReceipt_Customer` (`CustomerId`),
    INDEX `IX_TblPDCReceipt_Cheque` (`Status`, `ChequeDate`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPDCReceiptDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PDCReceiptId` INT NOT NULL,
    `InvoiceId` INT NULL,                         -- an invoice, or
    `OpeningBalanceId` INT NULL,                  -- a customer opening balance
    `PayAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblPDCReceiptDetail_Invoice` (`InvoiceId`),
    CONSTRAINT `FK_TblPDCReceiptDetail_Receipt` FOREIGN KEY (`PDCReceiptId`) REFERENCES `TblPDCReceipt`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPDCPayment` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `VendorId` INT NOT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `ChequeNumber` VARCHAR(50) NULL,
    `ChequeDate` DATE NULL,
    `DraweeBankName` VARCHAR(150) NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `ClearedDate` DATE NULL,
    `ClearedFromAccId` INT NULL,
    `BounceReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblPDCPayment_Vendor` (`VendorId`),
    INDEX `IX_TblPDCPayment_Cheque` (`Status`, `ChequeDate`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPDCPaymentDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PDCPaymentId` INT NOT NULL,
    `BillId` INT NULL,                            -- a bill, or
    `OpeningBalanceId` INT NULL,                  -- a vendor opening balance
    `PayAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblPDCPaymentDetail_Bill` (`BillId`),
    CONSTRAINT `FK_TblPDCPaymentDetail_Payment` FOREIGN KEY (`PDCPaymentId`) REFERENCES `TblPDCPayment`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // taxes
            @"CREATE TABLE IF NOT EXISTS `TblTaxTemplate` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(100) NOT NULL,
    `Description` VARCHAR(250) NULL,
    `Type` INT NOT NULL DEFAULT 0,                -- TaxType
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,      -- percent
    `RecevableAccId` INT NULL,                    -- input tax
    `PayableAccId` INT NULL,                      -- output tax
    `IsGroup` TINYINT(1) NOT NULL DEFAULT 0,      -- members in TblTaxGroupMembers
    `ZatcaExemptionCode` VARCHAR(30) NULL,
    `ZatcaExemptionReason` VARCHAR(250) NULL,
    `UaeTaxCategory` VARCHAR(2) NULL COMMENT 'S, Z, E, O, AE; NULL = S when rate 5, else must be set',
    CONSTRAINT `FK_TblTaxTemplate_RecevableAccId` FOREIGN KEY (`RecevableAccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblTaxTemplate_PayableAccId` FOREIGN KEY (`PayableAccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblTaxGroupMembers` (
    `ParentGroupId` INT NOT NULL,
    `ChildTaxId` INT NOT NULL,
    PRIMARY KEY (`ParentGroupId`, `ChildTaxId`),
    INDEX `IX_TblTaxGroupMembers_Child` (`ChildTaxId`),
    CONSTRAINT `FK_TblTaxGroupMembers_Group` FOREIGN KEY (`ParentGroupId`) REFERENCES `TblTaxTemplate`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblTaxGroupMembers_Child` FOREIGN KEY (`ChildTaxId`) REFERENCES `TblTaxTemplate`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblTransactionTaxLog` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `TransactionMasterId` INT NOT NULL,
    `TransactionDetailId` INT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `MasterTaxId` INT NULL,                       -- the tax chosen on the line (a group or a single tax)
    `ChildTaxId` INT NULL,                        -- the component this row is for
    `TaxName` VARCHAR(100) NULL,
    `TaxRate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ReceivableAccId` INT NULL,
    `PayableAccId` INT NULL,
    INDEX `IX_TblTransactionTaxLog_Doc` (`VchTypeId`, `TransactionMasterId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // payment modes and terms
            @"CREATE TABLE IF NOT EXISTS `TblPaymentMode` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ModeName` VARCHAR(100) NOT NULL,
    `DefAccId` INT NULL,                          -- the cash or bank account it posts to
    `IsCash` TINYINT(1) NOT NULL DEFAULT 0,
    `Active` TINYINT(1) NOT NULL DEFAULT 1,
    CONSTRAINT `FK_TblPaymentMode_Account` FOREIGN KEY (`DefAccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPaymentTerm` (
    `ID` INT AUTO_INCREMENT PRIMARY KEY,
    `NAME` VARCHAR(50) NOT NULL,
    `DESCR` VARCHAR(250) NULL,
    `DAYS` INT NOT NULL DEFAULT 0,
    `EOM` CHAR(1) NOT NULL DEFAULT 'N',           -- Y = due at the end of the month
    `EOM_PLUS_EOM` CHAR(1) NOT NULL DEFAULT 'N',
    `EOM_PLUS_DAYS` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // closing the books
            @"CREATE TABLE IF NOT EXISTS `TblBooksUnlock` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `FromDate` DATE NOT NULL,                     -- closed period opened again for
    `ToDate` DATE NOT NULL,
    `UserId` INT NULL,                            -- one user; NULL = everyone
    `ExpiresAt` DATETIME NULL,
    `Reason` VARCHAR(500) NULL,
    `ClosedAt` DATETIME NULL,
    `UserIdClosed` INT NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBooksClosingLog` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Action` VARCHAR(30) NOT NULL,
    `OldDate` DATE NULL,
    `NewDate` DATE NULL,
    `UnlockId` INT NULL,
    `Reason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        // The array is walked front to back, so TblAccount exists before TblJournalEntry,
        // TblAccountBalance, TblPreference and the tax and payment-mode tables that reference it.
        foreach (string statement in statements)
        {
            // Every statement here is DDL, so the row count that ExecuteAsync returns is
            // discarded. No transaction is opened around the group.
            await cn.ExecuteAsync(statement, commandTimeout: 180);
        }
    }

    // Customers and vendors, their opening balances, the credit pools and their refunds.
    private async Task CreateTenantPartyTablesAsync(IDbConnection cn)
    {
        // A TblClient row serves as a customer or a vendor according to TypeCode. A client group
        // cannot be deleted while any client belongs to it, and deleting a client deletes its
        // stored documents. The unique key on TblCreditLeftoverLog allows one log row per pool
        // table and row Id, so logging the same credit or usage row twice raises a duplicate-key
        // error. The two credit pools are indexed on source type and source Id, so lookups from a
        // payment or a credit note use that pair.
        string[] statements = new string[]
        {
            // customers and vendors (one table; TypeCode C / V)
            @"CREATE TABLE IF NOT EXISTS `TblClientType` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `TypeCode` CHAR(1) NOT NULL,                  -- C customer, V vendor
    `TypeName` VARCHAR(100) NOT NULL,
    `SortOrder` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblClientGroup` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(150) NOT NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblClient` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `TypeCode` CHAR(1) NOT NULL,                  -- C customer, V vendor
    `ClientCodeId` INT NULL,                      -- running number behind ClientCode
    `ClientCode` VARCHAR(50) NULL,
    `ClientTypeId` INT NULL,
    `ClientGroupId` INT NULL,
    `ClientName` VARCHAR(150) NOT NULL,
    `RegionalName` VARCHAR(150) NULL,
    `CompanyName` VARCHAR(150) NULL,
    `CompanyRegNumber` VARCHAR(100) NULL,
    `ContactPerson` VARCHAR(150) NULL,
    `AccountantName` VARCHAR(150) NULL,
    `PhoneNo` VARCHAR(50) NULL,
    `Email` VARCHAR(150) NULL,
    `WebAddr` VARCHAR(200) NULL,
    `BillAddress` VARCHAR(500) NULL,
    `ShipAddress` VARCHAR(500) NULL,
    `VatRegNo` VARCHAR(50) NULL,
    `IsTaxable` TINYINT(1) NOT NULL DEFAULT 1,
    `TaxId` INT NULL,
    `CurrencyId` INT NULL,
    `DefaultPayModeId` INT NULL,
    `DefaultPayTermId` INT NULL,
    `DefaultSalesManId` INT NULL,
    `AllowChangeSalesMan` TINYINT(1) NOT NULL DEFAULT 1,
    `PriceListId` INT NULL,
    `BankAccountNo` VARCHAR(50) NULL,
    `CreditCustomerType` INT NOT NULL DEFAULT 0,
    `CreditLimit` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreditInvoiceLimit` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `MaxDiscountPercentage` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `MinDiscountPercentage` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RetentionPercentage` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AllowCashInvoice` TINYINT(1) NOT NULL DEFAULT 1,
    `AllowCreditInvoice` TINYINT(1) NOT NULL DEFAULT 1,
    `CountryId` INT NULL,
    `CityId` INT NULL,
    `BuildingNo` VARCHAR(20) NULL,                -- national address
    `StreetName` VARCHAR(150) NULL,
    `RegionalStreetName` VARCHAR(150) NULL,
    `District` VARCHAR(150) NULL,
    `RegionalDistrict` VARCHAR(150) NULL,
    `PostalCode` VARCHAR(20) NULL,
    `POBox` VARCHAR(20) NULL,
    `AdditionalNo` VARCHAR(20) NULL,
    `LocationLat` DECIMAL(10,7) NULL,             -- GPS pin (van routes)
    `LocationLng` DECIMAL(10,7) NULL,
    `LocationAccuracy` DECIMAL(10,2) NULL,        -- metres
    `VendorId` INT NULL,                          -- the same party's vendor record
    `eInvoiceType` INT NULL,                      -- 1 B2B, 2 B2C
    `PeppolEndpointId` VARCHAR(50) NULL COMMENT 'NULL = first 10 digits of VatRegNo (scheme 0235)',
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblClient_Code` (`TypeCode`, `ClientCode`),
    INDEX `IX_TblClient_Name` (`ClientName`),
    INDEX `IX_TblClient_Group` (`ClientGroupId`),
    CONSTRAINT `FK_TblClient_Group` FOREIGN KEY (`ClientGroupId`) REFERENCES `TblClientGroup`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblClientDocument` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ClientId` INT NOT NULL,
    `FileName` VARCHAR(255) NOT NULL,
    `FileType` VARCHAR(100) NULL,                 -- MIME type
    `FileSizeBytes` BIGINT NOT NULL DEFAULT 0,
    `FileData` LONGBLOB NOT NULL,
    `Note` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    CONSTRAINT `FK_TblClientDocument_Client` FOREIGN KEY (`ClientId`) REFERENCES `TblClient`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // opening balances
            @"CREATE TABLE IF NOT EXISTS `TblCustomerOpeningBalance` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NOT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `PaymentStatus` INT NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblCustomerOpeningBalance_Customer` (`CustomerId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVendorOpeningBalance` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `VendorId` INT NOT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `PaymentStatus` INT NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblVendorOpeningBalance_Vendor` (`VendorId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // credit pools: excess payments and credit notes waiting to be used, their uses and refunds
            @"CREATE TABLE IF NOT EXISTS `TblCustomerCredit` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CustomerId` INT NOT NULL,
    `SourceType` INT NOT NULL,                    -- 1 customer payment, 2 credit note
    `SourceTrId` INT NOT NULL,                    -- negative = detached (see TblCreditLeftoverLog)
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RemainingAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblCustomerCredit_Source` (`SourceType`, `SourceTrId`),
    INDEX `IX_TblCustomerCredit_Customer` (`CustomerId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCustomerCreditUsage` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CreditId` INT NOT NULL,
    `UsageType` INT NOT NULL,                     -- 1 customer payment, 2 credit refund
    `TargetTrId` INT NOT NULL,                    -- negative = detached
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblCustomerCreditUsage_Credit` (`CreditId`),
    INDEX `IX_TblCustomerCreditUsage_Target` (`UsageType`, `TargetTrId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCustomerCreditRefund` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NOT NULL,
    `PaidFromAccId` INT NULL,
    `RefundAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblCustomerCreditRefund_Customer` (`CustomerId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVendorCredit` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VendorId` INT NOT NULL,
    `SourceType` INT NOT NULL,                    -- 1 vendor payment, 2 vendor credit note
    `SourceTrId` INT NOT NULL,                    -- negative = detached (see TblCreditLeftoverLog)
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RemainingAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblVendorCredit_Source` (`SourceType`, `SourceTrId`),
    INDEX `IX_TblVendorCredit_Vendor` (`VendorId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVendorCreditUsage` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CreditId` INT NOT NULL,
    `UsageType` INT NOT NULL,                     -- 1 vendor payment, 2 credit refund
    `TargetTrId` INT NOT NULL,                    -- negative = detached
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblVendorCreditUsage_Credit` (`CreditId`),
    INDEX `IX_TblVendorCreditUsage_Target` (`UsageType`, `TargetTrId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVendorCreditRefund` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `VendorId` INT NOT NULL,
    `PaidFromAccId` INT NULL,                     -- the account the refund was received into
    `RefundAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblVendorCreditRefund_Vendor` (`VendorId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCreditLeftoverLog` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PoolTable` VARCHAR(50) NOT NULL,             -- the credit or usage table of the row
    `RowId` INT NOT NULL,
    `PartyId` INT NULL,
    `RefKind` INT NULL,                           -- the row's SourceType / UsageType
    `OriginalTrId` INT NULL,                      -- SourceTrId / TargetTrId before it was detached
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `OriginalRemainingAmount` DECIMAL(18,4) NULL,
    `RowCreatedAt` DATETIME NULL,
    `Reason` VARCHAR(250) NULL,
    `Action` VARCHAR(20) NOT NULL,                -- Detached / Review
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UNIQUE KEY `UQ_TblCreditLeftoverLog_Row` (`PoolTable`, `RowId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        // In this array TblClientGroup comes before TblClient, and TblClient comes before
        // TblClientDocument, which matches the order of their two foreign keys. The credit, usage,
        // refund and leftover-log tables carry no foreign keys, so the party and document Ids in
        // them are checked by no constraint in the database.
        foreach (string statement in statements)
        {
            // A statement that fails here ends this group before the sales, purchase and later
            // groups run. A partly built database keeps whatever tables were already committed.
            await cn.ExecuteAsync(statement, commandTimeout: 180);
        }
    }

    // Estimates, sales orders, delivery notes, invoices, credit notes, customer receipts, e-invoice records and
    // sales targets.
    private async Task CreateTenantSalesTablesAsync(IDbConnection cn)
    {
        // Each detail table cascades from its master, so deleting an estimate, order, delivery
        // note, invoice, credit note or payment deletes its lines. Invoices and invoice lines keep
        // their delivery-note links with ON DELETE SET NULL: deleting a delivery note keeps the
        // invoice and blanks the link. A warehouse cannot be deleted while invoice lines name it.
        // A group receipt cannot be deleted while a customer payment refers to it.
        // TblEInvoiceRecord allows one record per RefType and RefTrId. TblSalesTarget allows one
        // target per year, month, target type and reference Id.
        string[] statements = new string[]
        {
            // estimates
            @"CREATE TABLE IF NOT EXISTS `TblEstimateMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NULL,
    `SalesManId` INT NULL,
    `ExpiryDate` DATE NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblEstimateMaster_Customer` (`CustomerId`),
    INDEX `IX_TblEstimateMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblEstimateDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `EstimateId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ConvertedQty` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- taken on to sales orders / invoices
    CONSTRAINT `FK_TblEstimateDetail_Master` FOREIGN KEY (`EstimateId`) REFERENCES `TblEstimateMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // sales orders
            @"CREATE TABLE IF NOT EXISTS `TblSalesOrderMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NULL,
    `SalesManId` INT NULL,
    `ExpectedDeliveryDate` DATE NULL,
    `PayTermId` INT NULL,
    `SourceEstimateId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblSalesOrderMaster_Customer` (`CustomerId`),
    INDEX `IX_TblSalesOrderMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblSalesOrderDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `SalesOrderId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourceEstimateDetailId` INT NULL,
    `ConvertedQtyToDN` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- delivered on delivery notes
    `ConvertedQtyToDirectInvoice` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- invoiced without a delivery note
    CONSTRAINT `FK_TblSalesOrderDetail_Master` FOREIGN KEY (`SalesOrderId`) REFERENCES `TblSalesOrderMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // delivery notes (before the invoice) and post-delivery notes (after it)
            @"CREATE TABLE IF NOT EXISTS `TblDeliveryNoteMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `WarehouseId` INT NULL,
    `CustomerId` INT NULL,
    `SalesManId` INT NULL,
    `SourceEstimateId` INT NULL,
    `SourceSalesOrderId` INT NULL,
    `SourceInvoiceId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblDeliveryNoteMaster_Customer` (`CustomerId`),
    INDEX `IX_TblDeliveryNoteMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblDeliveryNoteDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `DeliveryNoteId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourceEstimateDetailId` INT NULL,
    `SourceSalesOrderDetailId` INT NULL,
    `SourceInvoiceDetailId` INT NULL,
    `ConvertedQtyToInvoice` DECIMAL(18,4) NOT NULL DEFAULT 0,
    CONSTRAINT `FK_TblDeliveryNoteDetail_Master` FOREIGN KEY (`DeliveryNoteId`) REFERENCES `TblDeliveryNoteMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPostDeliveryNoteMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NULL,
    `SalesManId` INT NULL,
    `SourceInvoiceId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblPostDeliveryNoteMaster_Invoice` (`SourceInvoiceId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPostDeliveryNoteDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PostDeliveryNoteId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourceInvoiceDetailId` INT NULL,
    CONSTRAINT `FK_TblPostDeliveryNoteDetail_Master` FOREIGN KEY (`PostDeliveryNoteId`) REFERENCES `TblPostDeliveryNoteMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // invoices
            @"CREATE TABLE IF NOT EXISTS `TblInvoiceMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `WarehouseId` INT NULL,
    `CustomerId` INT NULL,
    `SalesManId` INT NULL,
    `InvoiceMode` INT NOT NULL DEFAULT 0,           -- cash / credit
    `SourceEstimateId` INT NULL,
    `SourceSalesOrderId` INT NULL,
    `SourceDeliveryNoteId` INT NULL,
    `SourceInvoiceId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `PaymentStatus` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `PayModeId` INT NULL,
    `PayTermId` INT NULL,
    `DueDate` DATE NULL,
    `MasAccId` INT NULL,                            -- cash / receivable account of the header
    `VanId` INT NULL,
    `VanDaySessionId` INT NULL,
    `PosOrderId` INT NULL,
    `PosTerminalId` INT NULL,
    `PosShiftId` INT NULL,
    `PosCheckNo` INT NULL,
    `TotalAdjustmentTaxable` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAdjustmentTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAdjustmentWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RetentionPercentage` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RetentionAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterRetention` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `EInvoiceType` TINYINT NULL COMMENT '1 = B2B (standard), 2 = B2C (simplified); NULL = decided by the customer',
    `UaeTransactionType` CHAR(8) NULL COMMENT 'PINT AE flags (free zone, deemed, export...); NULL = 00000000',
    `IsSent` TINYINT(1) NOT NULL DEFAULT 0,
    `SentDateTime` DATETIME NULL,
    `IsViewed` TINYINT(1) NOT NULL DEFAULT 0,
    `ViewedDateTime` DATETIME NULL,
    `CancelReason` VARCHAR(500) NULL,
    `CancelledAt` DATETIME NULL,
    `CancelledBy` INT NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblInvoiceMaster_Customer` (`CustomerId`),
    INDEX `IX_TblInvoiceMaster_Date` (`VchDateTime`),
    INDEX `IX_TblInvoiceMaster_PosShiftId` (`PosShiftId`),
    CONSTRAINT `FK_TblInvoiceMaster_SourceDeliveryNoteId` FOREIGN KEY (`SourceDeliveryNoteId`) REFERENCES `TblDeliveryNoteMaster`(`Id`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblInvoiceDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `InvoiceId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `WarehouseId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourceEstimateDetailId` INT NULL,
    `SourceSalesOrderDetailId` INT NULL,
    `SourceDeliveryNoteDetailId` INT NULL,
    `LineKind` TINYINT NOT NULL DEFAULT 1,          -- POS: item, modifier or combo part
    `ParentDetailId` INT NULL,
    `PortionId` INT NULL,
    `ModifierOptionId` INT NULL,
    `ComboOptionId` INT NULL,
    INDEX `IX_TblInvoiceDetail_Item` (`ItemId`),
    CONSTRAINT `FK_TblInvoiceDetail_Master` FOREIGN KEY (`InvoiceId`) REFERENCES `TblInvoiceMaster`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblInvoiceDetail_TblWarehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblInvoiceDetail_SourceDeliveryNoteDetailId` FOREIGN KEY (`SourceDeliveryNoteDetailId`) REFERENCES `TblDeliveryNoteDetail`(`Id`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // credit notes (sales returns)
            @"CREATE TABLE IF NOT EXISTS `TblCreditNoteMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `WarehouseId` INT NULL,
    `CustomerId` INT NULL,
    `SalesManId` INT NULL,
    `SourceInvoiceId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `Reason` VARCHAR(500) NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `VanId` INT NULL,
    `VanDaySessionId` INT NULL,
    `PosTerminalId` INT NULL,
    `PosShiftId` INT NULL,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RemainingAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- not yet refunded or used
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblCreditNoteMaster_Customer` (`CustomerId`),
    INDEX `IX_TblCreditNoteMaster_Invoice` (`SourceInvoiceId`),
    INDEX `IX_TblCreditNoteMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCreditNoteDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CreditNoteId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourceInvoiceDetailId` INT NULL,
    `ReturnToStock` TINYINT(1) NOT NULL DEFAULT 1,
    CONSTRAINT `FK_TblCreditNoteDetail_Master` FOREIGN KEY (`CreditNoteId`) REFERENCES `TblCreditNoteMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // customer receipts
            @"CREATE TABLE IF NOT EXISTS `TblGroupReceiptMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `ClientGroupId` INT NOT NULL,
    `PayModeId` INT NULL,
    `DepositAccId` INT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `AmountReceived` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAdjusted` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ExcessAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ExcessCustomerId` INT NULL,                    -- the member the excess is credited to
    `ExcessToIncome` TINYINT(1) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `RefNo` VARCHAR(100) NULL,
    `RefDate` DATE NULL,
    `DrawerBank` VARCHAR(150) NULL,
    `BankCharges` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BankChargesAccId` INT NULL,
    `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `WriteOffAccId` INT NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblGroupReceiptMaster_Group` (`ClientGroupId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCustomerPaymentMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `CustomerId` INT NOT NULL,
    `PayModeId` INT NULL,
    `DepositAccId` INT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `AmountReceived` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAdjusted` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ExcessAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreditApplied` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- taken from TblCustomerCredit
    `ExcessToIncome` TINYINT(1) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `RefNo` VARCHAR(100) NULL,
    `RefDate` DATE NULL,
    `DrawerBank` VARCHAR(150) NULL,
    `BankCharges` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BankChargesAccId` INT NULL,
    `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `WriteOffAccId` INT NULL,
    `GroupReceiptId` INT NULL,
    `VanId` INT NULL,
    `VanDaySessionId` INT NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblCustomerPaymentMaster_Customer` (`CustomerId`),
    INDEX `IX_TblCustomerPaymentMaster_Date` (`VchDateTime`),
    CONSTRAINT `FK_TblCustomerPaymentMaster_GroupReceipt` FOREIGN KEY (`GroupReceiptId`) REFERENCES `TblGroupReceiptMaster`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblCustomerPaymentDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PaymentId` INT NOT NULL,
    `InvoiceId` INT NULL,                           -- an invoice, or
    `OpeningBalanceId` INT NULL,                    -- a customer opening balance
    `PayAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblCustomerPaymentDetail_Invoice` (`InvoiceId`),
    INDEX `IX_TblCustomerPaymentDetail_OpeningBalance` (`OpeningBalanceId`),
    CONSTRAINT `FK_TblCustomerPaymentDetail_Master` FOREIGN KEY (`PaymentId`) REFERENCES `TblCustomerPaymentMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // e-invoicing (ZATCA / UAE Peppol) and sales targets
            @"CREATE TABLE IF NOT EXISTS `TblEInvoiceRecord` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RefType` VARCHAR(30) NOT NULL,                 -- Invoice / CreditNote
    `RefTrId` INT NOT NULL,
    `Regime` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,                -- EInvoiceStatus
    `Uuid` VARCHAR(100) NULL,
    `Icv` INT NULL,                                 -- ZATCA invoice counter value
    `Hash` VARCHAR(100) NULL,
    `Pih` VARCHAR(100) NULL,                        -- previous invoice hash
    `QrCode` TEXT NULL,
    `SubmittedAt` DATETIME NULL,
    `ResponseLog` MEDIUMTEXT NULL,
    `CountryCodeSnapshot` VARCHAR(2) NULL,
    `SellerNameEnSnapshot` VARCHAR(255) NULL,
    `SellerNameArSnapshot` VARCHAR(255) NULL,
    `SellerVatNumberSnapshot` VARCHAR(50) NULL,
    `AspCode` VARCHAR(30) NULL,
    `AspStatus` VARCHAR(40) NULL COMMENT 'QUEUED / SUCCESS / FAILED as the ASP reports it',
    `LastCheckedAt` DATETIME NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UNIQUE KEY `UQ_TblEInvoiceRecord_Ref` (`RefType`, `RefTrId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblSalesTarget` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `TargetYear` INT NOT NULL,
    `TargetMonth` INT NOT NULL,                     -- 1-12
    `TargetType` INT NOT NULL,                      -- SalesTargetType
    `RefId` INT NOT NULL,                           -- salesman / branch / ... by TargetType
    `NetSalesTarget` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `GrossProfitTarget` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    UNIQUE KEY `UQ_TblSalesTarget` (`TargetYear`, `TargetMonth`, `TargetType`, `RefId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        // The delivery note tables come before the invoice tables in this array, so the SET NULL
        // links on invoices find their targets already created. TblInvoiceDetail also finds
        // TblWarehouse, which the setup group made.
        foreach (string statement in statements)
        {
            // Each ExecuteAsync is awaited before the next statement starts, so no two statements
            // of a group ever run at the same time on this single connection.
            await cn.ExecuteAsync(statement, commandTimeout: 180);
        }
    }

    // Purchase orders, goods receipts, bills, vendor credits, vendor payments and landed cost.
    private async Task CreateTenantPurchaseTablesAsync(IDbConnection cn)
    {
        // The group's only foreign keys tie rows to their own masters: purchase, goods-receipt,
        // bill and vendor-credit lines, vendor payment details, and landed-cost allocation details
        // and sources all cascade from them. Vendors, bills, goods receipts and accounts are
        // linked by plain integer columns. The unique key on TblLandedCostBillAssignment lets a
        // given expense bill be assigned to a given goods bill only once. Its leading column
        // serves lookups by goods bill, and the separate index serves lookups by expense bill.
        string[] statements = new string[]
        {
            // purchase orders
            @"CREATE TABLE IF NOT EXISTS `TblPurchaseOrderMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `VendorId` INT NOT NULL,
    `ExpectedDeliveryDate` DATE NULL,
    `PayTermId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblPurchaseOrderMaster_Vendor` (`VendorId`),
    INDEX `IX_TblPurchaseOrderMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPurchaseOrderDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PurchaseOrderId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ConvertedQtyToGR` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- received on goods receipts
    `ConvertedQtyToDirectBill` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- billed without a goods receipt
    CONSTRAINT `FK_TblPurchaseOrderDetail_Master` FOREIGN KEY (`PurchaseOrderId`) REFERENCES `TblPurchaseOrderMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // goods receipts
            @"CREATE TABLE IF NOT EXISTS `TblGoodsReceiptMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `WarehouseId` INT NULL,
    `VendorId` INT NOT NULL,
    `SourcePurchaseOrderId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblGoodsReceiptMaster_Vendor` (`VendorId`),
    INDEX `IX_TblGoodsReceiptMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblGoodsReceiptDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `GoodsReceiptId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourcePurchaseOrderDetailId` INT NULL,
    `ConvertedQtyToBill` DECIMAL(18,4) NOT NULL DEFAULT 0,
    CONSTRAINT `FK_TblGoodsReceiptDetail_Master` FOREIGN KEY (`GoodsReceiptId`) REFERENCES `TblGoodsReceiptMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // bills
            @"CREATE TABLE IF NOT EXISTS `TblBillMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `WarehouseId` INT NULL,
    `VendorId` INT NOT NULL,
    `SourcePurchaseOrderId` INT NULL,
    `SourceGoodsReceiptId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `PaymentStatus` INT NOT NULL DEFAULT 0,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `PayTermId` INT NULL,
    `DueDate` DATE NULL,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblBillMaster_Vendor` (`VendorId`),
    INDEX `IX_TblBillMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBillDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BillId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourcePurchaseOrderDetailId` INT NULL,
    `SourceGoodsReceiptDetailId` INT NULL,
    `PriceVarianceToAsset` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- purchase price variance split between
    `PriceVarianceToCogs` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- stock still held and stock sold
    INDEX `IX_TblBillDetail_Item` (`ItemId`),
    CONSTRAINT `FK_TblBillDetail_Master` FOREIGN KEY (`BillId`) REFERENCES `TblBillMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // vendor credits (purchase returns)
            @"CREATE TABLE IF NOT EXISTS `TblVendorCreditMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `WarehouseId` INT NULL,
    `VendorId` INT NOT NULL,
    `SourceBillId` INT NULL,
    `Status` INT NOT NULL DEFAULT 0,
    `Reason` VARCHAR(500) NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalLineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountType` INT NOT NULL DEFAULT 0,  -- DiscountType
    `DocumentDiscountValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RemainingAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- not yet refunded or used
    `CustomFieldData` MEDIUMTEXT NULL,              -- JSON
    `ProjectId` INT NULL,
    `RefNumber` VARCHAR(100) NULL,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblVendorCreditMaster_Vendor` (`VendorId`),
    INDEX `IX_TblVendorCreditMaster_Bill` (`SourceBillId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVendorCreditDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VendorCreditId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NULL,
    `Description` VARCHAR(1000) NULL,
    `UnitId` INT NULL,
    `TaxId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscRate` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- percent
    `LineAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DocumentDiscountAllocated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TotalDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAfterDiscount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxableAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTaxAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineAmountWithTax` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `SourceBillDetailId` INT NULL,
    `ReturnToStock` TINYINT(1) NOT NULL DEFAULT 1,
    CONSTRAINT `FK_TblVendorCreditDetail_Master` FOREIGN KEY (`VendorCreditId`) REFERENCES `TblVendorCreditMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // vendor payments
            @"CREATE TABLE IF NOT EXISTS `TblVendorPaymentMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `VendorId` INT NOT NULL,
    `PayModeId` INT NULL,
    `PaidFromAccId` INT NULL,
    `CurrencyId` INT NULL,
    `ExchangeRate` DECIMAL(18,6) NOT NULL DEFAULT 1,
    `AmountPaid` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AmountAdjusted` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ExcessAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreditApplied` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- taken from TblVendorCredit
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `RefNo` VARCHAR(100) NULL,
    `RefDate` DATE NULL,
    `PayeeBank` VARCHAR(150) NULL,
    `BankCharges` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BankChargesAccId` INT NULL,
    `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `WriteOffAccId` INT NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblVendorPaymentMaster_Vendor` (`VendorId`),
    INDEX `IX_TblVendorPaymentMaster_Date` (`VchDateTime`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVendorPaymentDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PaymentId` INT NOT NULL,
    `BillId` INT NULL,                              -- a bill, or
    `OpeningBalanceId` INT NULL,                    -- a vendor opening balance
    `PayAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblVendorPaymentDetail_Bill` (`BillId`),
    INDEX `IX_TblVendorPaymentDetail_OpeningBalance` (`OpeningBalanceId`),
    CONSTRAINT `FK_TblVendorPaymentDetail_Master` FOREIGN KEY (`PaymentId`) REFERENCES `TblVendorPaymentMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // landed cost: an expense bill spread over the items of a goods bill
            @"CREATE TABLE IF NOT EXISTS `TblLandedCostBillAssignment` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `TargetBillId` INT NOT NULL,
    `SourceExpenseBillId` INT NOT NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UNIQUE KEY `UQ_TblLandedCostBillAssignment` (`TargetBillId`, `SourceExpenseBillId`),
    INDEX `IX_TblLandedCostBillAssignment_Source` (`SourceExpenseBillId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblLandedCostAllocation` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL DEFAULT 0,
    `FullVchNo` VARCHAR(50) NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NULL,
    `TargetBillId` INT NOT NULL,
    `SourceExpenseBillId` INT NOT NULL,
    `DistributionMethod` INT NOT NULL DEFAULT 1,    -- LandedCostDistributionMethod
    `AllocatedAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 0,
    `Note` VARCHAR(1000) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblLandedCostAllocation_Target` (`TargetBillId`),
    INDEX `IX_TblLandedCostAllocation_Source` (`SourceExpenseBillId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblLandedCostAllocationDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AllocationId` INT NOT NULL,
    `TargetBillDetailId` INT NULL,
    `ItemId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NULL,
    `TotalQtyReceived` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ConsumedQtyAtAllocationTime` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RemainingQtyAtAllocationTime` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AllocatedAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CostPerUnit` DECIMAL(18,6) NOT NULL DEFAULT 0,
    `AmountToAsset` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- on the stock still held
    `AmountToCogs` DECIMAL(18,4) NOT NULL DEFAULT 0,  -- on the stock already sold
    CONSTRAINT `FK_TblLandedCostAllocationDetail_Allocation` FOREIGN KEY (`AllocationId`) REFERENCES `TblLandedCostAllocation`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblLandedCostAllocationSource` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AllocationId` INT NOT NULL,
    `SourceExpenseBillId` INT NOT NULL,
    `AllocatedAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    CONSTRAINT `FK_TblLandedCostAllocationSource_Allocation` FOREIGN KEY (`AllocationId`) REFERENCES `TblLandedCostAllocation`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        // Every master table comes before its detail tables in the array, so each cascading
        // foreign key here names a table that already exists.
        foreach (string statement in statements)
        {
            // This is the last statement loop in the file. When it returns, CreateTenantTables
            // moves on to the operations group with checks still off.
            await cn.ExecuteAsync(statement, commandTimeout: 180);
        }
    }
}
