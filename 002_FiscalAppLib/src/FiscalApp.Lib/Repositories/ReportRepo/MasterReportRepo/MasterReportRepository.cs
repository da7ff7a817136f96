/*
 * Builds read-only master-data reports. Each public method composes SQL text from shared WHERE
 * fragments, stores it in the inherited SqlQuery, and runs it through GetDataListAsync with an
 * anonymous parameter object. Params and WarehouseParams turn unset filter values into NULL so the
 * optional conditions drop out. The BOM queries put the item_cost CTE in front of the shared BOM
 * FROM clause, because that clause joins the CTE and the WITH must lead the statement. The account
 * reports load the whole account tree into memory, order it and roll up balances. The chart then
 * filters that list, and the setup check derives issues from it, including account columns found
 * through the database catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.ReportModels;


namespace FiscalApp.Lib.Repositories.ReportRepo.MasterReportRepo
{
    // Repository for the Master Data report suite. It is strictly read-only: items, item units and prices, price lists,
    // customers / suppliers, BOMs, warehouses and branch rights, and the chart of accounts, each with their data issues.
    // Item, client and BOM options (@TypeId/@CatId/@SubCatId, @IsActive, client group, price list, item, BOM type) are applied
    // only when set. The warehouse reports additionally get a BranchIds list, which always limits the rows.
    //
    // Conventions:
    //   - Base quantities are Qty * Pack, Pack = 1 when the item has no TblItemUnit row for the unit.
    //   - Bit columns are compared with "= 1" / "= 0".
    public class MasterReportRepository : MasterBase, IMasterReportRepository
    {
        /// <summary>
        /// Only forwards the tenant context to MasterBase; this class keeps no state of its own
        /// beyond what it inherits.
        /// </summary>
        public MasterReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

        // ----- Item master lists (ItemReports: Item List / Item Prices / Price List Prices) ----------------------------

        // Shared WHERE of the item reports.
        private const string ItemFilter = @"
(@TypeId IS NULL OR i.`TypeId` = @TypeId)
  AND (@CatId IS NULL OR i.`CatId` = @CatId)
  AND (@SubCatId IS NULL OR i.`SubCatId` = @SubCatId)
  AND (@IsActive IS NULL OR i.`IsActive` = @IsActive)";

        // Unit cost per item: the weighted average cost of the item's stock ledger entries with StockStatus = 1 (inward rows
        // count positive, outward rows negative), when the resulting quantity is above zero; otherwise TblItem.ItemCost.
        private const string ItemCostCte = @"
WITH item_cost AS (
    SELECT i.`ItemId`, COALESCE(s.`AvgCost`, i.`ItemCost`) AS UnitCost
    FROM `TblItem` i
    LEFT JOIN (
        SELECT sl.`ItemId`,
               SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END * COALESCE(sl.`UnitCost`, 0))
                 / SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END) AS AvgCost
        FROM `TblStockLedger` sl
        WHERE sl.`StockStatus` = 1
        GROUP BY sl.`ItemId`
        HAVING SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END) > 0
    ) s ON s.`ItemId` = i.`ItemId`
)";

        /// <summary>
        /// TypeCode has no NULL branch, so a client query always needs a type code. Without one the
        /// parameter is NULL, and `= NULL` matches no row in SQL.
        /// </summary>
        private const string ClientFilter = @"
c.`TypeCode` = @TypeCode
  AND (@IsActive IS NULL OR c.`IsActive` = @IsActive)
  AND (@GroupId IS NULL OR c.`ClientGroupId` = @GroupId)";

        /// <summary>
        /// BranchIds is expanded by Dapper into an IN list and is never optional. BranchId then
        /// narrows the rows to one branch, and IsActive filters only when set.
        /// </summary>
        private const string WarehouseFilter = @"
w.`BranchId` IN @BranchIds
  AND (@BranchId IS NULL OR w.`BranchId` = @BranchId)
  AND (@IsActive IS NULL OR w.`IsActive` = @IsActive)";

        private static object Params(MasterReportFilter f, char? typeCode = null) => new
        {
            TypeId = f.ItemTypeId is > 0 ? f.ItemTypeId : null,
            CatId = f.CategoryId is > 0 ? f.CategoryId : null,
            SubCatId = f.SubCategoryId is > 0 ? f.SubCategoryId : null,
            IsActive = f.IsActive is { } a ? (a ? 1 : 0) : (int?)null,
            GroupId = f.ClientGroupId is > 0 ? f.ClientGroupId : null,
            PriceListId = f.PriceListId is > 0 ? f.PriceListId : null,
            ItemId = f.ItemId is > 0 ? f.ItemId : null,
            BOMType = f.BOMType is > 0 ? f.BOMType : null,
            TypeCode = typeCode?.ToString()
        };

        // Pack of a unit for an item; 1 when the item has no TblItemUnit row for that unit.
        private static string PackOf(string itemIdColumn, string unitIdColumn)
            => $"COALESCE((SELECT MAX(iu.`Pack`) FROM `TblItemUnit` iu WHERE iu.`ItemId` = {itemIdColumn} AND iu.`UnitId` = {unitIdColumn}), 1)";

        /// <summary>
        /// All lookups are LEFT JOINs, so an item whose type, category, base unit or tax template
        /// row is missing is still listed, with nulls in those columns.
        /// </summary>
        public async Task<List<ItemListRow>> GetItemListAsync(MasterReportFilter filter)
        {
            // UnitCount is 0 for items with no TblItemUnit rows. IsBatchTracked is a MySQL
            // comparison, yielding 1 or 0. Sorting by ItemId after the name keeps items with the
            // same name in a fixed order.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`RegionalName`, i.`ItemPartNumber`, i.`BarCode`,
       it.`TypeName`, ic.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
       (SELECT COUNT(*) FROM `TblItemUnit` iu WHERE iu.`ItemId` = i.`ItemId`) AS UnitCount,
       (i.`TrackingMethod` = 2) AS IsBatchTracked,
       i.`ItemCost`, i.`BaseSellPrice`, i.`ReorderLevel`, i.`RackPosition`,
       st.`Name` AS SalesTaxName, pt.`Name` AS PurchaseTaxName,
       i.`IsActive`, i.`CreatedAt`
FROM `TblItem` i
LEFT JOIN `TblItemType` it ON it.`Id` = i.`TypeId`
LEFT JOIN `TblItemCategory` ic ON ic.`Id` = i.`CatId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN `TblTaxTemplate` st ON st.`Id` = i.`DefSalesTaxId`
LEFT JOIN `TblTaxTemplate` pt ON pt.`Id` = i.`DefPurchaseTaxId`
WHERE " + ItemFilter + @"
ORDER BY i.`ItemName`, i.`ItemId`;";
            // No type code is passed; the item filter does not use one.
            return (await GetDataListAsync<ItemListRow>(SqlQuery, Params(filter))).ToList();
        }

        /// <summary>
        /// The second UNION ALL branch fakes a base-unit row for items that have no unit rows: pack
        /// 1 and all three flags set to 1, with price and barcode taken from TblItem. ItemFilter is
        /// repeated because each SELECT of the union has its own WHERE. The final ORDER BY applies
        /// to the whole union, so it names output columns; Pack puts the smallest pack first within
        /// each item.
        /// </summary>
        public async Task<List<ItemUnitPriceRow>> GetItemUnitsAsync(MasterReportFilter filter)
        {
            // One row per TblItemUnit row of the item. An item without any TblItemUnit rows is shown once with its base unit
            // and prices from TblItem.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, ic.`Name` AS CategoryName, u.`Code` AS UnitCode, iu.`Pack`, bu.`Code` AS BaseUnitCode,
       iu.`BaseSellPrice` AS SellPrice, iu.`BarCode`, iu.`IsBase`, iu.`IsDefaultSales`, iu.`IsDefaultPurchase`
FROM `TblItemUnit` iu
INNER JOIN `TblItem` i ON i.`ItemId` = iu.`ItemId`
LEFT JOIN `TblItemCategory` ic ON ic.`Id` = i.`CatId`
LEFT JOIN `TblUnits` u ON u.`Id` = iu.`UnitId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
WHERE " + ItemFilter + @"
UNION ALL
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, ic.`Name`, bu.`Code`, 1, bu.`Code`,
       i.`BaseSellPrice`, i.`BarCode`, 1, 1, 1
FROM `TblItem` i
LEFT JOIN `TblItemCategory` ic ON ic.`Id` = i.`CatId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
WHERE " + ItemFilter + @"
  AND NOT EXISTS (SELECT 1 FROM `TblItemUnit` x WHERE x.`ItemId` = i.`ItemId`)
ORDER BY ItemName, ItemId, Pack;";
            return (await GetDataListAsync<ItemUnitPriceRow>(SqlQuery, Params(filter))).ToList();
        }

        /// <summary>
        /// StandardPrice comes from the item's unit row when one exists for the price-list unit,
        /// otherwise from TblItem. Example: standard price 40 with PercentValue 90 gives ROUND(40 *
        /// 90 / 100, 2) = 36.00. The INNER joins drop detail lines whose price list or item row is
        /// missing. PriceListId filters only when set.
        /// </summary>
        public async Task<List<PriceListPriceRow>> GetPriceListPricesAsync(MasterReportFilter filter)
        {
            // Mode 1 uses ManualPrice; any other mode takes PercentValue percent of the item's standard rate.
            SqlQuery = @"
SELECT i.`ItemId`, pm.`PriceListName`, i.`ItemCode`, i.`ItemName`, ic.`Name` AS CategoryName, u.`Code` AS UnitCode,
       COALESCE(iu.`BaseSellPrice`, i.`BaseSellPrice`) AS StandardPrice,
       pd.`Mode`, pd.`PercentValue`,
       CASE WHEN pd.`Mode` = 1 THEN pd.`ManualPrice`
            ELSE ROUND(COALESCE(iu.`BaseSellPrice`, i.`BaseSellPrice`) * pd.`PercentValue` / 100, 2) END AS ListPrice,
       pm.`IsActive` AS PriceListActive
FROM `TblPriceListDtl` pd
INNER JOIN `TblPriceListMas` pm ON pm.`Id` = pd.`PriceListId`
INNER JOIN `TblItem` i ON i.`ItemId` = pd.`ItemId`
LEFT JOIN `TblItemCategory` ic ON ic.`Id` = i.`CatId`
LEFT JOIN `TblUnits` u ON u.`Id` = pd.`UnitId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = pd.`ItemId` AND iu.`UnitId` = pd.`UnitId`
WHERE " + ItemFilter + @"
  AND (@PriceListId IS NULL OR pd.`PriceListId` = @PriceListId)
ORDER BY pm.`PriceListName`, i.`ItemName`, i.`ItemId`, u.`Code`;";
            return (await GetDataListAsync<PriceListPriceRow>(SqlQuery, Params(filter))).ToList();
        }

        // ----- Item data quality (ItemReports: Item Data) ---------------------------------------------------------------
        // Read-only list of item problems: missing account codes, no sell price, no cost, assembly items without an active
        // production BOM, and barcodes (TblItem.BarCode or TblItemUnit.BarCode) that are used by more than one item.
        public async Task<List<MasterDataIssueRow>> GetItemIssuesAsync(MasterReportFilter filter)
        {
            // Each branch of x yields one row per issue, so an item can appear several times, or
            // not at all through the INNER JOIN. Barcodes are gathered with UNION, which removes
            // duplicates, and flagged when more than one distinct item uses them. For example,
            // barcode X on item 5 and on a unit of item 7 flags both items, while X on item 5 and
            // its own unit flags nothing. ItemFilter limits only the listed item: the duplicate
            // check still sees every item. Ordering by the Severity text puts 'Error' before
            // 'Warning'.
            SqlQuery = @"
SELECT i.`ItemId` AS Id, i.`ItemCode` AS Code, i.`ItemName` AS Name, ic.`Name` AS `Group`, x.`Issue`, x.`Severity`
FROM `TblItem` i
LEFT JOIN `TblItemCategory` ic ON ic.`Id` = i.`CatId`
INNER JOIN (
    SELECT `ItemId`, 'No income account' AS Issue, 'Error' AS Severity FROM `TblItem` WHERE `AccIdIncome` IS NULL
    UNION ALL
    SELECT `ItemId`, 'No inventory (asset) account', 'Error' FROM `TblItem` WHERE `TypeId` IN (2, 3) AND `AccIdAsset` IS NULL
    UNION ALL
    SELECT `ItemId`, 'No cost of sales account', 'Error' FROM `TblItem` WHERE `TypeId` IN (2, 3) AND `AccIdCogs` IS NULL
    UNION ALL
    SELECT `ItemId`, 'Sell price is zero', 'Warning' FROM `TblItem` WHERE `BaseSellPrice` = 0
    UNION ALL
    SELECT t.`ItemId`, 'No cost: item cost is zero and no stock has been received with a cost', 'Warning'
    FROM `TblItem` t
    WHERE t.`TypeId` IN (2, 3) AND t.`ItemCost` = 0
      AND NOT EXISTS (SELECT 1 FROM `TblStockLedger` sl WHERE sl.`ItemId` = t.`ItemId` AND sl.`UnitCost` > 0)
    UNION ALL
    SELECT t.`ItemId`, 'Assembly item without an active production BOM', 'Warning'
    FROM `TblItem` t
    WHERE t.`TypeId` = 3
      AND NOT EXISTS (SELECT 1 FROM `TblBOMMaster` b WHERE b.`ItemToProduceId` = t.`ItemId` AND b.`IsActive` = 1 AND b.`BOMType` = 1)
    UNION ALL
    SELECT bc.`ItemId`, CONCAT('Barcode ', bc.`BarCode`, ' is also used by another item'), 'Warning'
    FROM (SELECT `ItemId`, `BarCode` FROM `TblItem` WHERE `BarCode` IS NOT NULL AND `BarCode` <> ''
          UNION
          SELECT `ItemId`, `BarCode` FROM `TblItemUnit` WHERE `BarCode` IS NOT NULL AND `BarCode` <> '') bc
    WHERE bc.`BarCode` IN (
        SELECT b.`BarCode` FROM (
            SELECT `ItemId`, `BarCode` FROM `TblItem` WHERE `BarCode` IS NOT NULL AND `BarCode` <> ''
            UNION
            SELECT `ItemId`, `BarCode` FROM `TblItemUnit` WHERE `BarCode` IS NOT NULL AND `BarCode` <> '') b
        GROUP BY b.`BarCode` HAVING COUNT(DISTINCT b.`ItemId`) > 1)
) x ON x.`ItemId` = i.`ItemId`
WHERE " + ItemFilter + @"
ORDER BY x.`Severity`, i.`ItemName`, i.`ItemId`, x.`Issue`;";
            return (await GetDataListAsync<MasterDataIssueRow>(SqlQuery, Params(filter))).ToList();
        }

        // ----- Customers / Suppliers (ClientReports: Customer List, Supplier List) and client data (Client Data) ---------
        // TblClient holds both; TypeCode separates the two.
        public async Task<List<ClientListRow>> GetClientListAsync(char typeCode, MasterReportFilter filter)
        {
            // ClientFilter picks one TypeCode, so customers and suppliers are never mixed. All
            // lookups are LEFT JOINs, so a client with a missing city, currency, term, price list
            // or salesman still appears.
            SqlQuery = @"
SELECT c.`Id`, c.`ClientCode`, c.`ClientName`, c.`RegionalName`, g.`Name` AS GroupName, c.`ContactPerson`, c.`PhoneNo`, c.`Email`,
       c.`VatRegNo`, ci.`Name` AS CityName, co.`Name` AS CountryName, cur.`Code` AS CurrencyCode,
       pt.`NAME` AS PaymentTermName, pl.`PriceListName`, e.`Name` AS SalesmanName,
       c.`CreditLimit`, c.`AllowCreditInvoice`, c.`IsActive`, c.`CreatedAt`
FROM `TblClient` c
LEFT JOIN `TblClientGroup` g ON g.`Id` = c.`ClientGroupId`
LEFT JOIN `TblCities` ci ON ci.`Id` = c.`CityId`
LEFT JOIN `TblCountries` co ON co.`Id` = c.`CountryId`
LEFT JOIN `TblCurrency` cur ON cur.`Id` = c.`CurrencyId`
LEFT JOIN `TblPaymentTerm` pt ON pt.`ID` = c.`DefaultPayTermId`
LEFT JOIN `TblPriceListMas` pl ON pl.`Id` = c.`PriceListId`
LEFT JOIN `TblEmployee` e ON e.`Id` = c.`DefaultSalesManId`
WHERE " + ClientFilter + @"
ORDER BY c.`ClientName`, c.`Id`;";
            // The char type code is passed as a one-character string for @TypeCode.
            return (await GetDataListAsync<ClientListRow>(SqlQuery, Params(filter, typeCode))).ToList();
        }

        public async Task<List<MasterDataIssueRow>> GetClientIssuesAsync(char typeCode, MasterReportFilter filter)
        {
            // A value that is NULL, empty or only spaces counts as missing, through
            // COALESCE(TRIM(x), ''). The VAT and name checks self-join clients of the same type
            // and yield one row per other match. For example, three clients sharing a VAT number
            // give each client two rows. The matched client b is not limited by ClientFilter, so
            // it may be inactive or in another group.
            SqlQuery = @"
SELECT c.`Id`, c.`ClientCode` AS Code, c.`ClientName` AS Name, g.`Name` AS `Group`, x.`Issue`, x.`Severity`
FROM `TblClient` c
LEFT JOIN `TblClientGroup` g ON g.`Id` = c.`ClientGroupId`
INNER JOIN (
    SELECT `Id`, 'Taxable but no VAT number' AS Issue, 'Warning' AS Severity FROM `TblClient`
    WHERE `TypeCode` = @TypeCode AND `IsTaxable` = 1 AND COALESCE(TRIM(`VatRegNo`), '') = ''
    UNION ALL
    SELECT `Id`, 'No phone number', 'Warning' FROM `TblClient` WHERE `TypeCode` = @TypeCode AND COALESCE(TRIM(`PhoneNo`), '') = ''
    UNION ALL
    SELECT `Id`, 'No email', 'Warning' FROM `TblClient` WHERE `TypeCode` = @TypeCode AND COALESCE(TRIM(`Email`), '') = ''
    UNION ALL
    SELECT `Id`, 'No billing address', 'Warning' FROM `TblClient` WHERE `TypeCode` = @TypeCode AND COALESCE(TRIM(`BillAddress`), '') = ''
    UNION ALL
    SELECT a.`Id`, CONCAT('VAT number ', a.`VatRegNo`, ' is also used by ', b.`ClientName`), 'Warning'
    FROM `TblClient` a
    INNER JOIN `TblClient` b ON b.`TypeCode` = a.`TypeCode` AND b.`Id` <> a.`Id` AND TRIM(b.`VatRegNo`) = TRIM(a.`VatRegNo`)
    WHERE a.`TypeCode` = @TypeCode AND COALESCE(TRIM(a.`VatRegNo`), '') <> ''
    UNION ALL
    SELECT a.`Id`, CONCAT('Same name as ', b.`ClientCode`), 'Warning'
    FROM `TblClient` a
    INNER JOIN `TblClient` b ON b.`TypeCode` = a.`TypeCode` AND b.`Id` <> a.`Id` AND TRIM(b.`ClientName`) = TRIM(a.`ClientName`)
    WHERE a.`TypeCode` = @TypeCode
) x ON x.`Id` = c.`Id`
WHERE " + ClientFilter + @"
ORDER BY c.`ClientName`, c.`Id`, x.`Issue`;";
            // Both the inner issue branches and the outer ClientFilter read @TypeCode.
            return (await GetDataListAsync<MasterDataIssueRow>(SqlQuery, Params(filter, typeCode))).ToList();
        }

        // ----- BOMs (BOMReports: BOMs, BOM Components) ------------------------------------------------------------------
        // A detail line consumes a sub-BOM when TblBOMDetail.SourceType = 2; then the component item is the product of the
        // referenced BOM master.
        private static string BOMLinesFrom => @"
FROM `TblBOMMaster` m
LEFT JOIN `TblBOMDetail` d ON d.`BOMId` = m.`Id`
LEFT JOIN `TblBOMMaster` rb ON rb.`Id` = d.`ReferencedBOMId`
LEFT JOIN `TblItem` ci ON ci.`ItemId` = CASE WHEN d.`SourceType` = 2 THEN rb.`ItemToProduceId` ELSE d.`RowItemId` END
LEFT JOIN `TblItem` p ON p.`ItemId` = m.`ItemToProduceId`
LEFT JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
LEFT JOIN `TblUnits` mu ON mu.`Id` = m.`UnitId`
LEFT JOIN item_cost cst ON cst.`ItemId` = ci.`ItemId`
WHERE (@IsActive IS NULL OR m.`IsActive` = @IsActive)
  AND (@BOMType IS NULL OR m.`BOMType` = @BOMType)";

        // Base-unit quantity of a BOM detail line.
        private static string LineBaseQty => "d.`Qty` * " + PackOf("ci.`ItemId`", "d.`UnitId`");

        /// <summary>
        /// A BOM without detail lines still gives one row through the LEFT JOIN. COUNT(d.Id) is
        /// then 0, and the SUMs over NULL are turned into 0 by COALESCE. SubBOMCount sums the 1/0
        /// comparison. MaterialCost is base quantity times unit cost; for example, 2 boxes with
        /// pack 12 at unit cost 1.50 give 2 * 12 * 1.50 = 36.00. Items missing from item_cost cost
        /// 0.
        /// </summary>
        public async Task<List<BOMListRow>> GetBOMListAsync(MasterReportFilter filter)
        {
            // BOMLinesFrom ends inside its WHERE, so the extra conditions here start with AND. The
            // ItemId filter matches only the produced item.
            SqlQuery = ItemCostCte + @"
SELECT m.`Id`, m.`Code`, m.`Name`, m.`BOMType`, p.`ItemCode` AS ProductCode, p.`ItemName` AS ProductName,
       mu.`Code` AS UnitCode, m.`Qty`,
       COUNT(d.`Id`) AS LineCount,
       COALESCE(SUM(d.`SourceType` = 2), 0) AS SubBOMCount,
       COALESCE(SUM(" + LineBaseQty + @" * COALESCE(cst.`UnitCost`, 0)), 0) AS MaterialCost,
       m.`IsActive`
" + BOMLinesFrom + @"
  AND (@ItemId IS NULL OR m.`ItemToProduceId` = @ItemId)
GROUP BY m.`Id`, m.`Code`, m.`Name`, m.`BOMType`, p.`ItemCode`, p.`ItemName`, mu.`Code`, m.`Qty`, m.`IsActive`
ORDER BY m.`Code`;";
            return (await GetDataListAsync<BOMListRow>(SqlQuery, Params(filter))).ToList();
        }

        /// <summary>
        /// `d.Id IS NOT NULL` drops the empty row that the LEFT JOIN produces for BOMs without
        /// lines. The ItemId filter matches either the component or the product, so one item lists
        /// both the BOMs that make it and the BOMs that use it. For a sub-BOM line the component is
        /// the referenced BOM's product, and its name gets the BOM code in brackets.
        /// </summary>
        public async Task<List<BOMComponentRow>> GetBOMComponentsAsync(MasterReportFilter filter)
        {
            SqlQuery = ItemCostCte + @"
SELECT m.`Id` AS BOMId, m.`Code` AS BOMCode, m.`Name` AS BOMName, p.`ItemName` AS ProductName, m.`Qty` AS BOMQty, mu.`Code` AS BOMUnitCode,
       d.`LineNo`, d.`SourceType`, ci.`ItemCode` AS ComponentCode,
       CASE WHEN d.`SourceType` = 2 THEN CONCAT(ci.`ItemName`, ' (BOM ', rb.`Code`, ')') ELSE ci.`ItemName` END AS ComponentName,
       u.`Code` AS UnitCode, d.`Qty`, " + LineBaseQty + @" AS BaseQty, COALESCE(cst.`UnitCost`, 0) AS UnitCost, m.`IsActive`
" + BOMLinesFrom + @"
  AND d.`Id` IS NOT NULL
  AND (@ItemId IS NULL OR ci.`ItemId` = @ItemId OR m.`ItemToProduceId` = @ItemId)
ORDER BY m.`Code`, d.`LineNo`, d.`Id`;";
            return (await GetDataListAsync<BOMComponentRow>(SqlQuery, Params(filter))).ToList();
        }

        // ----- Warehouses and branch rights (WarehouseReports: Warehouse List, Branch Rights) ---------------------------
        // A user can reach a warehouse when all branch rights are on, when the user reaches all warehouses of that branch
        // (TblUserBranchAccess.AllWarehouses) or when the warehouse is granted (TblUserWarehouseAccess). BranchIds always
        // limits the rows.
        private static object WarehouseParams(MasterReportFilter f, List<int> branchIds) => new
        {
            BranchIds = branchIds,
            BranchId = f.BranchId is > 0 ? f.BranchId : null,
            IsActive = f.IsActive is { } a ? (a ? 1 : 0) : (int?)null
        };

        /// <summary>
        /// Stock is netted per warehouse and item over all ledger rows, without the StockStatus
        /// filter that ItemCostCte applies. ItemsInStock counts items with a positive net quantity.
        /// StockValue sums the signed quantity times cost for every item, including those at zero
        /// or below. VanName takes one linked van's name, or null when none is linked.
        /// </summary>
        public async Task<List<WarehouseListRow>> GetWarehouseListAsync(MasterReportFilter filter, List<int> branchIds)
        {
            SqlQuery = @"
SELECT w.`Id`, w.`Code`, w.`Name`, b.`Name` AS BranchName, w.`LocationAddress`, w.`IsVirtual`, w.`IsActive`,
       (SELECT v.`VanName` FROM `TblVan` v WHERE v.`WarehouseId` = w.`Id` LIMIT 1) AS VanName,
       COALESCE(s.`ItemsInStock`, 0) AS ItemsInStock, COALESCE(s.`StockValue`, 0) AS StockValue
FROM `TblWarehouse` w
LEFT JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
LEFT JOIN (
    SELECT x.`WarehouseId`, SUM(x.`Qty` > 0) AS ItemsInStock, SUM(x.`Value`) AS StockValue
    FROM (
        SELECT sl.`WarehouseId`, sl.`ItemId`,
               SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END) AS Qty,
               SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END * COALESCE(sl.`UnitCost`, 0)) AS Value
        FROM `TblStockLedger` sl
        GROUP BY sl.`WarehouseId`, sl.`ItemId`
    ) x
    GROUP BY x.`WarehouseId`
) s ON s.`WarehouseId` = w.`Id`
WHERE " + WarehouseFilter + @"
ORDER BY b.`Name`, w.`Name`;";
            // UserCount is filled in memory from the access query, run with the same filter and
            // branches. That query keeps only active users, so the count covers active users only.
            var rows = (await GetDataListAsync<WarehouseListRow>(SqlQuery, WarehouseParams(filter, branchIds))).ToList();

            // UserCount is the number of distinct users with access to the warehouse.
            var users = (await GetWarehouseAccessAsync(filter, branchIds))
                .GroupBy(a => a.WarehouseId).ToDictionary(g => g.Key, g => g.Select(a => a.UserId).Distinct().Count());
            // GetValueOrDefault gives 0 for warehouses with no access rows.
            foreach (var row in rows)
                row.UserCount = users.GetValueOrDefault(row.Id);
            return rows;
        }

        /// <summary>
        /// The three paths exclude each other through the flags. Users with HasAllBranchAccess = 1
        /// get every warehouse through the CROSS JOIN. Other users get a whole branch when
        /// AllWarehouses = 1. A grant counts only when the user's branch row for that branch has
        /// AllWarehouses = 0, so a grant with no branch row is dropped. IsDefault is looked up for
        /// every path and is 0 when no grant row exists; MAX keeps the subquery to one value.
        /// </summary>
        public async Task<List<WarehouseAccessRow>> GetWarehouseAccessAsync(MasterReportFilter filter, List<int> branchIds)
        {
            SqlQuery = @"
SELECT a.`WarehouseId`, w.`Name` AS WarehouseName, w.`Code` AS WarehouseCode, b.`Name` AS BranchName,
       u.`Id` AS UserId, u.`Name` AS UserName, u.`Email` AS UserEmail, a.`AccessVia`,
       COALESCE((SELECT MAX(uwa.`IsDefault`) FROM `TblUserWarehouseAccess` uwa
                 WHERE uwa.`UserId` = u.`Id` AND uwa.`WarehouseId` = a.`WarehouseId`), 0) AS IsDefault,
       w.`IsActive` AS WarehouseActive
FROM (
    SELECT u.`Id` AS UserId, w.`Id` AS WarehouseId, 'All branches' AS AccessVia
    FROM `TblAppUser` u CROSS JOIN `TblWarehouse` w
    WHERE u.`HasAllBranchAccess` = 1
    UNION ALL
    SELECT uba.`UserId`, w.`Id`, 'All warehouses of the branch'
    FROM `TblUserBranchAccess` uba
    INNER JOIN `TblAppUser` u ON u.`Id` = uba.`UserId` AND u.`HasAllBranchAccess` = 0
    INNER JOIN `TblWarehouse` w ON w.`BranchId` = uba.`BranchId`
    WHERE uba.`AllWarehouses` = 1
    UNION ALL
    SELECT uwa.`UserId`, uwa.`WarehouseId`, 'Granted'
    FROM `TblUserWarehouseAccess` uwa
    INNER JOIN `TblAppUser` u ON u.`Id` = uwa.`UserId` AND u.`HasAllBranchAccess` = 0
    INNER JOIN `TblUserBranchAccess` uba ON uba.`UserId` = uwa.`UserId` AND uba.`BranchId` = uwa.`BranchId` AND uba.`AllWarehouses` = 0
) a
INNER JOIN `TblAppUser` u ON u.`Id` = a.`UserId` AND u.`IsActive` = 1
INNER JOIN `TblWarehouse` w ON w.`Id` = a.`WarehouseId`
LEFT JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
WHERE " + WarehouseFilter + @"
ORDER BY b.`Name`, w.`Name`, u.`Name`;";
            return (await GetDataListAsync<WarehouseAccessRow>(SqlQuery, WarehouseParams(filter, branchIds))).ToList();
        }

        // ----- GL accounts (AccountReports: Chart of Accounts, Accounts Setup Check) ------------------------------------
        // Each account carries its own posting count and its own balance (SUM(TblAccountBalance.AccBalance) over the given
        // branches); Balance adds the balances of all child accounts.
        private async Task<List<AccountListRow>> LoadAccountTreeAsync(List<int> branchIds)
        {
            // Every account is read without filters. Postings counts all journal entries of the
            // account in every branch, while the balance sums only rows of the given branches.
            SqlQuery = @"
SELECT a.`Id`, a.`ParentId`, a.`AccNumber`, a.`AccName`, a.`RegionalName`, t.`TypeName`, t.`MasterType`,
       p.`AccNumber` AS ParentNumber, p.`AccName` AS ParentName,
       a.`IsGroup`, a.`IsFreeze`, a.`IsLocked`, a.`IsActive`,
       COALESCE(je.`Postings`, 0) AS Postings, COALESCE(ab.`Balance`, 0) AS OwnBalance
FROM `TblAccount` a
LEFT JOIN `TblAccountTypes` t ON t.`Id` = a.`AccTypeId`
LEFT JOIN `TblAccount` p ON p.`Id` = a.`ParentId`
LEFT JOIN (SELECT `AccId`, COUNT(*) AS Postings FROM `TblJournalEntry` GROUP BY `AccId`) je ON je.`AccId` = a.`Id`
LEFT JOIN (SELECT `AccId`, SUM(`AccBalance`) AS Balance FROM `TblAccountBalance` WHERE `BranchId` IN @BranchIds GROUP BY `AccId`) ab
       ON ab.`AccId` = a.`Id`;";
            var all = (await GetDataListAsync<AccountListRow>(SqlQuery, new { BranchIds = branchIds })).ToList();

            // Tree order by AccNumber with a cycle guard, so a circular parent chain does not expand forever.
            var children = all.ToLookup(a => a.ParentId);
            // A ParentId that is not among the loaded ids marks the account as a root.
            var ids = all.Select(a => a.Id).ToHashSet();
            var ordered = new List<AccountListRow>(all.Count);
            var visited = new HashSet<int>();

            // Depth-first preorder: an account is added before its children, and it returns its
            // subtree total. Example: group 1000 with own 0 and children 1100 (50) and 1200 (-20)
            // ends with Balance 30.
            decimal Add(AccountListRow account, int level)
            {
                // An account already placed adds 0, so in a cycle each account is listed once and
                // its balance is not counted twice.
                if (!visited.Add(account.Id)) return 0; // cycle guard

                account.Level = level;
                ordered.Add(account);
                account.Balance = account.OwnBalance;
                // Ordinal string order on AccNumber sorts "10" before "9", case-insensitively.
                foreach (var child in children[account.Id].OrderBy(c => c.AccNumber, StringComparer.OrdinalIgnoreCase))
                    account.Balance += Add(child, level + 1);
                return account.Balance;
            }

            // Roots first, then anything unreachable (orphans behind a parent that does not exist, cycles).
            foreach (var root in all.Where(a => a.ParentId == 0 || !ids.Contains(a.ParentId)).OrderBy(a => a.AccNumber, StringComparer.OrdinalIgnoreCase))
                Add(root, 1);
            // Accounts in a parent cycle are never reached from a root. Each unvisited one starts
            // a new branch at level 1. For example, with A under B and B under A, A is listed at
            // level 1 and B at level 2, and B's child A then adds 0.
            foreach (var root in all.Where(a => !visited.Contains(a.Id)).OrderBy(a => a.AccNumber, StringComparer.OrdinalIgnoreCase))
                Add(root, 1);
            // Every loaded account is in the list exactly once.
            return ordered;
        }

        /// <summary>
        /// Filters run after the tree is built. Balances therefore still include children that are
        /// filtered out, Level keeps its tree depth, and a kept child may appear without its
        /// parent. A null IsActive or a null or non-positive AccountMasterType applies no filter.
        /// </summary>
        public async Task<List<AccountListRow>> GetChartOfAccountsAsync(MasterReportFilter filter, List<int> branchIds)
            => (await LoadAccountTreeAsync(branchIds))
               .Where(a => filter.IsActive is not { } active || a.IsActive == active)
               .Where(a => filter.AccountMasterType is > 0 && a.MasterType == filter.AccountMasterType.Value || filter.AccountMasterType is not > 0)
               .ToList();

        // Tables whose account columns hold default account settings, with their display names.
        private static readonly Dictionary<string, string> AccountSetupTables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TblPreference"] = "Preferences",
            ["TblItem"] = "Items",
            ["TblItemCategory"] = "Item categories",
            ["TblPaymentMode"] = "Payment modes",
            ["TblClientGroup"] = "Client groups",
            ["TblTaxTemplate"] = "Taxes"
        };

        // Catalog table and column names are interpolated into the query below only when they match this pattern.
        private static readonly Regex SafeName = new("^[A-Za-z0-9_]+$");

        public async Task<List<MasterDataIssueRow>> GetAccountIssuesAsync(List<int> branchIds)
        {
            // Uses the same tree load as the chart, so OwnBalance covers only the given branches.
            var all = await LoadAccountTreeAsync(branchIds);
            var byId = all.ToDictionary(a => a.Id);
            var issues = new List<MasterDataIssueRow>();

            // The account type name is used as the issue's group.
            void Add(AccountListRow a, string issue, string severity)
                => issues.Add(new MasterDataIssueRow { Id = a.Id, Code = a.AccNumber, Name = a.AccName, Group = a.TypeName, Issue = issue, Severity = severity });

            foreach (var a in all)
            {
                // ParentId 0 means a root. Otherwise the parent must exist and be a group account;
                // only one of the two errors is reported.
                if (a.ParentId != 0 && !byId.ContainsKey(a.ParentId))
                    Add(a, "Parent account not found", "Error");
                else if (a.ParentId != 0 && !byId[a.ParentId].IsGroup)
                    Add(a, $"Parent {byId[a.ParentId].AccNumber} is not a group account", "Error");

                if (a.IsGroup && a.Postings > 0)
                    Add(a, $"Group account has {a.Postings} posting(s) of its own", "Error");
                // Only non-group accounts are checked here, since a group's own balance is handled
                // by the postings check; the N2 format follows the current culture.
                if (!a.IsActive && !a.IsGroup && a.OwnBalance != 0)
                    Add(a, $"Inactive account still has a balance of {a.OwnBalance:N2}", "Warning");
            }

            // Int columns of the setup tables whose name starts or ends with AccId.
            var columns = await GetDataListAsync<(string TableName, string ColumnName)>(@"
SELECT c.`TABLE_NAME`, c.`COLUMN_NAME`
FROM information_schema.COLUMNS c
WHERE c.`TABLE_SCHEMA` = DATABASE() AND c.`TABLE_NAME` IN @Tables
  AND c.`COLUMN_NAME` REGEXP '^AccId|AccId$' AND c.`DATA_TYPE` = 'int'
ORDER BY c.`TABLE_NAME`, c.`COLUMN_NAME`;", new { Tables = AccountSetupTables.Keys.ToList() });

            // The catalog query returns int columns of the listed tables in the current database
            // whose names start or end with AccId.
            foreach (var (table, column) in columns)
            {
                // The names are placed into backtick-quoted SQL, so anything beyond letters,
                // digits and underscore is skipped.
                if (!SafeName.IsMatch(table) || !SafeName.IsMatch(column))
                    continue;
                // One row per distinct account id in the column, with how many rows use it; NULL
                // and 0 mean no account is set.
                foreach (var (accId, rows) in await GetDataListAsync<(int AccId, int Rows)>(
                    $"SELECT `{column}`, COUNT(*) FROM `{table}` WHERE `{column}` IS NOT NULL AND `{column}` <> 0 GROUP BY `{column}`;", null))
                {
                    // Example text: "Items (AccIdIncome, 3 records)", with the singular form for
                    // one row.
                    var setting = $"{AccountSetupTables[table]} ({column}, {rows} record{(rows == 1 ? "" : "s")})";

                    // An id missing from the tree is reported with Id 0 and the raw id as its
                    // code.
                    if (!byId.TryGetValue(accId, out var a))
                        issues.Add(new MasterDataIssueRow
                        {
                            Id = 0,
                            Code = accId.ToString(),
                            Name = "(missing account)",
                            Issue = "Account does not exist but is set in " + setting,
                            Severity = "Error"
                        });
                    else
                    {
                        // The three checks are independent, so one account can yield several rows
                        // for the same setting.
                        if (a.IsGroup)
                            Add(a, "Group account set as a default in " + setting, "Error");
                        if (!a.IsActive)
                            Add(a, "Inactive account set as a default in " + setting, "Error");
                        if (a.IsFreeze)
                            Add(a, "Frozen account set as a default in " + setting, "Warning");
                    }
                }
            }

            // 'Error' sorts before 'Warning'. Codes compare as text, so for missing accounts the
            // id "12" sorts before "9".
            return issues.OrderBy(i => i.Severity).ThenBy(i => i.Code, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Issue).ToList();
        }
    }
}
