/*
 * Creates the tables for inventory, manufacturing, fixed assets, point of sale, restaurant menus
 * and van sales in a tenant database, using a fixed list of CREATE TABLE IF NOT EXISTS statements
 * sent over a connection the caller supplies. The method adds one private step to the partial
 * Database class, keeps no state of its own, and works only through the passed IDbConnection with
 * Dapper's ExecuteScalarAsync and ExecuteAsync. Every statement is IF NOT EXISTS, so calling it
 * again on a database that already holds some or all of these tables creates only the missing
 * ones. The steps run in a fixed order: open the connection if it is closed, save the session's
 * foreign key setting, turn it off, run the statements in array order, then restore the saved
 * setting.
 */
using System.Data;
using Dapper;

namespace FiscalApp.Lib.MySqlLib;

public partial class Database : MySqlDb
{
    // Inventory and manufacturing, fixed assets, POS/restaurant and van sales. The tables refer to the
    // core tables (branches, warehouses, clients) and those refer back to items, so they are created with
    // the foreign key checks off; the connection's own setting is put back afterwards.
    private async Task CreateTenantOperationsTablesAsync(IDbConnection cn)
    {
        // Each element is one complete CREATE TABLE statement, because the loop below sends one
        // string per call, and the array order is the order of creation. Every table uses InnoDB,
        // the engine that enforces the declared foreign keys, and the same charset and collation.
        // Many id columns, such as the account and tax ids, have no constraint, so the database
        // does not check them. Keys carry uniqueness rules: OpenVanId is the van id while Status
        // is 1 and NULL otherwise. For van 7, a second open session fails on
        // UQ_TblVanDaySession_OpenVan, while any number of closed sessions, all NULL, are
        // accepted.
        string[] statements = new string[]
        {
            // ---- units, item categories and items -------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblUnits` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(20) NOT NULL,
    `Name` VARCHAR(100) NULL,
    `UneceCode` VARCHAR(5) NULL COMMENT 'UN/ECE Rec 20, e.g. H87, LTR, KGM; NULL = H87',
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    INDEX `IX_TblUnits_Code` (`Code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblItemType` (
    `Id` INT NOT NULL PRIMARY KEY,                -- 1 service, 2 inventory, 3 inventory assembly, 4 fixed asset, 5 menu item, 6 combo
    `TypeName` VARCHAR(50) NOT NULL,
    `SortOrder` INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblItemCategory` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(150) NOT NULL,
    `Description` VARCHAR(500) NULL,
    `AccIdAsset` INT NULL,                        -- defaults for the items of the category
    `AccIdIncome` INT NULL,
    `AccIdCogs` INT NULL,
    `AccIdProduction` INT NULL,
    `AccIdConsumption` INT NULL,
    `AccIdExp` INT NULL,
    `AccIdDepreciation` INT NULL,
    `DefSalesTaxId` INT NULL,
    `DefPurchaseTaxId` INT NULL,
    `DefUnitId` INT NULL,
    INDEX `IX_TblItemCategory_Name` (`Name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblItemSubCategory` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CatId` INT NOT NULL,
    `Name` VARCHAR(150) NOT NULL,
    `RegionalName` VARCHAR(150) NULL,
    `Description` VARCHAR(500) NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    INDEX `IX_TblItemSubCategory_Cat` (`CatId`),
    CONSTRAINT `FK_TblItemSubCategory_Category` FOREIGN KEY (`CatId`) REFERENCES `TblItemCategory`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblItem` (
    `ItemId` INT AUTO_INCREMENT PRIMARY KEY,
    `TypeId` INT NOT NULL DEFAULT 2,              -- TblItemType
    `ItemCode` VARCHAR(50) NULL,
    `ItemPartNumber` VARCHAR(100) NULL,
    `ItemName` VARCHAR(250) NOT NULL,
    `RegionalName` VARCHAR(250) NULL,
    `Description` VARCHAR(1000) NULL,
    `BarCode` VARCHAR(100) NULL,
    `ItemBrand` VARCHAR(100) NULL,
    `ItemBrandModel` VARCHAR(100) NULL,
    `ItemBrandMakeYear` INT NULL,
    `ItemCost` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BaseSellPrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CatId` INT NULL,
    `SubCatId` INT NULL DEFAULT NULL,
    `AssetCategoryId` INT NULL DEFAULT NULL,      -- fixed asset items
    `BaseUnitId` INT NULL,
    `HasMultiUnit` TINYINT(1) NOT NULL DEFAULT 0,
    `DefUnitPurchase` INT NULL,
    `DefUnitSale` INT NULL,
    `PreferedClientId` INT NULL,                  -- preferred vendor
    `AccIdAsset` INT NULL,
    `AccIdIncome` INT NULL,
    `AccIdCogs` INT NULL,
    `AccIdProduction` INT NULL,
    `AccIdConsumption` INT NULL,
    `AccIdExp` INT NULL,
    `AccIdDepreciation` INT NULL,
    `DefSalesTaxId` INT NULL,
    `DefSalesTaxIdReadonly` TINYINT(1) NOT NULL DEFAULT 0,
    `DefPurchaseTaxId` INT NULL,
    `DefPurchaseTaxIdReadonly` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `ReorderLevel` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RackPosition` VARCHAR(100) NULL,
    `TrackingMethod` INT NOT NULL DEFAULT 1,      -- 1 none, 2 batch
    `DefaultExpiryDayCount` INT NOT NULL DEFAULT 0,
    `DefaultBestBeforeDayCount` INT NOT NULL DEFAULT 0,
    `DefaultAlertDayCount` INT NOT NULL DEFAULT 0,
    `RequiredPacking` TINYINT(1) NOT NULL DEFAULT 0,   -- sell only packed rows
    `RestockOnSaleReturn` TINYINT(1) NOT NULL DEFAULT 1,
    `AlwaysManualBatch` TINYINT(1) NOT NULL DEFAULT 0, -- always prompt for batch + expiry
    `CostingMethod` INT NULL,                     -- NULL = the company's costing method
    `CostingMethodFrom` DATE NULL,
    `PosGroupId` INT NULL,
    `PosDisplayName` VARCHAR(60) NULL,
    `PosDisplayNameRegional` VARCHAR(60) NULL,
    `PosImagePath` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `UserIdModify` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblItem_ItemCode` (`ItemCode`),
    INDEX `IX_TblItem_BarCode` (`BarCode`),
    INDEX `IX_TblItem_Type` (`TypeId`, `IsActive`),
    CONSTRAINT `FK_TblItem_Category` FOREIGN KEY (`CatId`) REFERENCES `TblItemCategory`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblItem_BaseUnit` FOREIGN KEY (`BaseUnitId`) REFERENCES `TblUnits`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblItemUnit` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ItemId` INT NOT NULL,
    `UnitId` INT NOT NULL,
    `Pack` DECIMAL(18,4) NOT NULL DEFAULT 1,      -- base units in one of this unit
    `BaseSellPrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BarCode` VARCHAR(100) NULL,
    `IsBase` TINYINT(1) NOT NULL DEFAULT 0,
    `IsDefaultPurchase` TINYINT(1) NOT NULL DEFAULT 0,
    `IsDefaultSales` TINYINT(1) NOT NULL DEFAULT 0,
    `IsDefaultProduction` TINYINT(1) NOT NULL DEFAULT 0,
    UNIQUE KEY `UQ_TblItemUnit_Item_Unit` (`ItemId`, `UnitId`),
    INDEX `IX_TblItemUnit_BarCode` (`BarCode`),
    CONSTRAINT `FK_TblItemUnit_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblItemUnit_Unit` FOREIGN KEY (`UnitId`) REFERENCES `TblUnits`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- price lists --------------------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPriceListMas` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PriceListName` VARCHAR(150) NOT NULL,
    `DifferenceAsDiscount` TINYINT(1) NOT NULL DEFAULT 0, -- show the difference to the master price as a discount
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `Note` VARCHAR(500) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPriceListDtl` (
    `PriceListId` INT NOT NULL,
    `ItemId` INT NOT NULL,
    `UnitId` INT NOT NULL,
    `Mode` INT NOT NULL DEFAULT 1,                -- PriceEntryMode: manual price or percent of the master price
    `ManualPrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `PercentValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (`PriceListId`, `ItemId`, `UnitId`),
    INDEX `IX_TblPriceListDtl_Item` (`ItemId`),
    CONSTRAINT `FK_TblPriceListDtl_PriceList` FOREIGN KEY (`PriceListId`) REFERENCES `TblPriceListMas`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblPriceListDtl_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- stock ledger -------------------------------------------------------------
            // one row per stock movement; the cost adjustment triggers watch ItemId, WarehouseId, Flow,
            // BaseQty, UnitCost, TranDate, BatchNumber and StockStatus
            @"CREATE TABLE IF NOT EXISTS `TblStockLedger` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ItemId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `UnitId` INT NULL,
    `Pack` DECIMAL(18,4) NOT NULL DEFAULT 1,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,       -- in UnitId
    `BaseQty` DECIMAL(18,4) NOT NULL DEFAULT 0,   -- Qty × Pack
    `Flow` INT NOT NULL DEFAULT 1,                -- 1 in, -1 out
    `BatchNumber` VARCHAR(50) NULL,
    `ManBatchNumber` VARCHAR(100) NULL,           -- the maker's batch number
    `IsRootBatch` TINYINT(1) NOT NULL DEFAULT 0,  -- the row that created the batch; carries its dates
    `ExpiryDate` DATE NULL,
    `BestBeforeDate` DATE NULL,
    `AlertDate` DATE NULL,
    `StockStatus` INT NOT NULL DEFAULT 1,         -- 1 available, 2 packing in progress ...
    `UnitCost` DECIMAL(18,6) NULL,                -- per base unit
    `TranDate` DATETIME NOT NULL,
    `RefType` VARCHAR(50) NULL,                   -- Invoice, Bill, StockTransfer, ...
    `RefTrId` INT NULL,
    `RefDtlId` INT NULL,
    INDEX `IX_TblStockLedger_Item_Warehouse` (`ItemId`, `WarehouseId`, `TranDate`),
    INDEX `IX_TblStockLedger_Item_Date` (`ItemId`, `TranDate`),
    INDEX `IX_TblStockLedger_Item_Batch` (`ItemId`, `BatchNumber`),
    INDEX `IX_TblStockLedger_Ref` (`RefType`, `RefTrId`, `RefDtlId`),
    INDEX `IX_TblStockLedger_Warehouse` (`WarehouseId`),
    CONSTRAINT `FK_TblStockLedger_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblStockLedger_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // items whose later movements need re-costing; a row with ItemId = -CONNECTION_ID() stops the
            // triggers queueing while that connection works through the queue
            @"CREATE TABLE IF NOT EXISTS `TblCostAdjustmentQueue` (
    `ItemId` INT NOT NULL PRIMARY KEY,
    `FromDate` DATE NOT NULL,
    `QueuedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- inventory adjustment -----------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblInventoryAdjustment` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL,
    `FullVchNo` VARCHAR(50) NOT NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `Reason` INT NOT NULL DEFAULT 1,              -- InventoryAdjustmentReason (opening stock, count, ...)
    `Note` VARCHAR(500) NULL,
    `Status` INT NOT NULL DEFAULT 1,
    `AccIdInventoryAdjustmentOverride` INT NOT NULL DEFAULT 0, -- 0 = the preference account
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblInventoryAdjustment_Date` (`VchDateTime`),
    INDEX `IX_TblInventoryAdjustment_Branch` (`BranchId`, `Status`),
    CONSTRAINT `FK_TblInventoryAdjustment_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblInventoryAdjustment_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblInventoryAdjustmentDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AdjustmentId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,
    `UnitId` INT NULL,
    `InHandQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `NewQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `AdjustedQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Rate` DECIMAL(18,4) NOT NULL DEFAULT 0,      -- cost per UnitId of a stock-in line
    INDEX `IX_TblInventoryAdjustmentDetail_Adjustment` (`AdjustmentId`),
    CONSTRAINT `FK_TblInventoryAdjustmentDetail_Adjustment` FOREIGN KEY (`AdjustmentId`) REFERENCES `TblInventoryAdjustment`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblInventoryAdjustmentDetail_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // batches picked for a draft line, applied when the document is posted
            @"CREATE TABLE IF NOT EXISTS `TblInventoryAdjustmentDraftBatch` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `DetailId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NOT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblInventoryAdjustmentDraftBatch_Detail` (`DetailId`),
    CONSTRAINT `FK_TblInventoryAdjustmentDraftBatch_Detail` FOREIGN KEY (`DetailId`) REFERENCES `TblInventoryAdjustmentDetail`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- inventory usage (consumption, waste) -------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblInventoryUsage` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL,
    `FullVchNo` VARCHAR(50) NOT NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `AccId` INT NULL,                             -- expense account debited
    `Reason` INT NOT NULL DEFAULT 1,
    `Status` INT NOT NULL DEFAULT 1,
    `Note` VARCHAR(500) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblInventoryUsage_Date` (`VchDateTime`),
    INDEX `IX_TblInventoryUsage_Branch` (`BranchId`, `Status`),
    CONSTRAINT `FK_TblInventoryUsage_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblInventoryUsage_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblInventoryUsageDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `UsageId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Cost` DECIMAL(18,4) NOT NULL DEFAULT 0,      -- line cost, set when posted
    INDEX `IX_TblInventoryUsageDetail_Usage` (`UsageId`),
    CONSTRAINT `FK_TblInventoryUsageDetail_Usage` FOREIGN KEY (`UsageId`) REFERENCES `TblInventoryUsage`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblInventoryUsageDetail_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblInventoryUsageDraftBatch` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `DetailId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NOT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblInventoryUsageDraftBatch_Detail` (`DetailId`),
    CONSTRAINT `FK_TblInventoryUsageDraftBatch_Detail` FOREIGN KEY (`DetailId`) REFERENCES `TblInventoryUsageDetail`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- inventory request and stock transfer -------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblInventoryRequest` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL,
    `FullVchNo` VARCHAR(50) NOT NULL,
    `VchDateTime` DATETIME NOT NULL,
    `RequestingBranchId` INT NOT NULL,
    `RequestingWarehouseId` INT NOT NULL,
    `TargetBranchId` INT NOT NULL,
    `TargetWarehouseId` INT NOT NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 pending, then converted / cancelled
    `LinkedStockTransferId` INT NULL,             -- the transfer it was converted to
    `Note` VARCHAR(500) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblInventoryRequest_Target` (`TargetWarehouseId`, `Status`),
    INDEX `IX_TblInventoryRequest_Requesting` (`RequestingWarehouseId`),
    CONSTRAINT `FK_TblInventoryRequest_RequestingBranch` FOREIGN KEY (`RequestingBranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblInventoryRequest_RequestingWarehouse` FOREIGN KEY (`RequestingWarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblInventoryRequest_TargetBranch` FOREIGN KEY (`TargetBranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblInventoryRequest_TargetWarehouse` FOREIGN KEY (`TargetWarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblInventoryRequestDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RequestId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,
    `UnitId` INT NULL,
    `RequestedQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblInventoryRequestDetail_Request` (`RequestId`),
    CONSTRAINT `FK_TblInventoryRequestDetail_Request` FOREIGN KEY (`RequestId`) REFERENCES `TblInventoryRequest`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblInventoryRequestDetail_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblStockTransfer` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL,
    `FullVchNo` VARCHAR(50) NOT NULL,
    `VchDateTime` DATETIME NOT NULL,
    `SourceBranchId` INT NOT NULL,
    `SourceWarehouseId` INT NOT NULL,
    `DestBranchId` INT NOT NULL,
    `DestWarehouseId` INT NOT NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 initiated (in transit), then accepted / cancelled
    `SourceRequestId` INT NULL,                   -- the inventory request it came from
    `AcceptedByUserId` INT NULL,
    `AcceptedAt` DATETIME NULL,
    `Note` VARCHAR(500) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblStockTransfer_Date` (`VchDateTime`),
    INDEX `IX_TblStockTransfer_Source` (`SourceWarehouseId`, `Status`),
    INDEX `IX_TblStockTransfer_Dest` (`DestWarehouseId`, `Status`),
    CONSTRAINT `FK_TblStockTransfer_SourceBranch` FOREIGN KEY (`SourceBranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblStockTransfer_SourceWarehouse` FOREIGN KEY (`SourceWarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblStockTransfer_DestBranch` FOREIGN KEY (`DestBranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblStockTransfer_DestWarehouse` FOREIGN KEY (`DestWarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblStockTransferDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `TransferId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CostPerUnit` DECIMAL(18,6) NOT NULL DEFAULT 0,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblStockTransferDetail_Transfer` (`TransferId`),
    CONSTRAINT `FK_TblStockTransferDetail_Transfer` FOREIGN KEY (`TransferId`) REFERENCES `TblStockTransfer`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblStockTransferDetail_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- stock count --------------------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblStockCount` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchDateTime` DATETIME NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- counting, then posted as an inventory adjustment
    `AdjustmentId` INT NULL,                      -- the adjustment that posted it
    `Note` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblStockCount_Adjustment` (`AdjustmentId`),
    CONSTRAINT `FK_TblStockCount_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblStockCountLine` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `StockCountId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,
    `UnitId` INT NULL,
    `BatchNumber` VARCHAR(50) NULL,
    `SystemQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CountedQty` DECIMAL(18,4) NULL,              -- NULL = not counted yet
    INDEX `IX_TblStockCountLine_Count` (`StockCountId`),
    CONSTRAINT `FK_TblStockCountLine_Count` FOREIGN KEY (`StockCountId`) REFERENCES `TblStockCount`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- bill of materials and production -----------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblBOMMaster` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(50) NULL,
    `Name` VARCHAR(150) NULL,
    `Description` VARCHAR(500) NULL,
    `ItemToProduceId` INT NOT NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 1,       -- output of one run of the BOM
    `BOMType` INT NOT NULL DEFAULT 1,             -- 1 assembly, 2 package
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblBOMMaster_Code` (`Code`),
    INDEX `IX_TblBOMMaster_Item` (`ItemToProduceId`),
    CONSTRAINT `FK_TblBOMMaster_Item` FOREIGN KEY (`ItemToProduceId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBOMDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BOMId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `SourceType` INT NOT NULL DEFAULT 1,          -- 1 item (RowItemId), 2 another BOM (ReferencedBOMId)
    `RowItemId` INT NULL,
    `ReferencedBOMId` INT NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RoundDownWhole` TINYINT(1) NOT NULL DEFAULT 0,
    INDEX `IX_TblBOMDetail_BOM` (`BOMId`),
    INDEX `IX_TblBOMDetail_Referenced` (`ReferencedBOMId`),
    INDEX `IX_TblBOMDetail_RowItem` (`RowItemId`),
    CONSTRAINT `FK_TblBOMDetail_BOM` FOREIGN KEY (`BOMId`) REFERENCES `TblBOMMaster`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBuildAssembly` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL,
    `FullVchNo` VARCHAR(50) NOT NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `ItemToProduceId` INT NOT NULL,
    `BOMId` INT NOT NULL,
    `Multiplier` DECIMAL(18,4) NOT NULL DEFAULT 1, -- runs of the BOM
    `OutputUnitId` INT NULL,
    `OutputQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 1,
    `Note` VARCHAR(500) NULL,
    `ProductionStaffId` INT NULL,                 -- TblEmployee
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblBuildAssembly_Date` (`VchDateTime`),
    INDEX `IX_TblBuildAssembly_Branch` (`BranchId`, `Status`),
    INDEX `IX_TblBuildAssembly_Item` (`ItemToProduceId`),
    CONSTRAINT `FK_TblBuildAssembly_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblBuildAssembly_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblBuildAssembly_Item` FOREIGN KEY (`ItemToProduceId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBuildAssemblyDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BuildAssemblyId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,
    `UnitId` INT NULL,
    `BOMQty` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- what the BOM asks for
    `ActualQty` DECIMAL(18,4) NOT NULL DEFAULT 0, -- what was used
    `Cost` DECIMAL(18,4) NOT NULL DEFAULT 0,      -- line cost, set when posted
    INDEX `IX_TblBuildAssemblyDetail_Assembly` (`BuildAssemblyId`),
    CONSTRAINT `FK_TblBuildAssemblyDetail_Assembly` FOREIGN KEY (`BuildAssemblyId`) REFERENCES `TblBuildAssembly`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblBuildAssemblyDetail_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblBuildAssemblyDraftBatch` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `DetailId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NOT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblBuildAssemblyDraftBatch_Detail` (`DetailId`),
    CONSTRAINT `FK_TblBuildAssemblyDraftBatch_Detail` FOREIGN KEY (`DetailId`) REFERENCES `TblBuildAssemblyDetail`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // output batches of a draft build, with the maker's batch number and expiry
            @"CREATE TABLE IF NOT EXISTS `TblBuildAssemblyDraftOutputBatch` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BuildAssemblyId` INT NOT NULL,
    `ManBatchNumber` VARCHAR(100) NULL,
    `ExpiryDate` DATE NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblBuildAssemblyDraftOutputBatch_Assembly` (`BuildAssemblyId`),
    CONSTRAINT `FK_TblBuildAssemblyDraftOutputBatch_Assembly` FOREIGN KEY (`BuildAssemblyId`) REFERENCES `TblBuildAssembly`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAssemblyRequest` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VchTypeId` INT NOT NULL,
    `VchNo` INT NOT NULL,
    `FullVchNo` VARCHAR(50) NOT NULL,
    `VchDateTime` DATETIME NOT NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `ItemToProduceId` INT NOT NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BOMId` INT NOT NULL,
    `ProductionStaffId` INT NULL,
    `Priority` INT NOT NULL DEFAULT 2,
    `TargetDate` DATE NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 draft, 2 posted, 3 in production, then done / cancelled
    `BuildAssemblyId` INT NULL,                   -- the build that fills it
    `Note` VARCHAR(500) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `CancelledAt` DATETIME NULL,
    `CancelledBy` INT NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblAssemblyRequest_Status` (`Status`, `TargetDate`),
    INDEX `IX_TblAssemblyRequest_Build` (`BuildAssemblyId`),
    CONSTRAINT `FK_TblAssemblyRequest_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblAssemblyRequest_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblAssemblyRequest_Item` FOREIGN KEY (`ItemToProduceId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblAssemblyRequest_Build` FOREIGN KEY (`BuildAssemblyId`) REFERENCES `TblBuildAssembly`(`Id`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- packing and dispatch -----------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPackingRecord` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ItemId` INT NOT NULL,
    `PackageBOMId` INT NULL,
    `WarehouseId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NULL,
    `PackedQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `PackingStaffId` INT NULL,                    -- TblEmployee
    `Status` INT NOT NULL DEFAULT 1,              -- 1 posted, 2 cancelled
    `VchDateTime` DATETIME NOT NULL,
    `Note` VARCHAR(500) NULL,
    `CancelReason` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblPackingRecord_Warehouse` (`WarehouseId`, `Status`, `VchDateTime`),
    INDEX `IX_TblPackingRecord_Batch` (`ItemId`, `BatchNumber`),
    CONSTRAINT `FK_TblPackingRecord_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPackingRecord_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPackingRecordDetail` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PackingRecordId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ItemId` INT NOT NULL,                        -- packaging material
    `UnitId` INT NULL,
    `RawQty` DECIMAL(18,4) NOT NULL DEFAULT 0,    -- before rounding down to whole units
    `ConsumedQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblPackingRecordDetail_Record` (`PackingRecordId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // packaging left over from whole-unit rounding, carried to the next packing of the batch
            @"CREATE TABLE IF NOT EXISTS `TblPackingRemainder` (
    `ItemId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NOT NULL,
    `PackagingItemId` INT NOT NULL,
    `RemainderQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (`ItemId`, `BatchNumber`, `PackagingItemId`),
    INDEX `IX_TblPackingRemainder_Packaging` (`PackagingItemId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // what left the warehouse against a document line; a reversal row points at the row it undoes
            @"CREATE TABLE IF NOT EXISTS `TblDispatchEntry` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RefType` VARCHAR(50) NOT NULL,
    `RefTrId` INT NOT NULL,
    `RefDtlId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `ItemId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NULL,
    `UnitId` INT NULL,
    `Pack` DECIMAL(18,4) NOT NULL DEFAULT 1,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BaseQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ReversedEntryId` INT NULL,
    `Note` VARCHAR(500) NULL,
    `UserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblDispatchEntry_Ref` (`RefType`, `RefTrId`, `WarehouseId`),
    INDEX `IX_TblDispatchEntry_Reversed` (`ReversedEntryId`),
    CONSTRAINT `FK_TblDispatchEntry_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblDispatchEntry_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // batches held for a document that is being edited
            @"CREATE TABLE IF NOT EXISTS `TblDocumentTempBatchAllocation` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RefType` VARCHAR(50) NOT NULL,
    `RefTrId` INT NOT NULL,
    `RefDtlId` INT NULL,
    `ItemId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `BatchNumber` VARCHAR(50) NOT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblDocumentTempBatchAllocation_Ref` (`RefType`, `RefTrId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- fixed assets -------------------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblAssetCategory` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Kind` TINYINT NOT NULL DEFAULT 1,            -- AssetKind: 1 fixed asset, 2 prepaid expense
    `Name` VARCHAR(150) NOT NULL,
    `RegionalName` VARCHAR(150) NULL,
    `AccIdAsset` INT NULL,
    `AccIdAccumDep` INT NULL,
    `AccIdDepExpense` INT NULL,
    `AccIdDisposalGain` INT NULL,
    `AccIdDisposalLoss` INT NULL,
    `DepMethod` INT NOT NULL DEFAULT 1,
    `UsefulLifeMonths` INT NOT NULL DEFAULT 0,
    `ResidualPercent` DECIMAL(9,4) NOT NULL DEFAULT 0,
    `FirstMonthRule` INT NOT NULL DEFAULT 1,
    `OnePerUnit` TINYINT(1) NOT NULL DEFAULT 0,   -- a bill line of n units registers n assets
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblFixedAsset` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Kind` TINYINT NOT NULL DEFAULT 1,
    `AssetCode` VARCHAR(50) NULL,
    `Name` VARCHAR(200) NULL,
    `RegionalName` VARCHAR(200) NULL,
    `CategoryId` INT NOT NULL,
    `BranchId` INT NOT NULL,
    `Location` VARCHAR(150) NULL,
    `CustodianId` INT NULL,                       -- TblEmployee
    `SerialNo` VARCHAR(100) NULL,
    `Description` VARCHAR(500) NULL,
    `VendorId` INT NULL,
    `SourceType` INT NOT NULL DEFAULT 1,          -- AssetSourceType: entered, bill, expense, journal voucher, ...
    `SourceBillId` INT NULL,
    `SourceBillDetailId` INT NULL,
    `SourceRefType` VARCHAR(30) NULL,
    `SourceRefTrId` INT NULL,
    `SourceAccId` INT NULL,
    `PurchaseDate` DATE NULL,
    `InServiceDate` DATE NULL,
    `Cost` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ResidualValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DepMethod` INT NOT NULL DEFAULT 1,
    `UsefulLifeMonths` INT NOT NULL DEFAULT 0,
    `FirstMonthRule` INT NOT NULL DEFAULT 1,
    `OpeningAccumDep` DECIMAL(18,4) NOT NULL DEFAULT 0, -- depreciation before it was registered here
    `OpeningAsOfDate` DATE NULL,
    `AcqCreditAccId` INT NULL,                    -- account credited when acquired
    `AccIdAsset` INT NULL,
    `AccIdAccumDep` INT NULL,
    `AccIdDepExpense` INT NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 draft, then running / fully depreciated / disposed
    `DisposalDate` DATE NULL,
    `DisposalAmount` DECIMAL(18,4) NULL,
    `DisposalAccId` INT NULL,
    `DisposalNote` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),
    INDEX `IX_TblFixedAsset_Category` (`CategoryId`),
    INDEX `IX_TblFixedAsset_Branch` (`BranchId`, `Status`),
    INDEX `IX_TblFixedAsset_SourceBillDetail` (`SourceBillDetailId`),
    CONSTRAINT `FK_TblFixedAsset_Category` FOREIGN KEY (`CategoryId`) REFERENCES `TblAssetCategory`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblFixedAsset_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAssetDepreciationRun` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Kind` TINYINT NOT NULL DEFAULT 1,
    `RunMonth` DATE NOT NULL,
    `TotalAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 posted, 2 undone
    `Note` VARCHAR(500) NULL,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblAssetDepreciationRun_Kind` (`Kind`, `Status`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // the depreciation schedule of each asset; RunId is set once a run posts the line
            @"CREATE TABLE IF NOT EXISTS `TblAssetDepreciationLine` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AssetId` INT NOT NULL,
    `RunId` INT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `PeriodStart` DATE NOT NULL,
    `PeriodEnd` DATE NOT NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Accumulated` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BookValue` DECIMAL(18,4) NOT NULL DEFAULT 0,
    INDEX `IX_TblAssetDepreciationLine_Asset` (`AssetId`, `PeriodStart`),
    INDEX `IX_TblAssetDepreciationLine_Run` (`RunId`),
    CONSTRAINT `FK_TblAssetDepreciationLine_Asset` FOREIGN KEY (`AssetId`) REFERENCES `TblFixedAsset`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblAssetDepreciationLine_Run` FOREIGN KEY (`RunId`) REFERENCES `TblAssetDepreciationRun`(`Id`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblAssetAdjustment` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AssetId` INT NOT NULL,
    `AdjType` INT NOT NULL,                       -- AssetAdjustmentType
    `Mode` INT NULL,                              -- AssetCorrectionMode
    `AdjDate` DATE NOT NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `OldCost` DECIMAL(18,4) NULL,
    `NewCost` DECIMAL(18,4) NULL,
    `OldResidual` DECIMAL(18,4) NULL,
    `NewResidual` DECIMAL(18,4) NULL,
    `OldLifeMonths` INT NULL,
    `NewLifeMonths` INT NULL,
    `DepAdjustment` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `OffsetAccId` INT NULL,
    `EffectiveMonth` DATE NULL,
    `Reference` VARCHAR(100) NULL,
    `Note` VARCHAR(500) NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 posted, 2 undone
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblAssetAdjustment_Asset` (`AssetId`, `Status`),
    CONSTRAINT `FK_TblAssetAdjustment_Asset` FOREIGN KEY (`AssetId`) REFERENCES `TblFixedAsset`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- POS setup ----------------------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPosSetting` (
    `Id` INT NOT NULL DEFAULT 1 PRIMARY KEY,      -- one row
    `AllowMenuItemsOnInvoice` TINYINT(1) NOT NULL DEFAULT 0,
    `WalkInCustomerId` INT NULL,
    `EnableTips` TINYINT(1) NOT NULL DEFAULT 0,
    `AccIdTipsPayable` INT NULL,
    `AccIdCash` INT NULL,
    `AccIdShiftTransfer` INT NULL,
    `AccIdCashDifference` INT NULL,
    `VarianceApprovalLimit` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `EnableCashRounding` TINYINT(1) NOT NULL DEFAULT 0,
    `CashRoundingStep` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `PinLockAttempts` INT NOT NULL DEFAULT 5,
    `PinLockMinutes` INT NOT NULL DEFAULT 5,
    `BusinessDayStartHour` INT NOT NULL DEFAULT 0, -- sales before this hour belong to the previous day
    CONSTRAINT `CHK_TblPosSetting_SingletonId` CHECK (`Id` = 1)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosTender` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `TenderType` INT NOT NULL DEFAULT 1,          -- PosTenderType: 1 cash, 2 card, ...
    `AccId` INT NULL,
    `OpensDrawer` TINYINT(1) NOT NULL DEFAULT 0,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosReason` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ReasonType` INT NOT NULL,                    -- PosReasonType: 1 void, 2 cash in, 3 cash out, ...
    `Text` VARCHAR(150) NOT NULL,
    `RegionalText` VARCHAR(150) NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosDiscount` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `DiscountType` INT NOT NULL DEFAULT 1,        -- PosDiscountType: percent or amount
    `Value` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Scope` INT NOT NULL DEFAULT 1,               -- PosDiscountScope: 1 document, 2 items, 3 POS group
    `RequiresApproval` TINYINT(1) NOT NULL DEFAULT 0,
    `ValidFrom` DATE NULL,
    `ValidTo` DATE NULL,
    `TimeFrom` TIME NULL,
    `TimeTo` TIME NULL,
    `DaysOfWeek` INT NOT NULL DEFAULT 127,        -- bit per weekday
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosDiscountTarget` (
    `DiscountId` INT NOT NULL,
    `TargetType` INT NOT NULL,                    -- PosDiscountTargetType: item, POS group, terminal
    `TargetId` INT NOT NULL,
    PRIMARY KEY (`DiscountId`, `TargetType`, `TargetId`),
    CONSTRAINT `FK_TblPosDiscountTarget_Discount` FOREIGN KEY (`DiscountId`) REFERENCES `TblPosDiscount`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosGroup` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosImage` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ImageData` MEDIUMBLOB NOT NULL,              -- at most 1 MB
    `ContentType` VARCHAR(50) NOT NULL,           -- image/jpeg, image/png, image/webp
    `ByteSize` INT NOT NULL DEFAULT 0,
    `CreatedBy` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosPrinter` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BranchId` INT NOT NULL,
    `Name` VARCHAR(60) NOT NULL,
    `ConnectionType` INT NOT NULL DEFAULT 1,      -- PosPrinterConnection: 1 network, 2 Windows queue
    `Address` VARCHAR(200) NOT NULL,
    `PaperWidthMm` INT NOT NULL DEFAULT 80,
    `CanOpenDrawer` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `LastOkAt` DATETIME NULL,
    `LastError` VARCHAR(500) NULL,
    `LastErrorAt` DATETIME NULL,
    CONSTRAINT `FK_TblPosPrinter_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosKitchenStation` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BranchId` INT NOT NULL,
    `Name` VARCHAR(60) NOT NULL,
    `PrinterId` INT NULL,
    `Copies` INT NOT NULL DEFAULT 1,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    CONSTRAINT `FK_TblPosKitchenStation_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // the kitchen station each POS group's orders print at, per branch
            @"CREATE TABLE IF NOT EXISTS `TblPosGroupStation` (
    `BranchId` INT NOT NULL,
    `PosGroupId` INT NOT NULL,
    `StationId` INT NOT NULL,
    PRIMARY KEY (`BranchId`, `PosGroupId`),
    CONSTRAINT `FK_TblPosGroupStation_Group` FOREIGN KEY (`PosGroupId`) REFERENCES `TblPosGroup`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblPosGroupStation_Station` FOREIGN KEY (`StationId`) REFERENCES `TblPosKitchenStation`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosPrintTemplate` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `PrintType` INT NOT NULL,                     -- PosPrintType: receipt, kitchen order, shift report, ...
    `Name` VARCHAR(100) NOT NULL,
    `HtmlContent` MEDIUMTEXT NULL,
    `LogoImage` LONGBLOB NULL,
    `PaperWidthMm` INT NOT NULL DEFAULT 80,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `UserIdModify` INT NULL,
    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- menus and menu items -----------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPosMenu` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `Note` VARCHAR(500) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosMenuCategory` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `MenuId` INT NOT NULL,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `ImagePath` VARCHAR(500) NULL,
    `ImageId` INT NULL,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    INDEX `IX_TblPosMenuCategory_Menu` (`MenuId`),
    CONSTRAINT `FK_TblPosMenuCategory_Menu` FOREIGN KEY (`MenuId`) REFERENCES `TblPosMenu`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosMenuItem` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `CategoryId` INT NOT NULL,
    `ItemId` INT NOT NULL,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsFavourite` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `ImageId` INT NULL,
    INDEX `IX_TblPosMenuItem_Category` (`CategoryId`),
    INDEX `IX_TblPosMenuItem_Item` (`ItemId`),
    CONSTRAINT `FK_TblPosMenuItem_Category` FOREIGN KEY (`CategoryId`) REFERENCES `TblPosMenuCategory`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // a menu's own price for an item; PortionId 0 / UnitId 0 when the item has no portions / units
            @"CREATE TABLE IF NOT EXISTS `TblPosMenuPrice` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `MenuId` INT NOT NULL,
    `ItemId` INT NOT NULL,
    `PortionId` INT NOT NULL DEFAULT 0,
    `UnitId` INT NOT NULL DEFAULT 0,
    `IsHidden` TINYINT(1) NOT NULL DEFAULT 0,
    `Price` DECIMAL(18,4) NULL,                   -- NULL = the item's own price
    INDEX `IX_TblPosMenuPrice_Menu_Item` (`MenuId`, `ItemId`),
    CONSTRAINT `FK_TblPosMenuPrice_Menu` FOREIGN KEY (`MenuId`) REFERENCES `TblPosMenu`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblMenuItemPortion` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ItemId` INT NOT NULL,                        -- the menu item
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `Price` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BarCode` VARCHAR(100) NULL,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    INDEX `IX_TblMenuItemPortion_Item` (`ItemId`),
    CONSTRAINT `FK_TblMenuItemPortion_Item` FOREIGN KEY (`ItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // ingredients used up by one of the portion
            @"CREATE TABLE IF NOT EXISTS `TblMenuItemRecipe` (
    `PortionId` INT NOT NULL,
    `LineNo` INT NOT NULL,
    `IngredientItemId` INT NOT NULL,
    `UnitId` INT NOT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (`PortionId`, `LineNo`),
    INDEX `IX_TblMenuItemRecipe_Ingredient` (`IngredientItemId`),
    CONSTRAINT `FK_TblMenuItemRecipe_Portion` FOREIGN KEY (`PortionId`) REFERENCES `TblMenuItemPortion`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblModifierGroup` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `MinSelect` INT NOT NULL DEFAULT 0,
    `MaxSelect` INT NOT NULL DEFAULT 1,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblModifierGroupOption` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `GroupId` INT NOT NULL,
    `OptionType` INT NOT NULL DEFAULT 1,          -- ModifierOptionType: a menu item (portion) or a note
    `MenuItemId` INT NULL,
    `PortionId` INT NULL,
    `NoteText` VARCHAR(200) NULL,
    `NoteTextRegional` VARCHAR(200) NULL,
    `PriceMode` INT NOT NULL DEFAULT 1,           -- ModifierPriceMode
    `CustomPrice` DECIMAL(18,4) NULL,
    `ReplacesIngredientItemId` INT NULL,          -- recipe ingredient the option takes the place of
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    `SortOrder` INT NOT NULL DEFAULT 0,
    INDEX `IX_TblModifierGroupOption_Group` (`GroupId`),
    INDEX `IX_TblModifierGroupOption_Portion` (`PortionId`),
    CONSTRAINT `FK_TblModifierGroupOption_Group` FOREIGN KEY (`GroupId`) REFERENCES `TblModifierGroup`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblMenuItemPortionModifierGroup` (
    `PortionId` INT NOT NULL,
    `GroupId` INT NOT NULL,
    `SortOrder` INT NOT NULL DEFAULT 0,
    PRIMARY KEY (`PortionId`, `GroupId`),
    INDEX `IX_TblMenuItemPortionModifierGroup_Group` (`GroupId`),
    CONSTRAINT `FK_TblMenuItemPortionModifierGroup_Portion` FOREIGN KEY (`PortionId`) REFERENCES `TblMenuItemPortion`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblMenuItemPortionModifierGroup_Group` FOREIGN KEY (`GroupId`) REFERENCES `TblModifierGroup`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblComboGroup` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ComboItemId` INT NOT NULL,                   -- the combo item
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `MinSelect` INT NOT NULL DEFAULT 1,
    `MaxSelect` INT NOT NULL DEFAULT 1,
    `AllowRepeat` TINYINT(1) NOT NULL DEFAULT 0,
    `SortOrder` INT NOT NULL DEFAULT 0,
    INDEX `IX_TblComboGroup_Item` (`ComboItemId`),
    CONSTRAINT `FK_TblComboGroup_Item` FOREIGN KEY (`ComboItemId`) REFERENCES `TblItem`(`ItemId`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblComboGroupOption` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ComboGroupId` INT NOT NULL,
    `ItemId` INT NOT NULL,
    `PortionId` INT NULL,
    `UnitId` INT NULL,
    `ExtraPrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `IsDefault` TINYINT(1) NOT NULL DEFAULT 0,
    `SortOrder` INT NOT NULL DEFAULT 0,
    INDEX `IX_TblComboGroupOption_Group` (`ComboGroupId`),
    INDEX `IX_TblComboGroupOption_Portion` (`PortionId`),
    CONSTRAINT `FK_TblComboGroupOption_Group` FOREIGN KEY (`ComboGroupId`) REFERENCES `TblComboGroup`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- dining areas and tables --------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPosDiningArea` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BranchId` INT NOT NULL,
    `Name` VARCHAR(60) NOT NULL,
    `RegionalName` VARCHAR(60) NULL,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    CONSTRAINT `FK_TblPosDiningArea_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosTable` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `AreaId` INT NOT NULL,
    `Name` VARCHAR(30) NOT NULL,
    `Seats` INT NOT NULL DEFAULT 0,
    `SortOrder` INT NOT NULL DEFAULT 0,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    INDEX `IX_TblPosTable_Area` (`AreaId`),
    CONSTRAINT `FK_TblPosTable_Area` FOREIGN KEY (`AreaId`) REFERENCES `TblPosDiningArea`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- terminals and devices ----------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPosTerminal` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `Code` VARCHAR(20) NOT NULL,
    `Name` VARCHAR(60) NOT NULL,
    `BranchId` INT NOT NULL,
    `WarehouseId` INT NOT NULL,
    `VchTypeId` INT NOT NULL,                     -- the terminal's own invoice numbering
    `AllowQs` TINYINT(1) NOT NULL DEFAULT 1,      -- quick service
    `AllowTs` TINYINT(1) NOT NULL DEFAULT 0,      -- table service
    `AllowDelivery` TINYINT(1) NOT NULL DEFAULT 0,
    `QsMenuId` INT NULL,
    `TsMenuId` INT NULL,
    `DeliveryMenuId` INT NULL,
    `DefaultMode` INT NOT NULL DEFAULT 1,         -- PosOrderMode
    `CanSettle` TINYINT(1) NOT NULL DEFAULT 1,
    `AccIdCash` INT NULL,
    `ReceiptPrinterId` INT NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    INDEX `IX_TblPosTerminal_Code` (`Code`),
    CONSTRAINT `FK_TblPosTerminal_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_TblPosTerminal_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosTerminalUser` (
    `TerminalId` INT NOT NULL,
    `UserId` INT NOT NULL,
    PRIMARY KEY (`TerminalId`, `UserId`),
    INDEX `IX_TblPosTerminalUser_User` (`UserId`),
    CONSTRAINT `FK_TblPosTerminalUser_Terminal` FOREIGN KEY (`TerminalId`) REFERENCES `TblPosTerminal`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // the terminal's own account for a tender
            @"CREATE TABLE IF NOT EXISTS `TblPosTerminalTender` (
    `TerminalId` INT NOT NULL,
    `TenderId` INT NOT NULL,
    `AccId` INT NULL,
    PRIMARY KEY (`TerminalId`, `TenderId`),
    CONSTRAINT `FK_TblPosTerminalTender_Terminal` FOREIGN KEY (`TerminalId`) REFERENCES `TblPosTerminal`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblPosTerminalTender_Tender` FOREIGN KEY (`TenderId`) REFERENCES `TblPosTender`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // the template and copies the terminal prints each print type with
            @"CREATE TABLE IF NOT EXISTS `TblPosTerminalPrint` (
    `TerminalId` INT NOT NULL,
    `PrintType` INT NOT NULL,
    `TemplateId` INT NULL,
    `Copies` INT NOT NULL DEFAULT 1,
    PRIMARY KEY (`TerminalId`, `PrintType`),
    INDEX `IX_TblPosTerminalPrint_Template` (`TemplateId`),
    CONSTRAINT `FK_TblPosTerminalPrint_Terminal` FOREIGN KEY (`TerminalId`) REFERENCES `TblPosTerminal`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // a paired till or print agent; the token itself is never stored
            @"CREATE TABLE IF NOT EXISTS `TblPosDevice` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `DeviceKind` INT NOT NULL,                    -- PosDeviceKind: till, print agent, counter app
    `TerminalId` INT NULL,
    `BranchId` INT NOT NULL,
    `DeviceName` VARCHAR(100) NULL,
    `TokenHash` VARCHAR(128) NOT NULL,
    `AppVersion` VARCHAR(50) NULL,
    `PairedByUserId` INT NULL,
    `PairedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    `LastSeenAt` DATETIME NULL,
    `RevokedAt` DATETIME NULL,
    `RevokedByUserId` INT NULL,
    INDEX `IX_TblPosDevice_Token` (`TokenHash`),
    INDEX `IX_TblPosDevice_Terminal` (`TerminalId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // wrong PINs per user and device, and the lock they lead to
            @"CREATE TABLE IF NOT EXISTS `TblPosPinAttempt` (
    `UserId` INT NOT NULL,
    `DeviceId` INT NOT NULL,
    `FailedCount` INT NOT NULL DEFAULT 0,
    `LockedUntil` DATETIME NULL,                  -- UTC
    PRIMARY KEY (`UserId`, `DeviceId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- shifts, orders and payments ----------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblPosShift` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `UserId` INT NOT NULL,
    `BranchId` INT NOT NULL,
    `OpenedAt` DATETIME NOT NULL,
    `OpenedOnTerminalId` INT NULL,
    `OpeningFloat` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 open, 2 closed
    `ClosedAt` DATETIME NULL,
    `ClosedOnTerminalId` INT NULL,
    `CashExpected` DECIMAL(18,4) NULL,
    `CashCounted` DECIMAL(18,4) NULL,
    `CashVariance` DECIMAL(18,4) NULL,
    `DenominationJson` TEXT NULL,                 -- the count by note and coin
    `VarianceApprovedBy` INT NULL,
    `Note` VARCHAR(500) NULL,
    INDEX `IX_TblPosShift_User` (`UserId`, `Status`),
    INDEX `IX_TblPosShift_Branch` (`BranchId`, `OpenedAt`),
    CONSTRAINT `FK_TblPosShift_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosCashMovement` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `ShiftId` INT NOT NULL,
    `TerminalId` INT NULL,
    `MovementType` INT NOT NULL,                  -- 1 in, 2 out
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ContraAccId` INT NULL,
    `ReasonId` INT NULL,
    `Note` VARCHAR(500) NULL,
    `UserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblPosCashMovement_Shift` (`ShiftId`),
    INDEX `IX_TblPosCashMovement_CreatedAt` (`CreatedAt`),
    CONSTRAINT `FK_TblPosCashMovement_Shift` FOREIGN KEY (`ShiftId`) REFERENCES `TblPosShift`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosOrder` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BranchId` INT NOT NULL,
    `TerminalId` INT NULL,
    `BusinessDate` DATE NOT NULL,
    `OrderNo` INT NOT NULL,                       -- per branch and business date
    `OrderType` INT NOT NULL DEFAULT 1,           -- PosOrderMode: quick service, table, delivery
    `ServiceType` INT NOT NULL DEFAULT 1,         -- PosServiceType: dine in, take away, ...
    `TableId` INT NULL,
    `Guests` INT NOT NULL DEFAULT 0,
    `CustomerId` INT NULL,
    `WaiterUserId` INT NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- PosOrderStatus: open, sent, settled, voided, merged
    `Note` VARCHAR(500) NULL,
    `DeliveryPhone` VARCHAR(30) NULL,
    `DeliveryAddress` VARCHAR(500) NULL,
    `DeliveryStatus` INT NULL,                    -- PosDeliveryStatus
    `MergedIntoOrderId` INT NULL,
    `VoidReason` VARCHAR(500) NULL,
    `LockedByUserId` INT NULL,                    -- the till editing it
    `LockedByDeviceId` INT NULL,
    `LockedAt` DATETIME NULL,
    `RowVersion` INT NOT NULL DEFAULT 0,          -- raised on every change, so a stale screen is caught
    `SettledAt` DATETIME NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblPosOrder_Branch` (`BranchId`, `BusinessDate`, `Status`),
    INDEX `IX_TblPosOrder_Table` (`TableId`, `Status`),
    INDEX `IX_TblPosOrder_Terminal` (`TerminalId`),
    CONSTRAINT `FK_TblPosOrder_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // one row per priced line; modifiers and combo choices hang off their main line by ParentLineId
            @"CREATE TABLE IF NOT EXISTS `TblPosOrderLine` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `OrderId` INT NOT NULL,
    `LineNo` INT NOT NULL DEFAULT 0,
    `ParentLineId` INT NULL,
    `LineKind` TINYINT NOT NULL DEFAULT 1,        -- PosLineKind: item, modifier, note, combo choice
    `ItemId` INT NULL,
    `ItemName` VARCHAR(250) NULL,
    `ItemNameAlt` VARCHAR(250) NULL,
    `IsCombo` TINYINT NOT NULL DEFAULT 0,
    `ParentButtonId` INT NULL,
    `PortionId` INT NULL,
    `UnitId` INT NULL,
    `Qty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `BaseQty` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Price` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `UnitPrice` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `LineTotal` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `DiscountAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `NetAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ModifierOptionId` INT NULL,
    `ComboOptionId` INT NULL,
    `NoteText` VARCHAR(200) NULL,
    `CheckNo` INT NOT NULL DEFAULT 1,             -- split bill check
    `KotRound` INT NOT NULL DEFAULT 0,            -- 0 = not sent to the kitchen yet
    `SentAt` DATETIME NULL,
    `KitchenStatus` INT NOT NULL DEFAULT 0,
    `KitchenRouteId` INT NULL,
    `KitchenFirstSentAt` DATETIME NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 active, 2 voided
    `VoidReasonId` INT NULL,
    `VoidApprovedBy` INT NULL,
    `VoidedAt` DATETIME NULL,
    `WasteUsageId` INT NULL,                      -- the inventory usage that wrote off a voided line
    `AddedByUserId` INT NULL,
    `CreatedByUserId` INT NULL,
    INDEX `IX_TblPosOrderLine_Order` (`OrderId`, `LineNo`),
    INDEX `IX_TblPosOrderLine_Parent` (`ParentLineId`),
    INDEX `IX_TblPosOrderLine_VoidedAt` (`VoidedAt`),
    CONSTRAINT `FK_TblPosOrderLine_Order` FOREIGN KEY (`OrderId`) REFERENCES `TblPosOrder`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosOrderDiscount` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `OrderId` INT NOT NULL,
    `DiscountId` INT NOT NULL,
    `Sequence` INT NOT NULL DEFAULT 0,            -- discounts apply one after the other
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ApprovedBy` INT NULL,
    `AppliedByUserId` INT NULL,
    INDEX `IX_TblPosOrderDiscount_Order` (`OrderId`),
    CONSTRAINT `FK_TblPosOrderDiscount_Order` FOREIGN KEY (`OrderId`) REFERENCES `TblPosOrder`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblPosOrderDiscount_Discount` FOREIGN KEY (`DiscountId`) REFERENCES `TblPosDiscount`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosPayment` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `InvoiceId` INT NULL,
    `CreditNoteId` INT NULL,                      -- refunds
    `OrderId` INT NULL,
    `ShiftId` INT NULL,
    `TerminalId` INT NULL,
    `TenderId` INT NULL,
    `AccId` INT NULL,
    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `Tendered` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `ChangeGiven` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `TipAmount` DECIMAL(18,4) NOT NULL DEFAULT 0,
    `RefNo` VARCHAR(100) NULL,
    `UserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblPosPayment_Invoice` (`InvoiceId`),
    INDEX `IX_TblPosPayment_Order` (`OrderId`),
    INDEX `IX_TblPosPayment_Shift` (`ShiftId`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblPosPrintJob` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `BranchId` INT NOT NULL,
    `PrinterId` INT NOT NULL,
    `TerminalId` INT NULL,
    `StationId` INT NULL,
    `PrintType` INT NOT NULL,
    `TemplateId` INT NULL,
    `RefType` VARCHAR(50) NOT NULL,               -- Invoice, PosOrder, PosShift, CreditNote, ...
    `RefId` INT NOT NULL,
    `KotRound` INT NULL,
    `Copies` INT NOT NULL DEFAULT 1,
    `OpenDrawer` TINYINT(1) NOT NULL DEFAULT 0,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 queued, 2 claimed, 3 printed, 4 failed
    `Attempts` INT NOT NULL DEFAULT 0,
    `ClaimedAt` DATETIME NULL,
    `ClaimedByDeviceId` INT NULL,
    `PrintedAt` DATETIME NULL,
    `ErrorText` VARCHAR(500) NULL,
    `CreatedByUserId` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblPosPrintJob_Queue` (`BranchId`, `Status`, `CreatedAt`),
    INDEX `IX_TblPosPrintJob_Printer` (`PrinterId`, `Status`),
    CONSTRAINT `FK_TblPosPrintJob_Printer` FOREIGN KEY (`PrinterId`) REFERENCES `TblPosPrinter`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

            // ---- van sales ----------------------------------------------------------------
            @"CREATE TABLE IF NOT EXISTS `TblRoute` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RouteCode` VARCHAR(30) NULL,
    `RouteName` VARCHAR(150) NULL,
    `BranchId` INT NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP()
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblRouteCustomer` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `RouteId` INT NOT NULL,
    `CustomerId` INT NOT NULL,
    `VisitOrder` INT NOT NULL DEFAULT 0,
    UNIQUE KEY `UQ_TblRouteCustomer_Route_Customer` (`RouteId`, `CustomerId`),
    INDEX `IX_TblRouteCustomer_Customer` (`CustomerId`),
    CONSTRAINT `FK_TblRouteCustomer_Route` FOREIGN KEY (`RouteId`) REFERENCES `TblRoute`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblRouteCustomer_Customer` FOREIGN KEY (`CustomerId`) REFERENCES `TblClient`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVan` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VanCode` VARCHAR(30) NULL,
    `VanName` VARCHAR(150) NULL,
    `VehiclePlateNo` VARCHAR(30) NULL,
    `DriverUserId` INT NULL,
    `WarehouseId` INT NULL,                       -- the van's own stock
    `RouteId` INT NULL,
    `BranchId` INT NULL,
    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
    `UserIdAdd` INT NULL,
    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),
    INDEX `IX_TblVan_Driver` (`DriverUserId`),
    CONSTRAINT `FK_TblVan_Warehouse` FOREIGN KEY (`WarehouseId`) REFERENCES `TblWarehouse`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            @"CREATE TABLE IF NOT EXISTS `TblVanDaySession` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VanId` INT NOT NULL,
    `BusinessDate` DATE NOT NULL,
    `Status` INT NOT NULL DEFAULT 1,              -- 1 open, 2 closed
    `OpenedAt` DATETIME NOT NULL,
    `OpenedByUserId` INT NULL,
    `OpenLat` DECIMAL(10,7) NULL,
    `OpenLng` DECIMAL(10,7) NULL,
    `OpenAccuracy` DECIMAL(10,2) NULL,            -- metres
    `ClosedAt` DATETIME NULL,
    `ClosedByUserId` INT NULL,
    `CloseLat` DECIMAL(10,7) NULL,
    `CloseLng` DECIMAL(10,7) NULL,
    `CloseAccuracy` DECIMAL(10,2) NULL,
    `CashExpected` DECIMAL(18,4) NULL,
    `CashCollected` DECIMAL(18,4) NULL,
    `CashVariance` DECIMAL(18,4) NULL,
    `Note` VARCHAR(500) NULL,
    `ReopenCount` INT NOT NULL DEFAULT 0,
    `LastReopenReason` VARCHAR(500) NULL,
    `LastReopenedByUserId` INT NULL,
    `LastReopenedAt` DATETIME NULL,
    `OpenVanId` INT AS (CASE WHEN `Status` = 1 THEN `VanId` END) PERSISTENT,   -- one open day per van
    UNIQUE KEY `UQ_TblVanDaySession_OpenVan` (`OpenVanId`),
    INDEX `IX_TblVanDaySession_Van` (`VanId`, `Status`),
    INDEX `IX_TblVanDaySession_Date` (`VanId`, `BusinessDate`),
    CONSTRAINT `FK_TblVanDaySession_Van` FOREIGN KEY (`VanId`) REFERENCES `TblVan`(`Id`) ON DELETE RESTRICT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            // GPS points sent by the driver's phone during an open day
            @"CREATE TABLE IF NOT EXISTS `TblVanLocation` (
    `Id` INT AUTO_INCREMENT PRIMARY KEY,
    `VanId` INT NOT NULL,
    `VanDaySessionId` INT NULL,
    `UserId` INT NULL,
    `RecordedAt` DATETIME NOT NULL,               -- UTC, from the phone
    `Lat` DECIMAL(10,7) NOT NULL,
    `Lng` DECIMAL(10,7) NOT NULL,
    `Accuracy` DECIMAL(10,2) NULL,                -- metres
    `Speed` DECIMAL(10,2) NULL,                   -- metres per second
    `Heading` DECIMAL(6,2) NULL,                  -- degrees
    INDEX `IX_TblVanLocation_Session` (`VanDaySessionId`, `RecordedAt`),
    INDEX `IX_TblVanLocation_Van` (`VanId`, `RecordedAt`),
    CONSTRAINT `FK_TblVanLocation_Van` FOREIGN KEY (`VanId`) REFERENCES `TblVan`(`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_TblVanLocation_Session` FOREIGN KEY (`VanDaySessionId`) REFERENCES `TblVanDaySession`(`Id`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
        };

        // Only a Closed connection is opened here, and an open one is used as it is. The method
        // never closes the connection, so the caller still owns it. The foreign key setting below
        // belongs to this one connection's session, which is why it is read, changed and restored
        // on the same cn.
        if (cn.State == ConnectionState.Closed) cn.Open();
        // @@FOREIGN_KEY_CHECKS is this session's value, 1 when checks are on and 0 when they are
        // off. Saving it lets the finally block put back exactly what the caller had. A caller
        // that had already turned checks off gets 0 back, so checks are not switched on under it.
        int foreignKeyChecks = await cn.ExecuteScalarAsync<int>("SELECT @@FOREIGN_KEY_CHECKS;");
        // With checks off, a CREATE TABLE may declare a foreign key to a table that does not exist
        // yet. TblStockLedger names TblWarehouse and TblRouteCustomer names TblClient, and neither
        // is created in this list, so with checks on those statements would fail wherever the core
        // tables were still missing. The setting is session-scoped, so other connections keep
        // enforcing their keys while this runs.
        await cn.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0;");
        // The try covers only the statements. If reading or setting the variable fails, nothing
        // has changed yet and there is nothing to restore.
        try
        {
            // Statements run in array order, one round trip each. If one fails, the exception
            // leaves the loop and the rest are skipped. Tables already created stay, because MySQL
            // does not roll back CREATE TABLE. Thanks to IF NOT EXISTS, a later run creates the
            // missing tables and passes over the rest.
            foreach (string statement in statements)
            {
                // commandTimeout is in seconds, so each statement may take up to 180 of them. No
                // transaction is passed, and in MySQL each CREATE TABLE commits implicitly, so a
                // transaction already open on cn would be committed by the first statement. An
                // existing table is skipped without its columns being compared, so a column added
                // to one of these strings reaches only databases where that table is new.
                await cn.ExecuteAsync(statement, commandTimeout: 180);
            }
        }
        finally
        {
            // This runs whether the loop finished or threw, and puts back the saved value, which
            // is an int and so always a plain number such as 0 or 1. Without it, the connection
            // would go on running later commands, including inserts, with no foreign key checks.
            // If this restore itself throws, its exception replaces any exception from the loop.
            await cn.ExecuteAsync($"SET FOREIGN_KEY_CHECKS = {foreignKeyChecks};");
        }
    }
}
