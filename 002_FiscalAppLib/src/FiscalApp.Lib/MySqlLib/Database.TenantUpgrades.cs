/*
 * Runs a fixed sequence of tenant schema upgrades over one connection, where each helper call
 * pairs a table and object name with the DDL that adds a column, index or constraint, or widens a
 * column's scale. Columns are requested before the constraints and indexes that reference them,
 * and several AFTER clauses name columns created earlier in the sequence, so the order of calls
 * matters. Two steps have their own guard queries. The unique ICV index is only attempted when no
 * (RefType, Icv) pair repeats among non-null Icv values, because MySQL rejects a unique index over
 * duplicate rows, and the cancel-right column is seeded only on the run that creates it. After the
 * schema work come data passes: a warehouse backfill on invoice lines, two repair routines, and a
 * last group of foreign keys.
 */
using System.Text.Json;
using BCrypt.Net;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using MySqlConnector;

namespace FiscalApp.Lib.MySqlLib;

public partial class Database : MySqlDb
{
    //Init Migrations -------------------------------------
    private async Task OptimizeTenantTables(System.Data.IDbConnection cn)
    {
        // tenant company / branch location
        await EnsureColumnAsync(cn, "TblTenantCompany", "RegionId",
        "ALTER TABLE `TblTenantCompany` ADD COLUMN `RegionId` INT NULL;");
        // Both location columns are nullable with no default, so existing tenant company rows get
        // NULL until a region or city is set.
        await EnsureColumnAsync(cn, "TblTenantCompany", "CityId",
        "ALTER TABLE `TblTenantCompany` ADD COLUMN `CityId` INT NULL;");
        // Branches get only CityId here and no RegionId; existing branch rows start as NULL.
        await EnsureColumnAsync(cn, "TblBranch", "CityId",
        "ALTER TABLE `TblBranch` ADD COLUMN `CityId` INT NULL;");

        // Plain, non-unique index on the log's creation time, so duplicate timestamps are allowed.
        await EnsureIndexAsync(cn, "TblActivityLog", "IX_TblActivityLog_CreatedAt",
        "ALTER TABLE `TblActivityLog` ADD INDEX `IX_TblActivityLog_CreatedAt` (`CreatedAt`);");

        // widen UnitCost to 6 decimals
        await EnsureColumnScaleAsync(cn, "TblStockLedger", "UnitCost", 6,
        "ALTER TABLE `TblStockLedger` MODIFY COLUMN `UnitCost` DECIMAL(18,6) NULL;");

        // goods received not invoiced account
        await EnsureColumnAsync(cn, "TblPreference", "AccIdGoodsReceivedNotInvoiced",
            "ALTER TABLE `TblPreference` ADD COLUMN `AccIdGoodsReceivedNotInvoiced` INT NULL;");
        // Must come after the column request just above, because the foreign key names
        // AccIdGoodsReceivedNotInvoiced. With ON DELETE RESTRICT, an account referenced by a
        // preference row cannot be deleted. Adding the key fails if a stored value points to a
        // missing account.
        await EnsureConstraintAsync(cn, "TblPreference", "FK_TblPreference_AccIdGoodsReceivedNotInvoiced",
            "ALTER TABLE `TblPreference` ADD CONSTRAINT `FK_TblPreference_AccIdGoodsReceivedNotInvoiced` FOREIGN KEY (`AccIdGoodsReceivedNotInvoiced`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT;");

        // purchase price variance split between asset and cost of sales
        await EnsureColumnAsync(cn, "TblBillDetail", "PriceVarianceToAsset",
            "ALTER TABLE `TblBillDetail` ADD COLUMN `PriceVarianceToAsset` DECIMAL(18,4) NOT NULL DEFAULT 0;");
        // Both variance columns are NOT NULL DEFAULT 0, so every existing bill line reads as
        // having no variance moved to either asset or cost of sales.
        await EnsureColumnAsync(cn, "TblBillDetail", "PriceVarianceToCogs",
            "ALTER TABLE `TblBillDetail` ADD COLUMN `PriceVarianceToCogs` DECIMAL(18,4) NOT NULL DEFAULT 0;");

        // Nullable LONGBLOB, so the image bytes are stored in the row itself and existing
        // companies start with no logo.
        await EnsureColumnAsync(cn, "TblTenantCompany", "LogoImage",
            "ALTER TABLE `TblTenantCompany` ADD COLUMN `LogoImage` LONGBLOB NULL;");

        // stock item restriction: sell only packed rows from a packing-enabled group
        await EnsureColumnAsync(cn, "TblItem", "RequiredPacking",
            "ALTER TABLE `TblItem` ADD COLUMN `RequiredPacking` TINYINT(1) NOT NULL DEFAULT 0;");

        // warehouse-level static setting: whole-unit stock without packing rows (loose warehouses)
        await EnsureColumnAsync(cn, "TblWarehouse", "AllowUnpackedStock",
            "ALTER TABLE `TblWarehouse` ADD COLUMN `AllowUnpackedStock` TINYINT(1) NOT NULL DEFAULT 0 AFTER `IsVirtual`;");

        // stock item: sale-return restock toggle
        await EnsureColumnAsync(cn, "TblItem", "RestockOnSaleReturn",
            "ALTER TABLE `TblItem` ADD COLUMN `RestockOnSaleReturn` TINYINT(1) NOT NULL DEFAULT 1;");

        // stock item: always prompt for batch + expiry
        await EnsureColumnAsync(cn, "TblItem", "AlwaysManualBatch",
            "ALTER TABLE `TblItem` ADD COLUMN `AlwaysManualBatch` TINYINT(1) NOT NULL DEFAULT 0;");

        // item-level costing method + start date
        await EnsureColumnAsync(cn, "TblItem", "CostingMethod",
            "ALTER TABLE `TblItem` ADD COLUMN `CostingMethod` INT NULL;");
        // Unlike the preference-level CostingMethod and CostingMethodFrom added further down,
        // where the method is NOT NULL DEFAULT 1, this item-level pair is fully nullable. Existing
        // items therefore get NULL rather than any method value.
        await EnsureColumnAsync(cn, "TblItem", "CostingMethodFrom",
            "ALTER TABLE `TblItem` ADD COLUMN `CostingMethodFrom` DATE NULL;");

        // stock item: POS group and display
        await EnsureColumnAsync(cn, "TblItem", "PosGroupId",
            "ALTER TABLE `TblItem` ADD COLUMN `PosGroupId` INT NULL;");
        // The two POS display names share a 60-character limit; longer values are rejected or
        // truncated depending on the server's SQL mode.
        await EnsureColumnAsync(cn, "TblItem", "PosDisplayName",
            "ALTER TABLE `TblItem` ADD COLUMN `PosDisplayName` VARCHAR(60) NULL;");
        // Same length and nullability as PosDisplayName, so the two names can be filled
        // independently.
        await EnsureColumnAsync(cn, "TblItem", "PosDisplayNameRegional",
            "ALTER TABLE `TblItem` ADD COLUMN `PosDisplayNameRegional` VARCHAR(60) NULL;");
        // Stores a path string of up to 500 characters, not image bytes, unlike LogoImage above.
        await EnsureColumnAsync(cn, "TblItem", "PosImagePath",
            "ALTER TABLE `TblItem` ADD COLUMN `PosImagePath` VARCHAR(500) NULL;");
        // Depends on PosGroupId from the call before and on TblPosGroup already existing. With
        // RESTRICT, a POS group still referenced by an item cannot be deleted.
        await EnsureConstraintAsync(cn, "TblItem", "FK_TblItem_TblPosGroup",
            "ALTER TABLE `TblItem` ADD CONSTRAINT `FK_TblItem_TblPosGroup` FOREIGN KEY (`PosGroupId`) REFERENCES `TblPosGroup`(`Id`) ON DELETE RESTRICT;");

        // item product category: optional sub-category under CatId
        await EnsureColumnAsync(cn, "TblItem", "SubCatId",
            "ALTER TABLE `TblItem` ADD COLUMN `SubCatId` INT NULL DEFAULT NULL AFTER `CatId`;");
        // SubCatId is placed after CatId and stays NULL for existing items. The key is named
        // FK_TblItem_TblItemSubCategory. With RESTRICT, a sub-category in use by an item cannot be
        // deleted.
        await EnsureConstraintAsync(cn, "TblItem", "FK_TblItem_TblItemSubCategory",
            "ALTER TABLE `TblItem` ADD CONSTRAINT `FK_TblItem_TblItemSubCategory` FOREIGN KEY (`SubCatId`) REFERENCES `TblItemSubCategory`(`Id`) ON DELETE RESTRICT;");

        // stock item: asset category link
        await EnsureColumnAsync(cn, "TblItem", "AssetCategoryId",
            "ALTER TABLE `TblItem` ADD COLUMN `AssetCategoryId` INT NULL DEFAULT NULL;");
        // Same order as the other item links: the column first, then the RESTRICT key to
        // TblAssetCategory. Existing items keep NULL, which the key allows.
        await EnsureConstraintAsync(cn, "TblItem", "FK_TblItem_TblAssetCategory",
            "ALTER TABLE `TblItem` ADD CONSTRAINT `FK_TblItem_TblAssetCategory` FOREIGN KEY (`AssetCategoryId`) REFERENCES `TblAssetCategory`(`Id`) ON DELETE RESTRICT;");

        // asset category kind
        await EnsureColumnAsync(cn, "TblAssetCategory", "Kind",
        "ALTER TABLE `TblAssetCategory` ADD COLUMN `Kind` TINYINT NOT NULL DEFAULT 1 AFTER `Id`;");

        // fixed asset register rows: kind plus the source-document link
        await EnsureColumnAsync(cn, "TblFixedAsset", "Kind",
        "ALTER TABLE `TblFixedAsset` ADD COLUMN `Kind` TINYINT NOT NULL DEFAULT 1 AFTER `Id`;");
        // The AFTER chain needs SourceBillDetailId to exist already, and each later column names
        // the one added by the call before. Reordering these three calls would break their
        // placement. The Kind columns on TblAssetCategory, TblFixedAsset and
        // TblAssetDepreciationRun all default to 1, so existing rows in all three tables share
        // Kind 1.
        await EnsureColumnAsync(cn, "TblFixedAsset", "SourceRefType",
        "ALTER TABLE `TblFixedAsset` ADD COLUMN `SourceRefType` VARCHAR(30) NULL AFTER `SourceBillDetailId`;");
        // Placed after SourceRefType, which the previous call adds.
        await EnsureColumnAsync(cn, "TblFixedAsset", "SourceRefTrId",
        "ALTER TABLE `TblFixedAsset` ADD COLUMN `SourceRefTrId` INT NULL AFTER `SourceRefType`;");
        // Placed after SourceRefTrId, the last link in the chain, and nullable like the other two
        // source columns.
        await EnsureColumnAsync(cn, "TblFixedAsset", "SourceAccId",
        "ALTER TABLE `TblFixedAsset` ADD COLUMN `SourceAccId` INT NULL AFTER `SourceRefTrId`;");
        // Composite index led by SourceRefType, so it serves lookups by type alone and by type
        // plus transaction id, but not by SourceRefTrId alone.
        await EnsureIndexAsync(cn, "TblFixedAsset", "IX_TblFixedAsset_Source",
        "ALTER TABLE `TblFixedAsset` ADD INDEX `IX_TblFixedAsset_Source` (`SourceRefType`, `SourceRefTrId`);");

        // depreciation run header follows its register kind
        await EnsureColumnAsync(cn, "TblAssetDepreciationRun", "Kind",
        "ALTER TABLE `TblAssetDepreciationRun` ADD COLUMN `Kind` TINYINT NOT NULL DEFAULT 1 AFTER `Id`;");

        // ZATCA: per-rate exemption reason, EGS device settings, Phase 2 window
        await EnsureColumnAsync(cn, "TblTaxTemplate", "ZatcaExemptionCode",
            "ALTER TABLE `TblTaxTemplate` ADD COLUMN `ZatcaExemptionCode` VARCHAR(30) NULL;");
        // Each tax template can carry its own exemption code and reason text, both nullable and
        // empty for existing templates.
        await EnsureColumnAsync(cn, "TblTaxTemplate", "ZatcaExemptionReason",
            "ALTER TABLE `TblTaxTemplate` ADD COLUMN `ZatcaExemptionReason` VARCHAR(250) NULL;");

        // CHAR(36) matches the length of a GUID in its usual hyphenated text form.
        await EnsureColumnAsync(cn, "TblPreference", "EgsClientUid",
            "ALTER TABLE `TblPreference` ADD COLUMN `EgsClientUid` CHAR(36) NULL;");
        // Same fixed 36-character width as EgsClientUid.
        await EnsureColumnAsync(cn, "TblPreference", "EgsDeviceUid",
            "ALTER TABLE `TblPreference` ADD COLUMN `EgsDeviceUid` CHAR(36) NULL;");
        // Variable-length, up to 200 characters, unlike the two fixed-width UID columns.
        await EnsureColumnAsync(cn, "TblPreference", "EgsComputerUniqueId",
            "ALTER TABLE `TblPreference` ADD COLUMN `EgsComputerUniqueId` VARCHAR(200) NULL;");
        // Existing preference rows get NULL, which by the stored column comment means Phase 2
        // applies to every document date.
        await EnsureColumnAsync(cn, "TblPreference", "ZatcaPhase2StartDate",
            "ALTER TABLE `TblPreference` ADD COLUMN `ZatcaPhase2StartDate` DATE NULL COMMENT 'ZATCA Phase 2 applies to documents dated on/after this; NULL = all';");
        // Nullable TINYINT; existing rows hold no environment until one of the stored values, 1 or
        // 2, is written.
        await EnsureColumnAsync(cn, "TblPreference", "ZatcaEnvironment",
            "ALTER TABLE `TblPreference` ADD COLUMN `ZatcaEnvironment` TINYINT NULL COMMENT 'ZATCA Phase 2 device: 1 = Simulation, 2 = Production (from ZatcaSetup.json Mode)';");

        // unique ICV per document type, only added while no duplicates exist
        if (await cn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM (SELECT 1 FROM `TblEInvoiceRecord` WHERE `Icv` IS NOT NULL GROUP BY `RefType`, `Icv` HAVING COUNT(*) > 1) d;") == 0)
            await EnsureIndexAsync(cn, "TblEInvoiceRecord", "UQ_TblEInvoiceRecord_RefType_Icv",
                "ALTER TABLE `TblEInvoiceRecord` ADD UNIQUE INDEX `UQ_TblEInvoiceRecord_RefType_Icv` (`RefType`, `Icv`);");

        // POS images, printer and user settings
        await EnsureColumnAsync(cn, "TblPosMenuCategory", "ImageId",
            "ALTER TABLE `TblPosMenuCategory` ADD COLUMN `ImageId` INT NULL;");
        // ON DELETE SET NULL, unlike most keys in this method: deleting a POS image clears ImageId
        // on the categories that use it instead of blocking the delete.
        await EnsureConstraintAsync(cn, "TblPosMenuCategory", "FK_TblPosMenuCategory_Image",
            "ALTER TABLE `TblPosMenuCategory` ADD CONSTRAINT `FK_TblPosMenuCategory_Image` FOREIGN KEY (`ImageId`) REFERENCES `TblPosImage`(`Id`) ON DELETE SET NULL;");
        // Same nullable ImageId pattern as on menu categories.
        await EnsureColumnAsync(cn, "TblPosMenuItem", "ImageId",
            "ALTER TABLE `TblPosMenuItem` ADD COLUMN `ImageId` INT NULL;");
        // Also SET NULL, so removing an image leaves menu items without an image rather than
        // failing.
        await EnsureConstraintAsync(cn, "TblPosMenuItem", "FK_TblPosMenuItem_Image",
            "ALTER TABLE `TblPosMenuItem` ADD CONSTRAINT `FK_TblPosMenuItem_Image` FOREIGN KEY (`ImageId`) REFERENCES `TblPosImage`(`Id`) ON DELETE SET NULL;");
        // Placed after AccIdCash, which must already exist on TblPosTerminal.
        await EnsureColumnAsync(cn, "TblPosTerminal", "ReceiptPrinterId",
            "ALTER TABLE `TblPosTerminal` ADD COLUMN `ReceiptPrinterId` INT NULL AFTER `AccIdCash`;");
        // Deleting a printer clears ReceiptPrinterId on any terminal that uses it.
        await EnsureConstraintAsync(cn, "TblPosTerminal", "FK_TblPosTerminal_ReceiptPrinter",
            "ALTER TABLE `TblPosTerminal` ADD CONSTRAINT `FK_TblPosTerminal_ReceiptPrinter` FOREIGN KEY (`ReceiptPrinterId`) REFERENCES `TblPosPrinter`(`Id`) ON DELETE SET NULL;");
        // Holds a hashed PIN string of up to 255 characters; existing users have none.
        await EnsureColumnAsync(cn, "TblAppUser", "PosPinHash",
            "ALTER TABLE `TblAppUser` ADD COLUMN `PosPinHash` VARCHAR(255) NULL;");
        // Defaults to 0, so no existing user becomes POS-only through this upgrade.
        await EnsureColumnAsync(cn, "TblAppUser", "IsPosOnly",
            "ALTER TABLE `TblAppUser` ADD COLUMN `IsPosOnly` TINYINT(1) NOT NULL DEFAULT 0;");
        // Up to 5 characters for a language tag; NULL for every existing user.
        await EnsureColumnAsync(cn, "TblAppUser", "UiLanguage",
            "ALTER TABLE `TblAppUser` ADD COLUMN `UiLanguage` VARCHAR(5) NULL;");
        // Nullable, up to 40 characters; existing users start with no default group.
        await EnsureColumnAsync(cn, "TblAppUser", "DefaultNavGroup",
            "ALTER TABLE `TblAppUser` ADD COLUMN `DefaultNavGroup` VARCHAR(40) NULL;");

        // cancel right: added once, then seeded from the delete or modify right
        const string sqlCancelRightExists = """
            SELECT COUNT(*) FROM information_schema.COLUMNS
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblRoleRight' AND COLUMN_NAME = 'CancelRight';
            """;
        // Checks information_schema directly instead of relying on the helper alone, so the
        // seeding below runs only on the run that creates the column. If it ran on every call, the
        // two updates would set CancelRight back to 1 on any matching row where it had been
        // cleared. The timeout is 180 seconds.
        if (!(await cn.ExecuteScalarAsync<int>(sqlCancelRightExists, commandTimeout: 180) > 0))
        {
            // New column defaults to 0 and sits after ModifyRight; the two updates below then
            // grant it selectively.
            await EnsureColumnAsync(cn, "TblRoleRight", "CancelRight",
                "ALTER TABLE `TblRoleRight` ADD COLUMN `CancelRight` TINYINT(1) NOT NULL DEFAULT 0 AFTER `ModifyRight`;");

            // Takes the cancellable activities that are not tied to the modify right and turns
            // them into ints to match the Activity column. For example, if Cancellable holds A, B,
            // C and CancelledWithModifyRight holds C, this list is A and B.
            var byDelete = ActivityRegistry.Cancellable
                .Except(ActivityRegistry.CancelledWithModifyRight)
                .Select(a => (int)a)
                .ToList();
            // Activities whose cancel right follows the modify right. Any activity also in
            // Cancellable is excluded from byDelete above, so it is seeded only here.
            var byModify = ActivityRegistry.CancelledWithModifyRight
                .Select(a => (int)a)
                .ToList();

            // Dapper expands IN @Ids into one parameter per list item, and an empty list matches
            // no rows. Continuing the example, a role row for A with DeleteRight = 1 gets
            // CancelRight = 1, while a row for C is left to the next update.
            await cn.ExecuteAsync("UPDATE `TblRoleRight` SET `CancelRight` = 1 WHERE `DeleteRight` = 1 AND `Activity` IN @Ids;",
                new { Ids = byDelete }, commandTimeout: 180);
            // A row for C gets CancelRight = 1 when ModifyRight = 1, even if DeleteRight is 0.
            // Rows for activities in neither list keep 0.
            await cn.ExecuteAsync("UPDATE `TblRoleRight` SET `CancelRight` = 1 WHERE `ModifyRight` = 1 AND `Activity` IN @Ids;",
                new { Ids = byModify }, commandTimeout: 180);
        }

        // POS links on sales documents
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "PosOrderId",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `PosOrderId` INT NULL;");
        // POS order, terminal, shift and check number are all nullable, so existing invoices carry
        // no POS link.
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "PosTerminalId",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `PosTerminalId` INT NULL;");
        // Indexed further down by IX_TblInvoiceMaster_PosShiftId.
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "PosShiftId",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `PosShiftId` INT NULL;");
        // Check number is stored as INT, nullable like the other POS links.
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "PosCheckNo",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `PosCheckNo` INT NULL;");
        // Links a POS payment to a credit note; it is nullable and has no foreign key here.
        await EnsureColumnAsync(cn, "TblPosPayment", "CreditNoteId",
            "ALTER TABLE `TblPosPayment` ADD COLUMN `CreditNoteId` INT NULL;");
        // Non-unique, so more than one payment can reference the same credit note.
        await EnsureIndexAsync(cn, "TblPosPayment", "IX_TblPosPayment_CreditNote",
            "ALTER TABLE `TblPosPayment` ADD INDEX `IX_TblPosPayment_CreditNote` (`CreditNoteId`);");
        // Credit notes get the same terminal and shift links as invoices, without the order and
        // check number.
        await EnsureColumnAsync(cn, "TblCreditNoteMaster", "PosTerminalId",
            "ALTER TABLE `TblCreditNoteMaster` ADD COLUMN `PosTerminalId` INT NULL;");
        // Nullable; existing credit notes have no shift.
        await EnsureColumnAsync(cn, "TblCreditNoteMaster", "PosShiftId",
            "ALTER TABLE `TblCreditNoteMaster` ADD COLUMN `PosShiftId` INT NULL;");
        // Adds a key on the existing TableId column, which this method does not create. Adding it
        // fails if any order references a missing table. RESTRICT blocks deleting a table that
        // orders still use.
        await EnsureConstraintAsync(cn, "TblPosOrder", "FK_TblPosOrder_Table",
            "ALTER TABLE `TblPosOrder` ADD CONSTRAINT `FK_TblPosOrder_Table` FOREIGN KEY (`TableId`) REFERENCES `TblPosTable`(`Id`) ON DELETE RESTRICT;");
        // Index on the shift link added just above.
        await EnsureIndexAsync(cn, "TblInvoiceMaster", "IX_TblInvoiceMaster_PosShiftId",
            "ALTER TABLE `TblInvoiceMaster` ADD INDEX `IX_TblInvoiceMaster_PosShiftId` (`PosShiftId`);");
        // The POS detail columns here are all nullable, apart from LineKind.
        await EnsureColumnAsync(cn, "TblInvoiceDetail", "PortionId",
            "ALTER TABLE `TblInvoiceDetail` ADD COLUMN `PortionId` INT NULL;");
        // ParentDetailId is a plain nullable INT with no foreign key added here.
        await EnsureColumnAsync(cn, "TblInvoiceDetail", "ParentDetailId",
            "ALTER TABLE `TblInvoiceDetail` ADD COLUMN `ParentDetailId` INT NULL;");
        // NOT NULL DEFAULT 1, so every existing invoice line gets kind 1.
        await EnsureColumnAsync(cn, "TblInvoiceDetail", "LineKind",
            "ALTER TABLE `TblInvoiceDetail` ADD COLUMN `LineKind` TINYINT NOT NULL DEFAULT 1;");
        // Nullable, with no constraint added in this method.
        await EnsureColumnAsync(cn, "TblInvoiceDetail", "ModifierOptionId",
            "ALTER TABLE `TblInvoiceDetail` ADD COLUMN `ModifierOptionId` INT NULL;");
        // Nullable, with no constraint added in this method.
        await EnsureColumnAsync(cn, "TblInvoiceDetail", "ComboOptionId",
            "ALTER TABLE `TblInvoiceDetail` ADD COLUMN `ComboOptionId` INT NULL;");

        // bill of materials / stock status
        await EnsureColumnAsync(cn, "TblBOMMaster", "BOMType",
            "ALTER TABLE `TblBOMMaster` ADD COLUMN `BOMType` INT NOT NULL DEFAULT 1;");
        // Defaults to 0, so existing BOM lines keep their current quantity behaviour with the flag
        // off.
        await EnsureColumnAsync(cn, "TblBOMDetail", "RoundDownWhole",
            "ALTER TABLE `TblBOMDetail` ADD COLUMN `RoundDownWhole` TINYINT(1) NOT NULL DEFAULT 0;");
        // Every existing ledger row is given StockStatus 1.
        await EnsureColumnAsync(cn, "TblStockLedger", "StockStatus",
            "ALTER TABLE `TblStockLedger` ADD COLUMN `StockStatus` INT NOT NULL DEFAULT 1;");

        // Placed after CustomerPaymentId, which must already exist on the deposit detail table.
        await EnsureColumnAsync(cn, "TblBankDepositDetail", "InvoiceId",
            "ALTER TABLE `TblBankDepositDetail` ADD COLUMN `InvoiceId` INT NULL AFTER `CustomerPaymentId`;");
        // One ALTER adds both an index and the foreign key, while only the constraint name is
        // passed as the name to look for. RESTRICT blocks deleting an invoice that a deposit line
        // references.
        await EnsureConstraintAsync(cn, "TblBankDepositDetail", "FK_TblBankDepositDetail_Invoice",
            "ALTER TABLE `TblBankDepositDetail` ADD INDEX `IX_TblBankDepositDetail_InvoiceId` (`InvoiceId`), ADD CONSTRAINT `FK_TblBankDepositDetail_Invoice` FOREIGN KEY (`InvoiceId`) REFERENCES `TblInvoiceMaster`(`Id`) ON DELETE RESTRICT;");

        // customer payment: references, charges, write-off, cancel reason
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "CreditApplied",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `CreditApplied` DECIMAL(18,4) NOT NULL DEFAULT 0 AFTER `ExcessAmount`;");
        // The reference fields below are all nullable, so existing receipts are unaffected.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "RefNo",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `RefNo` VARCHAR(100) NULL;");
        // Stored as DATE, without a time part.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "RefDate",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `RefDate` DATE NULL;");
        // Up to 150 characters, nullable.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "DrawerBank",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `DrawerBank` VARCHAR(150) NULL;");
        // Amount columns are NOT NULL DEFAULT 0, so existing receipts read as having no charges.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "BankCharges",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `BankCharges` DECIMAL(18,4) NOT NULL DEFAULT 0;");
        // Account id for the charges, nullable and with no foreign key in this method.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "BankChargesAccId",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `BankChargesAccId` INT NULL;");
        // Defaults to 0, like BankCharges.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "WriteOffAmount",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0;");
        // Account id for the write-off, nullable, with no foreign key here.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "WriteOffAccId",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `WriteOffAccId` INT NULL;");
        // Free text up to 500 characters.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "CancelReason",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `CancelReason` VARCHAR(500) NULL;");
        // Write-off is also tracked per detail line, defaulting to 0.
        await EnsureColumnAsync(cn, "TblCustomerPaymentDetail", "WriteOffAmount",
            "ALTER TABLE `TblCustomerPaymentDetail` ADD COLUMN `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0;");
        // Nullable, so a receipt need not belong to a group receipt.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "GroupReceiptId",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `GroupReceiptId` INT NULL;");
        // Depends on GroupReceiptId from the line before. RESTRICT blocks deleting a group receipt
        // that still has linked customer payments.
        await EnsureConstraintAsync(cn, "TblCustomerPaymentMaster", "FK_TblCustomerPaymentMaster_GroupReceipt",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD CONSTRAINT `FK_TblCustomerPaymentMaster_GroupReceipt` FOREIGN KEY (`GroupReceiptId`) REFERENCES `TblGroupReceiptMaster`(`Id`) ON DELETE RESTRICT;");

        // vendor payment: references, charges, write-off, cancel reason
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "RefNo",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `RefNo` VARCHAR(100) NULL;");
        // The vendor side mirrors the customer receipt columns, with PayeeBank in place of
        // DrawerBank and no CreditApplied.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "RefDate",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `RefDate` DATE NULL;");
        // Up to 150 characters, like DrawerBank on receipts.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "PayeeBank",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `PayeeBank` VARCHAR(150) NULL;");
        // NOT NULL DEFAULT 0, so existing vendor payments read as having no charges.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "BankCharges",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `BankCharges` DECIMAL(18,4) NOT NULL DEFAULT 0;");
        // Nullable account id, with no foreign key in this method.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "BankChargesAccId",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `BankChargesAccId` INT NULL;");
        // Defaults to 0.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "WriteOffAmount",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0;");
        // Nullable account id for the write-off.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "WriteOffAccId",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `WriteOffAccId` INT NULL;");
        // Free text up to 500 characters.
        await EnsureColumnAsync(cn, "TblVendorPaymentMaster", "CancelReason",
            "ALTER TABLE `TblVendorPaymentMaster` ADD COLUMN `CancelReason` VARCHAR(500) NULL;");
        // Per-line write-off on vendor payment details, defaulting to 0.
        await EnsureColumnAsync(cn, "TblVendorPaymentDetail", "WriteOffAmount",
            "ALTER TABLE `TblVendorPaymentDetail` ADD COLUMN `WriteOffAmount` DECIMAL(18,4) NOT NULL DEFAULT 0;");

        // Its foreign key to TblEmployee is added only near the end of the method.
        await EnsureColumnAsync(cn, "TblBuildAssembly", "ProductionStaffId",
            "ALTER TABLE `TblBuildAssembly` ADD COLUMN `ProductionStaffId` INT NULL;");
        // Placed after PhoneNo; every existing employee gets type 1.
        await EnsureColumnAsync(cn, "TblEmployee", "EmployeeType",
            "ALTER TABLE `TblEmployee` ADD COLUMN `EmployeeType` INT NOT NULL DEFAULT 1 AFTER `PhoneNo`;");
        // Keys the existing SourceDeliveryNoteId column. SET NULL means deleting a delivery note
        // unlinks invoices instead of blocking the delete.
        await EnsureConstraintAsync(cn, "TblInvoiceMaster", "FK_TblInvoiceMaster_SourceDeliveryNoteId",
            "ALTER TABLE `TblInvoiceMaster` ADD CONSTRAINT `FK_TblInvoiceMaster_SourceDeliveryNoteId` FOREIGN KEY (`SourceDeliveryNoteId`) REFERENCES `TblDeliveryNoteMaster`(`Id`) ON DELETE SET NULL;");

        // invoice line warehouse
        await EnsureColumnAsync(cn, "TblInvoiceDetail", "WarehouseId",
            "ALTER TABLE `TblInvoiceDetail` ADD COLUMN `WarehouseId` INT NULL AFTER `UnitId`;");
        // Follows the WarehouseId column request above. RESTRICT blocks deleting a warehouse that
        // invoice lines reference, including lines filled by the backfill below.
        await EnsureConstraintAsync(cn, "TblInvoiceDetail", "FK_TblInvoiceDetail_TblWarehouse",
            "ALTER TABLE `TblInvoiceDetail` ADD CONSTRAINT `FK_TblInvoiceDetail_TblWarehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT;");

        // preferences
        await EnsureColumnAsync(cn, "TblPreference", "AllowMultiWarehouseInTransaction",
            "ALTER TABLE `TblPreference` ADD COLUMN `AllowMultiWarehouseInTransaction` TINYINT(1) NOT NULL DEFAULT 0;");
        // Each switch below is TINYINT(1) with an explicit default, so existing tenants get that
        // default rather than NULL.
        await EnsureColumnAsync(cn, "TblPreference", "AllowZeroCostPosting",
            "ALTER TABLE `TblPreference` ADD COLUMN `AllowZeroCostPosting` TINYINT(1) NOT NULL DEFAULT 0;");
        // Defaults to mode 1.
        await EnsureColumnAsync(cn, "TblPreference", "RoundOffMode",
            "ALTER TABLE `TblPreference` ADD COLUMN `RoundOffMode` INT NOT NULL DEFAULT 1;");
        // Dispatch is off by default, while the three per-document dispatch flags default to 1.
        await EnsureColumnAsync(cn, "TblPreference", "EnableDispatchCenter",
            "ALTER TABLE `TblPreference` ADD COLUMN `EnableDispatchCenter` TINYINT(1) NOT NULL DEFAULT 0;");
        // Nullable; no start date is set for existing tenants.
        await EnsureColumnAsync(cn, "TblPreference", "DispatchStartDate",
            "ALTER TABLE `TblPreference` ADD COLUMN `DispatchStartDate` DATE NULL;");
        // Defaults to 1, as do the delivery note and vendor credit flags.
        await EnsureColumnAsync(cn, "TblPreference", "DispatchForInvoice",
            "ALTER TABLE `TblPreference` ADD COLUMN `DispatchForInvoice` TINYINT(1) NOT NULL DEFAULT 1;");
        // Defaults to 1.
        await EnsureColumnAsync(cn, "TblPreference", "DispatchForDeliveryNote",
            "ALTER TABLE `TblPreference` ADD COLUMN `DispatchForDeliveryNote` TINYINT(1) NOT NULL DEFAULT 1;");
        // Defaults to 1.
        await EnsureColumnAsync(cn, "TblPreference", "DispatchForVendorCredit",
            "ALTER TABLE `TblPreference` ADD COLUMN `DispatchForVendorCredit` TINYINT(1) NOT NULL DEFAULT 1;");
        // Mode and rule both default to 1.
        await EnsureColumnAsync(cn, "TblPreference", "BatchAllocationMode",
            "ALTER TABLE `TblPreference` ADD COLUMN `BatchAllocationMode` INT NOT NULL DEFAULT 1;");
        // Defaults to 1.
        await EnsureColumnAsync(cn, "TblPreference", "BatchAllocationRule",
            "ALTER TABLE `TblPreference` ADD COLUMN `BatchAllocationRule` INT NOT NULL DEFAULT 1;");
        // Defaults to 1, so expired batches are skipped unless the setting is changed.
        await EnsureColumnAsync(cn, "TblPreference", "SkipExpiredBatches",
            "ALTER TABLE `TblPreference` ADD COLUMN `SkipExpiredBatches` TINYINT(1) NOT NULL DEFAULT 1;");
        // Zero days by default.
        await EnsureColumnAsync(cn, "TblPreference", "MinShelfLifeDaysForSales",
            "ALTER TABLE `TblPreference` ADD COLUMN `MinShelfLifeDaysForSales` INT NOT NULL DEFAULT 0;");
        // Off by default.
        await EnsureColumnAsync(cn, "TblPreference", "AutoCreateBatchOnStockIn",
            "ALTER TABLE `TblPreference` ADD COLUMN `AutoCreateBatchOnStockIn` TINYINT(1) NOT NULL DEFAULT 0;");
        // NOT NULL DEFAULT 1 at tenant level, in contrast to the nullable item-level
        // CostingMethod.
        await EnsureColumnAsync(cn, "TblPreference", "CostingMethod",
            "ALTER TABLE `TblPreference` ADD COLUMN `CostingMethod` INT NOT NULL DEFAULT 1;");
        // Nullable; existing tenants get no start date.
        await EnsureColumnAsync(cn, "TblPreference", "CostingMethodFrom",
            "ALTER TABLE `TblPreference` ADD COLUMN `CostingMethodFrom` DATE NULL;");
        // On by default.
        await EnsureColumnAsync(cn, "TblPreference", "AutoAllocatePayments",
            "ALTER TABLE `TblPreference` ADD COLUMN `AutoAllocatePayments` TINYINT(1) NOT NULL DEFAULT 1;");
        // Defaults to mode 1.
        await EnsureColumnAsync(cn, "TblPreference", "CancelJournalMode",
            "ALTER TABLE `TblPreference` ADD COLUMN `CancelJournalMode` TINYINT NOT NULL DEFAULT 1;");
        // Nullable; existing tenants have no closing date.
        await EnsureColumnAsync(cn, "TblPreference", "BooksClosedUpTo",
            "ALTER TABLE `TblPreference` ADD COLUMN `BooksClosedUpTo` DATE NULL;");
        // Off by default.
        await EnsureColumnAsync(cn, "TblPreference", "EnableArabicLanguage",
            "ALTER TABLE `TblPreference` ADD COLUMN `EnableArabicLanguage` TINYINT(1) NOT NULL DEFAULT 0;");

        // excess payment to income
        await EnsureColumnAsync(cn, "TblPreference", "AccIdExcessPaymentIncome",
            "ALTER TABLE `TblPreference` ADD COLUMN `AccIdExcessPaymentIncome` INT NULL;");
        // Follows the column request just before it. RESTRICT protects the referenced account from
        // deletion.
        await EnsureConstraintAsync(cn, "TblPreference", "FK_TblPreference_AccIdExcessPaymentIncome",
            "ALTER TABLE `TblPreference` ADD CONSTRAINT `FK_TblPreference_AccIdExcessPaymentIncome` FOREIGN KEY (`AccIdExcessPaymentIncome`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT;");
        // Defaults to 0 on customer payments and on group receipts alike.
        await EnsureColumnAsync(cn, "TblCustomerPaymentMaster", "ExcessToIncome",
            "ALTER TABLE `TblCustomerPaymentMaster` ADD COLUMN `ExcessToIncome` TINYINT(1) NOT NULL DEFAULT 0;");
        // Same flag and default as on customer payments.
        await EnsureColumnAsync(cn, "TblGroupReceiptMaster", "ExcessToIncome",
            "ALTER TABLE `TblGroupReceiptMaster` ADD COLUMN `ExcessToIncome` TINYINT(1) NOT NULL DEFAULT 0;");

        // Both cancel audit columns are nullable, so existing invoices carry no cancel time or
        // user.
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "CancelledAt",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `CancelledAt` DATETIME NULL;");
        // Holds a user id, with no foreign key added here.
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "CancelledBy",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `CancelledBy` INT NULL;");

        // UAE e-invoicing
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "EInvoiceType",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `EInvoiceType` TINYINT NULL COMMENT '1 = B2B (standard), 2 = B2C (simplified); NULL = decided by the customer';");
        // Nullable, like the other UAE ASP settings in this group.
        await EnsureColumnAsync(cn, "TblPreference", "UaeAspCode",
            "ALTER TABLE `TblPreference` ADD COLUMN `UaeAspCode` VARCHAR(30) NULL COMMENT 'FENREZO, ZALRARO, ...; NULL = not set';");
        // Nullable TINYINT using the values in its stored comment.
        await EnsureColumnAsync(cn, "TblPreference", "UaeAspEnvironment",
            "ALTER TABLE `TblPreference` ADD COLUMN `UaeAspEnvironment` TINYINT NULL COMMENT 'Own ASP: 1 Sandbox, 2 Production';");
        // Up to 200 characters, nullable.
        await EnsureColumnAsync(cn, "TblPreference", "UaeAspClientId",
            "ALTER TABLE `TblPreference` ADD COLUMN `UaeAspClientId` VARCHAR(200) NULL;");
        // Up to 1000 characters, nullable.
        await EnsureColumnAsync(cn, "TblPreference", "UaeAspClientSecretEncrypted",
            "ALTER TABLE `TblPreference` ADD COLUMN `UaeAspClientSecretEncrypted` VARCHAR(1000) NULL;");
        // Existing tenants get NULL, which by the stored comment means no date cut-off.
        await EnsureColumnAsync(cn, "TblPreference", "UaeEInvoiceStartDate",
            "ALTER TABLE `TblPreference` ADD COLUMN `UaeEInvoiceStartDate` DATE NULL COMMENT 'Documents dated earlier are not sent; NULL = all';");
        // Stored on each e-invoice record, nullable.
        await EnsureColumnAsync(cn, "TblEInvoiceRecord", "AspCode",
            "ALTER TABLE `TblEInvoiceRecord` ADD COLUMN `AspCode` VARCHAR(30) NULL;");
        // Up to 20 characters, enough for the status words listed in the column comment.
        await EnsureColumnAsync(cn, "TblEInvoiceRecord", "AspStatus",
            "ALTER TABLE `TblEInvoiceRecord` ADD COLUMN `AspStatus` VARCHAR(20) NULL COMMENT 'QUEUED / SUCCESS / FAILED as the ASP reports it';");
        // Nullable DATETIME; existing records have never been checked.
        await EnsureColumnAsync(cn, "TblEInvoiceRecord", "LastCheckedAt",
            "ALTER TABLE `TblEInvoiceRecord` ADD COLUMN `LastCheckedAt` DATETIME NULL;");
        // Up to 2 characters, which fits every code listed, including AE.
        await EnsureColumnAsync(cn, "TblTaxTemplate", "UaeTaxCategory",
            "ALTER TABLE `TblTaxTemplate` ADD COLUMN `UaeTaxCategory` VARCHAR(2) NULL COMMENT 'S, Z, E, O, AE; NULL = S when rate 5, else must be set';");
        // Up to 5 characters; existing units read as H87 according to the stored comment.
        await EnsureColumnAsync(cn, "TblUnits", "UneceCode",
            "ALTER TABLE `TblUnits` ADD COLUMN `UneceCode` VARCHAR(5) NULL COMMENT 'UN/ECE Rec 20, e.g. H87, LTR, KGM; NULL = H87';");
        // Up to 10 characters, enough for the three-letter codes listed.
        await EnsureColumnAsync(cn, "TblRegions", "SubdivisionCode",
            "ALTER TABLE `TblRegions` ADD COLUMN `SubdivisionCode` VARCHAR(10) NULL COMMENT 'UAE emirate code: AUH, DXB, SHJ, AJM, UAQ, RAK, FUJ';");
        // Up to 50 characters; when empty, the column comment gives the fallback.
        await EnsureColumnAsync(cn, "TblClient", "PeppolEndpointId",
            "ALTER TABLE `TblClient` ADD COLUMN `PeppolEndpointId` VARCHAR(50) NULL COMMENT 'NULL = first 10 digits of VatRegNo (scheme 0235)';");
        // Fixed width of 8 characters, matching the eight-flag default in its comment.
        await EnsureColumnAsync(cn, "TblInvoiceMaster", "UaeTransactionType",
            "ALTER TABLE `TblInvoiceMaster` ADD COLUMN `UaeTransactionType` CHAR(8) NULL COMMENT 'PINT AE flags (free zone, deemed, export...); NULL = 00000000';");

        // backfill invoice line warehouse from the header for stock lines not sourced from a delivery note
        SqlQuery = """
            UPDATE `TblInvoiceDetail` d
            JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
            JOIN `TblItem` i ON i.`ItemId` = d.`ItemId` AND i.`TypeId` IN (2, 3)
            SET d.`WarehouseId` = m.`WarehouseId`
            WHERE d.`WarehouseId` IS NULL
              AND m.`WarehouseId` IS NOT NULL
              AND d.`SourceDeliveryNoteDetailId` IS NULL;
            """;
        // Fills WarehouseId only where the line has none and the header has one. Rerunning it
        // leaves lines that are already filled unchanged. Only items with TypeId 2 or 3 are
        // touched. Lines sourced from a delivery note detail are skipped.
        await cn.ExecuteAsync(SqlQuery, commandTimeout: 180);

        // Runs on the same connection after the backfill and before the late foreign keys below.
        await FixVendorRefundJournalDirectionAsync(cn);

        // Added after the backfill; it fails if any line references a missing delivery note
        // detail. SET NULL clears the link when that detail is deleted.
        await EnsureConstraintAsync(cn, "TblInvoiceDetail", "FK_TblInvoiceDetail_SourceDeliveryNoteDetailId",
            "ALTER TABLE `TblInvoiceDetail` ADD CONSTRAINT `FK_TblInvoiceDetail_SourceDeliveryNoteDetailId` FOREIGN KEY (`SourceDeliveryNoteDetailId`) REFERENCES `TblDeliveryNoteDetail`(`Id`) ON DELETE SET NULL;");
        // CASCADE, unlike the other keys here: deleting a packing record deletes its detail rows
        // too.
        await EnsureConstraintAsync(cn, "TblPackingRecordDetail", "FK_TblPackingRecordDetail_PackingRecord",
            "ALTER TABLE `TblPackingRecordDetail` ADD CONSTRAINT `FK_TblPackingRecordDetail_PackingRecord` FOREIGN KEY (`PackingRecordId`) REFERENCES `TblPackingRecord`(`Id`) ON DELETE CASCADE;");
        // RESTRICT blocks deleting an item that still has packing detail rows.
        await EnsureConstraintAsync(cn, "TblPackingRecordDetail", "FK_TblPackingRecordDetail_Item",
            "ALTER TABLE `TblPackingRecordDetail` ADD CONSTRAINT `FK_TblPackingRecordDetail_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT;");
        // Requires ProductionStaffId, which was added earlier in the method. Deleting an employee
        // clears the link on builds instead of blocking the delete.
        await EnsureConstraintAsync(cn, "TblBuildAssembly", "FK_TblBuildAssembly_ProductionStaff",
            "ALTER TABLE `TblBuildAssembly` ADD CONSTRAINT `FK_TblBuildAssembly_ProductionStaff` FOREIGN KEY (`ProductionStaffId`) REFERENCES `TblEmployee`(`Id`) ON DELETE SET NULL;");

        // Dapper opens a closed connection and closes it again around each of its own calls, so
        // the calls above work either way. RepairAsync is handed a connection that is already
        // open, and nothing here closes it afterwards.
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        // Runs last, after every schema change and data pass in this method.
        await FiscalApp.Lib.Helpers.CreditLeftoverGuard.RepairAsync(cn);
    }
}
