/*
 * Maintains the MySQL/MariaDB schema and data for the partial Database class, all through Dapper
 * on a connection the caller supplies. One repair runs in its own transaction and reverses vendor
 * credit refund journal lines posted in the wrong direction, together with their balance rows. The
 * Ensure helpers look up information_schema and run a supplied ALTER statement only when the
 * column, constraint, index or numeric scale calls for it, so each can be called again on every
 * start. The document register is created table by table in dependency order and then seeded
 * inside the caller's transaction. The repair and the Ensure helpers overwrite the shared SqlQuery
 * field before executing it.
 */
using Dapper;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        // Flips the debit/credit direction of vendor credit refund journal lines that were posted the wrong way
        // round, together with the balance rows written for them.
        private async Task FixVendorRefundJournalDirectionAsync(IDbConnection cn)
        {
            // BeginTransaction needs an open connection. The connection is not closed afterwards,
            // so the caller still owns it.
            if (cn.State != ConnectionState.Open)
            {
                cn.Open();
            }

            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = @"
DROP TEMPORARY TABLE IF EXISTS `TmpVendorRefundFix`;
CREATE TEMPORARY TABLE `TmpVendorRefundFix` (`RefTrId` INT NOT NULL PRIMARY KEY)
SELECT je.`RefTrId`
FROM `TblJournalEntry` je
JOIN `TblVendorCreditRefund` r ON r.`Id` = je.`RefTrId`
WHERE je.`RefType` = 'VendorCreditRefund'
  AND je.`AccId` <> r.`PaidFromAccId`
  AND je.`DrAmount` > 0
  AND je.`Id` = (SELECT MIN(j2.`Id`) FROM `TblJournalEntry` j2
                 WHERE j2.`RefType` = 'VendorCreditRefund' AND j2.`RefTrId` = je.`RefTrId` AND j2.`AccId` <> r.`PaidFromAccId`);

UPDATE `TblAccountBalance` ab
JOIN `TblJournalEntry` je ON je.`Id` = ab.`TrId` AND je.`RefType` = 'VendorCreditRefund'
JOIN `TmpVendorRefundFix` t ON t.`RefTrId` = je.`RefTrId`
SET ab.`AccBalance` = -ab.`AccBalance`;

-- The order a multi-table UPDATE assigns in is not fixed (MariaDB reads the old values), so the swap reads the saved amounts.
DROP TEMPORARY TABLE IF EXISTS `TmpVendorRefundLines`;
CREATE TEMPORARY TABLE `TmpVendorRefundLines` (`Id` INT NOT NULL PRIMARY KEY)
SELECT je.`Id`, je.`DrAmount`, je.`CrAmount`
FROM `TblJournalEntry` je
JOIN `TmpVendorRefundFix` t ON t.`RefTrId` = je.`RefTrId`
WHERE je.`RefType` = 'VendorCreditRefund';

UPDATE `TblJournalEntry` je
JOIN `TmpVendorRefundLines` s ON s.`Id` = je.`Id`
SET je.`DrAmount` = s.`CrAmount`,
    je.`CrAmount` = s.`DrAmount`;

DROP TEMPORARY TABLE `TmpVendorRefundLines`;
DROP TEMPORARY TABLE `TmpVendorRefundFix`;";
                // The whole batch, including the temporary tables, runs as one command with a
                // 180-second timeout inside the transaction.
                await cn.ExecuteAsync(SqlQuery, null, transaction, 180);
                transaction.Commit();
            }
            catch
            {
                // Rolling back undoes both the balance negation and the swap, so a refund is never
                // left half flipped. The exception still reaches the caller.
                transaction.Rollback();
                throw;
            }
        }

        // Runs alterTableSql only when the named constraint does not exist yet.
        public async Task EnsureConstraintAsync(IDbConnection cn, string tableName, string constraintName, string alterTableSql)
        {
            // The ALTER text travels as a parameter and runs through a server-side prepared
            // statement, so the check and the change happen in one round trip. When the constraint
            // exists, a harmless SELECT 1 is prepared instead. The match uses only the constraint
            // name within the current schema and table, whatever the constraint's kind.
            SqlQuery = @"
SET @constraint_exists = (
    SELECT COUNT(*)
    FROM information_schema.TABLE_CONSTRAINTS
    WHERE CONSTRAINT_SCHEMA = DATABASE()
      AND TABLE_NAME = @TableName
      AND CONSTRAINT_NAME = @ConstraintName
);

SET @sql = IF(@constraint_exists = 0,
    @AlterTableSql,
    'SELECT 1;'
);

PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;";
            // The session variables @constraint_exists and @sql remain set on this connection
            // after the call.
            await cn.ExecuteAsync(SqlQuery,
                new { TableName = tableName, ConstraintName = constraintName, AlterTableSql = alterTableSql },
                commandTimeout: 180);
        }

        // Runs alterTableSql only when the column's numeric scale is below minScale.
        public async Task EnsureColumnScaleAsync(IDbConnection cn, string tableName, string columnName, int minScale, string alterTableSql)
        {
            // minScale is an int, so it is written into the SQL text as a literal, while names and
            // the ALTER text stay parameters. For example, DECIMAL(18,2) with minScale 4 gives
            // scale 2 < 4, the count is 1 and the ALTER runs. Once the column is DECIMAL(18,4),
            // the count is 0. A missing column also counts 0, so nothing is run for it. A
            // non-numeric column has a NULL scale, so the comparison never counts it.
            SqlQuery = $@"
SET @needs_change = (
    SELECT COUNT(*)
    FROM information_schema.COLUMNS
    WHERE TABLE_SCHEMA = DATABASE()
      AND TABLE_NAME = @TableName
      AND COLUMN_NAME = @ColumnName
      AND NUMERIC_SCALE < {minScale}
);

SET @sql = IF(@needs_change > 0,
    @AlterTableSql,
    'SELECT 1;'
);

PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;";
            await cn.ExecuteAsync(SqlQuery,
                new { TableName = tableName, ColumnName = columnName, AlterTableSql = alterTableSql },
                commandTimeout: 180);
        }

        // Runs alterTableSql only when the named index does not exist yet.
        public async Task EnsureIndexAsync(IDbConnection cn, string tableName, string indexName, string alterTableSql)
        {
            // STATISTICS holds one row per indexed column, so a composite index can count more
            // than 1. That is why only the test for 0 decides. A primary key appears there under
            // the index name PRIMARY.
            SqlQuery = @"
SET @index_exists = (
    SELECT COUNT(*)
    FROM information_schema.STATISTICS
    WHERE TABLE_SCHEMA = DATABASE()
      AND TABLE_NAME = @TableName
      AND INDEX_NAME = @IndexName
);

SET @sql = IF(@index_exists = 0,
    @AlterTableSql,
    'SELECT 1;'
);

PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;";
            await cn.ExecuteAsync(SqlQuery,
                new { TableName = tableName, IndexName = indexName, AlterTableSql = alterTableSql },
                commandTimeout: 180);
        }

        // Runs alterTableSql only when the column does not exist yet.
        public async Task EnsureColumnAsync(IDbConnection cn, string tableName, string columnName, string alterTableSql)
        {
            SqlQuery = @"
SET @column_exists = (
    SELECT COUNT(*)
    FROM information_schema.COLUMNS
    WHERE TABLE_SCHEMA = DATABASE()
      AND TABLE_NAME = @TableName
      AND COLUMN_NAME = @ColumnName
);

SET @sql = IF(@column_exists = 0,
    @AlterTableSql,
    'SELECT 1;'
);

PREPARE stmt FROM @sql;
EXECUTE stmt;
DEALLOCATE PREPARE stmt;";
            // No commandTimeout is passed here, so the library's default timeout applies, unlike
            // the 180 seconds used by the other helpers.
            await cn.ExecuteAsync(SqlQuery,
                new { TableName = tableName, ColumnName = columnName, AlterTableSql = alterTableSql });
        }

        // Document register: types, records, custody of originals, custody movements and the alert settings.
        private async Task CreateDocumentTablesAsync(IDbConnection cn)
        {
            // The order of this array follows the foreign keys: TblDocumentRecord refers to
            // TblDocumentType, TblDocumentCustody refers to TblDocumentRecord, and the movements
            // refer to custody. TblEmployee, TblFixedAsset and TblBranch must already exist, or
            // the CREATE fails. IF NOT EXISTS leaves an existing table as it is, so later column
            // or index changes have to go through the Ensure helpers.
            string[] statements = new string[]
            {
                @"CREATE TABLE IF NOT EXISTS `TblDocumentType` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AppliesTo` INT NOT NULL,                     -- 1 company, 2 employee, 3 fixed asset, 4 other
    `Name` VARCHAR(150) NOT NULL,
    `RegionalName` VARCHAR(150) NULL,
    `DefaultAlertDays` INT NOT NULL DEFAULT 30,   -- warn this many days before expiry
    `RenewalMonths` INT NULL,                     -- suggests the new expiry date when renewing
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    UNIQUE KEY `UQ_TblDocumentType_Name` (`AppliesTo`, `Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                @"CREATE TABLE IF NOT EXISTS `TblDocumentRecord` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `OwnerType` INT NOT NULL,                     -- 1 company, 2 employee, 3 fixed asset, 4 other
    `EmployeeId` INT NULL,                        -- OwnerType 2
    `FixedAssetId` INT NULL,                      -- OwnerType 3
    `OwnerName` VARCHAR(150) NULL,                -- OwnerType 4, e.g. a vehicle not in the asset register
    `BranchId` INT NULL,                          -- company/other: the branch it is for (NULL = whole company)
    `DocumentTypeId` INT NOT NULL,
    `DocumentNo` VARCHAR(60) NULL,
    `IssueDate` DATE NULL,
    `ExpiryDate` DATE NULL,                       -- NULL = does not expire
    `IssuedBy` VARCHAR(150) NULL,
    `AlertDays` INT NULL,                         -- NULL = the type's DefaultAlertDays
    `Notes` VARCHAR(500) NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 active, 2 renewed (replaced), 3 cancelled
    `RenewedById` INT NULL,                       -- the record that replaced this one
    `UserIdAdd` INT NOT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblDocumentRecord_Expiry` (`Status`, `ExpiryDate`),
    INDEX `IX_TblDocumentRecord_Employee` (`EmployeeId`),
    INDEX `IX_TblDocumentRecord_Asset` (`FixedAssetId`),
    CONSTRAINT `FK_TblDocumentRecord_Type` FOREIGN KEY (`DocumentTypeId`) REFERENCES `TblDocumentType`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblDocumentRecord_Employee` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblDocumentRecord_Asset` FOREIGN KEY (`FixedAssetId`) REFERENCES `TblFixedAsset`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblDocumentRecord_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                @"CREATE TABLE IF NOT EXISTS `TblDocumentCustody` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `EmployeeId` INT NOT NULL,
    `DocumentRecordId` INT NULL,                  -- register record, or
    `HrFileItem` INT NULL,                        -- 1 passport, 2 ID/Iqama, 3 labour card, 4 contract
    `Description` VARCHAR(150) NULL,              -- when neither of the above
    `StorageLocation` VARCHAR(100) NULL,
    `ConsentGiven` TINYINT(1) NOT NULL DEFAULT 0,
    `ConsentDate` DATE NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 in custody, 2 temporarily out, 3 released
    `ExpectedReturnDate` DATE NULL,               -- while temporarily out
    `Notes` VARCHAR(500) NULL,
    `UserIdAdd` INT NOT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblDocumentCustody_Emp` (`EmployeeId`, `Status`),
    CONSTRAINT `FK_TblDocumentCustody_Emp` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblDocumentCustody_Rec` FOREIGN KEY (`DocumentRecordId`) REFERENCES `TblDocumentRecord`(`Id`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                @"CREATE TABLE IF NOT EXISTS `TblDocumentCustodyMovement` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CustodyId` INT NOT NULL,
    `MovementType` INT NOT NULL,                  -- 1 received, 2 issued temporarily, 3 returned to HR, 4 released
    `MovementDate` DATETIME NOT NULL,
    `PersonName` VARCHAR(150) NULL,               -- who handed it over / took it
    `Reason` VARCHAR(250) NULL,
    `ExpectedReturnDate` DATE NULL,
    `UserIdAdd` INT NOT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblDocumentCustodyMovement_Custody` (`CustodyId`),
    CONSTRAINT `FK_TblDocumentCustodyMovement_Custody` FOREIGN KEY (`CustodyId`) REFERENCES `TblDocumentCustody`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                @"CREATE TABLE IF NOT EXISTS `TblDocumentAlertSetting` (
    `Id` INT NOT NULL DEFAULT 1 PRIMARY KEY,      -- one row
    `EmailEnabled` TINYINT(1) NOT NULL DEFAULT 0,
    `Recipients` VARCHAR(1000) NULL,              -- comma-separated emails
    `Frequency` INT NOT NULL DEFAULT 1,           -- 1 daily, 2 weekly (Monday)
    `SendHour` INT NOT NULL DEFAULT 8,            -- local hour 0-23
    `UtcOffsetMinutes` INT NOT NULL DEFAULT 0,
    `HrAlertDays` INT NOT NULL DEFAULT 60,        -- warning period for the HR file's ID/passport/labour card/contract dates
    `LastSentAt` DATETIME NULL,                   -- UTC
    `LastError` VARCHAR(1000) NULL,
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
            };

            // Each statement is sent on its own and without a transaction. A failure partway
            // leaves the earlier tables in place, and rerunning skips them.
            foreach (string statement in statements)
            {
                await cn.ExecuteAsync(statement, commandTimeout: 180);
            }
        }

        // Document types a new company starts with: owner kind (1 company, 2 employee, 3 fixed asset, 4 other),
        // name, Arabic name and the days of warning before expiry.
        private static readonly (int AppliesTo, string Name, string Regional, int AlertDays)[] DefaultDocumentTypes =
        {
            (1, "Commercial Registration", "السجل التجاري", 30),
            (1, "Municipality Licence", "رخصة البلدية", 30),
            (1, "Chamber of Commerce Membership", "عضوية الغرفة التجارية", 30),
            (1, "Civil Defence Certificate", "شهادة الدفاع المدني", 30),
            (1, "Zakat and Tax Certificate", "شهادة الزكاة والضريبة", 30),
            (1, "Social Insurance Certificate", "شهادة التأمينات الاجتماعية", 30),
            (1, "Tenancy Contract", "عقد الإيجار", 60),
            (2, "Passport", "جواز السفر", 90),
            (2, "Residence Permit (Iqama)", "الإقامة", 30),
            (2, "Work Permit", "رخصة العمل", 30),
            (2, "Driving Licence", "رخصة القيادة", 30),
            (2, "Medical Insurance Card", "بطاقة التأمين الطبي", 30),
            (2, "Employment Contract", "عقد العمل", 60),
            (3, "Vehicle Registration", "استمارة المركبة", 30),
            (3, "Vehicle Insurance", "تأمين المركبة", 30),
            (3, "Periodic Technical Inspection", "الفحص الفني الدوري", 30),
            (3, "Warranty", "الضمان", 30),
            (4, "Insurance Policy", "وثيقة التأمين", 30),
            (4, "Contract", "العقد", 30)
        };

        // Seeds the default document types per owner kind (only where that kind has none yet) and the single
        // alert-settings row.
        private async Task SeedDocumentDefaultsAsync(IDbConnection cn, IDbTransaction transaction)
        {
            // Grouping by owner kind makes the seed all-or-nothing per kind. If one custom
            // employee type exists, none of the six employee defaults are inserted, while company
            // types may still be seeded.
            foreach (var group in DefaultDocumentTypes.GroupBy(t => t.Item1))
            {
                // The count runs inside the caller's transaction, so it sees types inserted
                // earlier in that transaction.
                int countTypes = await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblDocumentType` WHERE `AppliesTo` = @AppliesTo;",
                    new { AppliesTo = group.Key }, transaction);
                if (countTypes <= 0)
                {
                    foreach (var docType in group)
                    {
                        // INSERT IGNORE skips any row that clashes with the unique (AppliesTo,
                        // Name) key rather than failing the transaction.
                        await cn.ExecuteAsync(@"
INSERT IGNORE INTO `TblDocumentType` (`AppliesTo`, `Name`, `RegionalName`, `DefaultAlertDays`)
VALUES (@AppliesTo, @Name, @Regional, @AlertDays);",
                            new { AppliesTo = docType.Item1, Name = docType.Item2, Regional = docType.Item3, AlertDays = docType.Item4 },
                            transaction, 180);
                    }
                }
            }

            // Id defaults to 1 and is the primary key, so INSERT IGNORE keeps an existing settings
            // row untouched. A new row takes the table defaults: email off, daily, hour 8, offset
            // 0, HR warning 60 days.
            await cn.ExecuteAsync("INSERT IGNORE INTO `TblDocumentAlertSetting` (`Id`) VALUES (1);",
                transaction: transaction, commandTimeout: 180);
        }
    }
}
