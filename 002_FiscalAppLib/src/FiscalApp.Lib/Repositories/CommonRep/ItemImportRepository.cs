/*
 * Imports item master data from an uploaded Excel workbook. A generated template shows the
 * expected headers. An upload is read into memory, cached under a random token for 30 minutes, and
 * previewed as its header names, up to five sample rows and a row count. A later execute call
 * fetches the bytes by that token, maps user-chosen header names to field keys, validates each
 * data row and adds or updates items through ItemImportAwareRepository. The two batch methods
 * process a skip/take window of data rows, so several calls can share one token until the window
 * reaches the last used row. Failures in a single row are caught and reported per row, while an
 * expired token or unmapped required fields throw for the whole call.
 */
using Dapper;
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using Microsoft.Extensions.Caching.Memory;

#nullable disable
namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>
/// SqlQuery, GetDataListAsync, GetDataSingleAsync and DapperConnection are not declared here and
/// come from MasterBase. SqlQuery is reassigned just before every query, so each call runs the text
/// set immediately above it.
/// </summary>
public class ItemImportRepository : MasterBase, IItemImportRepository
{
    /// <summary>
    /// Holds the raw workbook bytes, keyed by upload token, between the preview call and the
    /// execute or batch calls.
    /// </summary>
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Performs the actual insert or update for each row and receives category, unit and sub
    /// category as names rather than ids.
    /// </summary>
    private readonly ItemImportAwareRepository _itemRepo;

    public ItemImportRepository(
        ITenantContext tenantContext,
        IMasterRepository<Unit> unitRepo,
        IMemoryCache cache)
        : base(tenantContext)
    {
        // Built here rather than injected. It gets the same tenant context that is passed to the
        // base class.
        _itemRepo = new ItemImportAwareRepository(tenantContext, unitRepo);
        _cache = cache; // IMemoryCache is singleton, fine to inject
    }

    // ─── Generate Sample Template ─────────────────────────────────────────────

    public byte[] GenerateSampleTemplate()
    {
        // The workbook lives only in memory and is disposed at the end of the method.
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Items");

        // The execute methods find columns by the header text named in each request mapping, not
        // by position. These labels only matter as the names a user maps.
        string[] headers = [
            "Item Code", "Item Name", "Description", "Category",
            "Item Type (Service/Inventory/InventoryAssembly)", "Barcode", "Base Unit",
            "Sell Price", "Cost Price", "Tracking Method (Normal/BatchWise)",
            "Default Expiry Days", "Active (Yes/No)", "Sub Category"
        ];

        // ClosedXML rows and columns are 1-based, so header i goes in column i + 1 of row 1.
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
            ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#f1f5f9");
        }

        // Row 2 is one example item, written in the same column order as the headers.
        ws.Cell(2, 1).Value = "ITM-001";
        ws.Cell(2, 2).Value = "Sample Product";
        ws.Cell(2, 3).Value = "Optional description";
        ws.Cell(2, 4).Value = "General";
        ws.Cell(2, 5).Value = "Inventory";
        // An empty barcode cell makes the import skip its barcode uniqueness check, and an empty
        // sub category passes an empty name to the repository.
        ws.Cell(2, 6).Value = "";
        ws.Cell(2, 7).Value = "PCS";
        // Prices are written as numbers. The import reads every cell with GetString and parses it
        // with decimal.TryParse.
        ws.Cell(2, 8).Value = 100;
        ws.Cell(2, 9).Value = 70;
        ws.Cell(2, 10).Value = "Normal";
        ws.Cell(2, 11).Value = "";
        ws.Cell(2, 12).Value = "Yes";
        ws.Cell(2, 13).Value = "";

        // Column widths are fitted after all cells are filled, so both the headers and the sample
        // values are measured.
        ws.Columns().AdjustToContents();

        // ToArray copies the saved bytes out before the stream and the workbook are disposed.
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    // ─── Upload & Preview ─────────────────────────────────────────────────────

    public async Task<ImportPreviewResult> UploadAndPreviewAsync(Stream fileStream, string fileName)
    {
        // The "N" format gives 32 hex digits without hyphens. The client must send this token back
        // as UploadToken for the cached bytes to be found.
        var uploadToken = Guid.NewGuid().ToString("N");

        // The whole upload is buffered in memory, so a large file is held at its full size both
        // here and in the cache.
        using var ms = new MemoryStream();
        await fileStream.CopyToAsync(ms);
        var fileBytes = ms.ToArray();

        // Store raw bytes in cache with 30-min TTL — no disk I/O
        _cache.Set(uploadToken, fileBytes, TimeSpan.FromMinutes(30));

        // Parsing goes through a new MemoryStream over the cached array. Only the first worksheet
        // is read, here and in every execute method.
        using var wb = new XLWorkbook(new MemoryStream(fileBytes));
        var sheet = wb.Worksheet(1);

        // On an empty sheet both lookups return null and fall back to 0, so no loop below runs and
        // TotalRowCount ends at 0.
        var lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;

        var excelCols = new List<string>();
        // Blank header cells are skipped, so the column list can be shorter than lastCol and can
        // contain repeated names.
        for (int c = 1; c <= lastCol; c++)
        {
            var header = sheet.Cell(1, c).GetString();
            if (!string.IsNullOrWhiteSpace(header)) excelCols.Add(header);
        }

        var sampleRows = new List<Dictionary<string, string>>();
        // Reads rows 2 through 6, which is at most five sample rows. For example, lastRow 4 yields
        // rows 2, 3 and 4, and lastRow 1 yields none.
        for (int r = 2; r <= Math.Min(lastRow, 6); r++)
        {
            // Each sample row is keyed by header text. If two columns share a header, the later
            // column's value overwrites the earlier one in the row.
            var row = new Dictionary<string, string>();
            for (int c = 1; c <= lastCol; c++)
            {
                var header = sheet.Cell(1, c).GetString();
                if (!string.IsNullOrWhiteSpace(header))
                    row[header] = sheet.Cell(r, c).GetString();
            }
            sampleRows.Add(row);
        }

        // TotalRowCount excludes the header row and counts blank rows in between. For example,
        // lastRow 10 gives 9. Math.Max keeps an empty sheet (lastRow 0) at 0 instead of -1.
        return new ImportPreviewResult
        {
            ExcelColumns = excelCols,
            SampleRows = sampleRows,
            TotalRowCount = Math.Max(0, lastRow - 1),
            UploadToken = uploadToken
        };
    }

    // ─── Execute Import ───────────────────────────────────────────────────────

    public async Task<ImportExecuteResult> ExecuteImportAsync(ImportExecuteRequest request, int userId)
    {
        // Retrieve file bytes from cache — no disk I/O
        if (!_cache.TryGetValue<byte[]>(request.UploadToken, out var fileBytes) || fileBytes == null)
            throw new InvalidOperationException("Upload session expired. Please upload the file again.");

        // Load item types
        SqlQuery = "SELECT `Id`, `TypeName` AS Name FROM `TblItemType`;";
        // Item type names are matched case-insensitively. ToDictionary throws if two type names
        // differ only in case.
        var itemTypes = (await GetDataListAsync<(int Id, string Name)>(SqlQuery))
                        .ToDictionary(t => t.Name, t => t.Id, StringComparer.OrdinalIgnoreCase);

        // The cached bytes are parsed again, so a preview is not needed in the same request.
        using var wb = new XLWorkbook(new MemoryStream(fileBytes));
        var sheet = wb.Worksheet(1);
        var lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;

        // Maps header text to its column number, ignoring case. A repeated header keeps the
        // rightmost column because later assignments win.
        var excelCols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 1; c <= lastCol; c++)
        {
            var h = sheet.Cell(1, c).GetString();
            if (!string.IsNullOrWhiteSpace(h)) excelCols[h] = c;
        }

        // Maps field key to column number. A mapping with a blank Excel column, or one naming a
        // header that is not in the sheet, is dropped.
        var fieldToCol = new Dictionary<string, int>();
        foreach (var mapping in request.Mappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.ExcelColumnName)) continue;
            if (excelCols.TryGetValue(mapping.ExcelColumnName, out int col))
                fieldToCol[mapping.FieldKey] = col;
        }

        // Because dropped mappings count as unmapped, a required field pointed at a missing header
        // fails here. This throws before any row is written and before the cache entry is removed,
        // so the same token can be retried.
        var missing = ItemImportFields.Fields
            .Where(f => f.IsRequired && !fieldToCol.ContainsKey(f.Key))
            .ToList();
        if (missing.Any())
            throw new InvalidOperationException(
                $"The following required fields are not mapped: {string.Join(", ", missing.Select(f => f.Label))}");

        // An unmapped field reads as an empty string for every row. With empty input, TryParse
        // yields 0, the active flag is true and tracking is Normal.
        string Get(string fieldKey, int r)
        {
            if (!fieldToCol.TryGetValue(fieldKey, out int c)) return "";
            return sheet.Cell(r, c).GetString().Trim();
        }

        // TotalRows is filled at the end from the rows actually recorded.
        var result = new ImportExecuteResult();

        // Load category name→id map (done once, outside the row loop)
        SqlQuery = "SELECT `Id`, `Name` FROM `TblItemCategory`;";
        // Loaded once per call. Units are matched by Code, ignoring case.
        var categoryRows = await GetDataListAsync<(int Id, string Name)>(SqlQuery);
        var catMap = categoryRows.ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);

        SqlQuery = "SELECT `Id`, `Code` FROM `TblUnits`;";
        var unitRows = await GetDataListAsync<(int Id, string Code)>(SqlQuery);
        var units = unitRows.ToDictionary(u => u.Code, u => u.Id, StringComparer.OrdinalIgnoreCase);

        // A single open connection is reused for the per-row barcode and item code lookups.
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

        // Data starts at row 2. RowNumber is r - 1, so the first data row is reported as row 1.
        for (int r = 2; r <= lastRow; r++)
        {
            var rowResult = new ImportResultRow { RowNumber = r - 1 };
            try
            {
                var itemTypeName = Get("ItemTypeName", r);
                // A blank type falls back to "Inventory" when that name exists, and otherwise to
                // an arbitrary first value. An unknown name throws, and the catch below turns that
                // into a row error.
                int itemTypeId = string.IsNullOrWhiteSpace(itemTypeName)
                    ? (itemTypes.TryGetValue("Inventory", out int def) ? def : itemTypes.Values.First())
                    : itemTypes.TryGetValue(itemTypeName, out int tid) ? tid
                    : throw new InvalidOperationException($"Item Type '{itemTypeName}' was not found. Use Service, Inventory, or InventoryAssembly.");

                // Validate Barcode uniqueness before doing any DB write
                var barcode = Get("Barcode", r);
                // Counts other items that have the same barcode and a different ItemCode. For
                // example, if barcode X belongs to ITM-001, a row for ITM-001 with X finds 0 and
                // passes, while a row for ITM-002 with X finds 1 and fails.
                if (!string.IsNullOrWhiteSpace(barcode))
                {
                    SqlQuery = "SELECT COUNT(*) FROM `TblItem` WHERE `Barcode` = @Barcode AND `ItemCode` <> @ItemCode;";
                    int barcodeConflict = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Barcode = barcode, ItemCode = Get("ItemCode", r) });
                    if (barcodeConflict > 0)
                        throw new InvalidOperationException($"Barcode '{barcode}' is already assigned to another item.");
                }

                // Upsert: if ItemCode already exists, update that row instead of inserting a duplicate
                var itemCode = Get("ItemCode", r);
                var itemName = Get("ItemName", r);
                // This continue skips the Rows.Add at the end of the loop body, so fully blank
                // rows are neither counted nor reported.
                if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(itemName)) continue; // skip blank rows

                if (string.IsNullOrWhiteSpace(itemCode))
                    throw new InvalidOperationException("Item Code is required.");
                if (string.IsNullOrWhiteSpace(itemName))
                    throw new InvalidOperationException("Item Name is required.");

                var unitCode = Get("BaseUnitCode", r);
                // The unit must already exist in TblUnits. Its code string, not the looked-up id,
                // is what goes to the repository.
                if (string.IsNullOrWhiteSpace(unitCode) || !units.TryGetValue(unitCode, out int unitId))
                    throw new InvalidOperationException($"Unit '{unitCode}' was not found. Configure it in Units first.");

                var sellPriceStr = Get("BaseSellPrice", r);
                // Sell price must parse under the current culture. Cost price below silently
                // becomes 0 when missing or unparseable.
                if (!decimal.TryParse(sellPriceStr, out decimal sellPrice))
                    throw new InvalidOperationException($"Sell Price '{sellPriceStr}' is not a valid number.");

                decimal.TryParse(Get("BaseCostPrice", r), out decimal costPrice);
                var categoryName = Get("ItemCategoryName", r);
                // Any value other than "BatchWise" (ignoring case), including blank, gives Normal
                // tracking.
                bool isBatch = Get("TrackingMethod", r).Equals("BatchWise", StringComparison.OrdinalIgnoreCase);
                int.TryParse(Get("DefaultExpiryDayCount", r), out int expiryDays);

                var isActiveStr = Get("IsActive", r);
                // A blank cell, "Yes" in any case, or exactly "1" means active. Any other value,
                // such as "No", "0" or "true", means inactive.
                bool isActive = string.IsNullOrWhiteSpace(isActiveStr)
                    || isActiveStr.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                    || isActiveStr.Equals("1");
                
                SqlQuery = "SELECT `ItemId` FROM `TblItem` WHERE `ItemCode` = @ItemCode;";
                // The nullable scalar comes back null when no item has this code, which selects
                // the insert path below.
                int? existingItemId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { ItemCode = itemCode });

                 // In this method the preference and tax template are read for every row, and a
                 // missing one is caught as that row's error. LIMIT 1 takes whichever row the
                 // database returns first.
                 SqlQuery = "SELECT * FROM TblPreference LIMIT 1";
                 var pref = await GetDataSingleAsync<Preference>(SqlQuery);
                 SqlQuery = "SELECT * FROM tbltaxtemplate LIMIT 1";
                 var tax = await GetDataSingleAsync<TaxTemplate>(SqlQuery);
                 if (tax == null)
                     throw new Exception("No tax found!");
                 if (pref == null)
                     throw new Exception("Invalid preference");
                     
                // The one tax template id is used as both the default sales tax and the default
                // purchase tax.
                var item = new Item
                {
                    ItemId = existingItemId ?? 0, // 0 = new item, >0 = update existing
                    DefSalesTaxId = (tax != null) ? tax.Id : 0,
                    DefPurchaseTaxId = (tax != null) ? tax.Id : 0,
                    TypeId = itemTypeId,
                    ItemCode = itemCode,
                    ItemName = itemName,
                    Description = Get("Description", r),
                    BaseSellPrice = sellPrice,
                    ItemCost = costPrice,
                    BarCode = barcode,
                    TrackingMethod = isBatch ? InventoryTrackingMethod.BatchWise : InventoryTrackingMethod.Normal,
                    IsActive = isActive ? 1 : 0,
                    UserIdAdd = userId
                };
                // Ledger accounts come from the preference row, with a null account stored as 0.
                item.AccIdAsset  = pref.AccIdAsset ?? 0;
                item.AccIdIncome = pref.AccIdIncome ?? 0;      // Sales
                item.AccIdCogs = pref.AccIdCogs ?? 0;   // Cost of goods

                bool saved;
                // The modifying user is set only when an existing item is updated.
                bool wasUpdate = existingItemId.HasValue;
                if (wasUpdate)
                    item.UserIdModify = userId;
                if (wasUpdate)
                    saved = await _itemRepo.UpdateWithAutoResolveAsync(item, categoryName, unitCode, Get("ItemSubCategoryName", r));
                else
                    saved = await _itemRepo.AddWithAutoResolveAsync(item, categoryName, unitCode, Get("ItemSubCategoryName", r));

                // Success mirrors the repository's return value, so a save that returns false is a
                // failed row without an error message.
                rowResult.Success = saved;
                rowResult.ItemCode = itemCode;
                rowResult.WasUpdate = wasUpdate;
            }
            catch (Exception ex)
            {
                // ItemCode is assigned only after a save returns, so rows that fail validation are
                // reported with no item code.
                rowResult.Success = false;
                rowResult.ErrorMessage = ex.Message;
                rowResult.ItemCode = rowResult.ItemCode;   // empty if code itself is the problem
            }

            result.Rows.Add(rowResult);
        }

        // TotalRows counts only the recorded rows, so a file with trailing blank rows reports
        // fewer rows than the preview did.
        result.TotalRows = result.Rows.Count;
        result.SuccessCount = result.Rows.Count(r => r.Success);
        result.FailureCount = result.Rows.Count(r => !r.Success);

        // Clean up cache entry after import completes
       _cache.Remove(request.UploadToken);

        // The cache entry is removed whether or not rows failed, so retrying with this token
        // reports an expired session.
        return result;
    }

    
    /// <summary>
    /// Insert-only batch import of one skip/take window. Any ItemCode already in TblItem, or
    /// already saved earlier in the same call, is rejected. Lookups, the preference and the tax
    /// template load once per call, and a missing preference or tax template throws for the whole
    /// call.
    /// </summary>
    public async Task<ImportExecuteResult> ExecuteBatchAsyncOld(ImportExecuteRequest request, int userId, int skip, int take)
    {
        if (!_cache.TryGetValue<byte[]>(request.UploadToken, out var fileBytes) || fileBytes == null)
            throw new InvalidOperationException("Upload session expired. Please upload the file again.");

        // Load item types
        SqlQuery = "SELECT `Id`, `TypeName` AS Name FROM `TblItemType`;";
        var itemTypes = (await GetDataListAsync<(int Id, string Name)>(SqlQuery))
                        .ToDictionary(t => t.Name, t => t.Id, StringComparer.OrdinalIgnoreCase);

        using var wb = new XLWorkbook(new MemoryStream(fileBytes));
        var sheet = wb.Worksheet(1);
        var lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;

        var excelCols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 1; c <= lastCol; c++)
        {
            var h = sheet.Cell(1, c).GetString();
            if (!string.IsNullOrWhiteSpace(h)) excelCols[h] = c;
        }

        var fieldToCol = new Dictionary<string, int>();
        foreach (var mapping in request.Mappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.ExcelColumnName)) continue;
            if (excelCols.TryGetValue(mapping.ExcelColumnName, out int col))
                fieldToCol[mapping.FieldKey] = col;
        }

        var missing = ItemImportFields.Fields
            .Where(f => f.IsRequired && !fieldToCol.ContainsKey(f.Key))
            .ToList();
        if (missing.Any())
            throw new InvalidOperationException(
                $"The following required fields are not mapped: {string.Join(", ", missing.Select(f => f.Label))}");

        string Get(string fieldKey, int r)
        {
            if (!fieldToCol.TryGetValue(fieldKey, out int c)) return "";
            return sheet.Cell(r, c).GetString().Trim();
        }

        // TotalRows covers the whole file minus the header, not just this window. For a
        // header-only sheet it is 0.
        var result = new ImportExecuteResult { TotalRows = lastRow - 1 };

        // Load category name→id map (done once, outside the row loop)
        SqlQuery = "SELECT `Id`, `Name` FROM `TblItemCategory`;";
        var categoryRows = await GetDataListAsync<(int Id, string Name)>(SqlQuery);
        var catMap = categoryRows.ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);

        SqlQuery = "SELECT `Id`, `Code` FROM `TblUnits`;";
        var unitRows = await GetDataListAsync<(int Id, string Code)>(SqlQuery);
        var units = unitRows.ToDictionary(u => u.Code, u => u.Id, StringComparer.OrdinalIgnoreCase);

        // Unlike ExecuteImportAsync, a missing preference or tax template here aborts the whole
        // batch before any row is processed.
        SqlQuery = "SELECT * FROM TblPreference LIMIT 1";
        var pref = await GetDataSingleAsync<Preference>(SqlQuery);
        if (pref == null)
            throw new Exception("Invalid preference");

        SqlQuery = "SELECT * FROM tbltaxtemplate LIMIT 1";
        var tax = await GetDataSingleAsync<TaxTemplate>(SqlQuery);
        if (tax == null)
            throw new Exception("No tax found!");

        // ItemCodes for this file that already exist in the tenant database are
        // rejected as duplicates and counted as failed rows.
        SqlQuery = "SELECT `ItemCode` FROM `TblItem`;";
        // The set of existing codes is reloaded on each call, so items inserted by earlier batches
        // are seen as duplicates in later ones.
        var existingItemCodes = new HashSet<string>(await GetDataListAsync<string>(SqlQuery), StringComparer.OrdinalIgnoreCase);

        SqlQuery = "SELECT `Barcode` FROM `TblItem` WHERE `Barcode` IS NOT NULL AND `Barcode` != '';";
        // Only non-empty barcodes are loaded. A barcode here blocks every row, because this method
        // never updates an item.
        var existingBarcodes = new HashSet<string>(await GetDataListAsync<string>(SqlQuery), StringComparer.OrdinalIgnoreCase);

        // These sets hold only values saved in this call. Failed rows do not reserve their code or
        // barcode.
        var seenItemCodesThisBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenBarcodesThisBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

        // Maps a zero-based skip over data rows to sheet rows. For example, skip 0 and take 100
        // gives rows 2 to 101, and skip 100 gives 102 to 201; with lastRow 150 the second window
        // ends at 150.
        int firstExcelRow = skip + 2;
        int batchEndExcelRow = Math.Min(lastRow, skip + take + 1);

        for (int r = firstExcelRow; r <= batchEndExcelRow; r++)
        {
            var rowResult = new ImportResultRow { RowNumber = r - 1 };
            try
            {
                var itemTypeName = Get("ItemTypeName", r);
                int itemTypeId = string.IsNullOrWhiteSpace(itemTypeName)
                    ? (itemTypes.TryGetValue("Inventory", out int def) ? def : itemTypes.Values.First())
                    : itemTypes.TryGetValue(itemTypeName, out int tid) ? tid
                    : throw new InvalidOperationException($"Item Type '{itemTypeName}' was not found. Use Service, Inventory, or InventoryAssembly.");

                var barcode = Get("Barcode", r);
                if (!string.IsNullOrWhiteSpace(barcode))
                {
                    // Checked before the blank-row test, so the barcode is compared against both
                    // the database snapshot and this call's saved rows.
                    if (existingBarcodes.Contains(barcode) || seenBarcodesThisBatch.Contains(barcode))
                        throw new InvalidOperationException($"Barcode '{barcode}' is already assigned to another item.");
                }
                 
                var itemCode = Get("ItemCode", r);
                var itemName = Get("ItemName", r);
                if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(itemName)) continue; // skip blank rows
         
                if (string.IsNullOrWhiteSpace(itemCode))
                    throw new InvalidOperationException("Item Code is required.");
                if (string.IsNullOrWhiteSpace(itemName))
                    throw new InvalidOperationException("Item Name is required.");

                var unitCode = Get("BaseUnitCode", r);
                if (string.IsNullOrWhiteSpace(unitCode) || !units.TryGetValue(unitCode, out int unitId))
                    throw new InvalidOperationException($"Unit '{unitCode}' was not found. Configure it in Units first.");
                

                var sellPriceStr = Get("BaseSellPrice", r);
                if (!decimal.TryParse(sellPriceStr, out decimal sellPrice))
                    throw new InvalidOperationException($"Sell Price '{sellPriceStr}' is not a valid number.");

                decimal.TryParse(Get("BaseCostPrice", r), out decimal costPrice);
                var categoryName = Get("ItemCategoryName", r);
                bool isBatch = Get("TrackingMethod", r).Equals("BatchWise", StringComparison.OrdinalIgnoreCase);
                 int.TryParse(Get("DefaultExpiryDayCount", r), out int expiryDays);
                 
                var isActiveStr = Get("IsActive", r);
                bool isActive = string.IsNullOrWhiteSpace(isActiveStr) 
                    || isActiveStr.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                    || isActiveStr.Equals("1");

                // The duplicate code check runs after field validation, so a duplicate code with a
                // bad unit reports the unit error instead.
                if (existingItemCodes.Contains(itemCode) || seenItemCodesThisBatch.Contains(itemCode))
                    throw new InvalidOperationException($"Item Code '{itemCode}' already exists.");
                   
                var item = new Item
                {
                    DefSalesTaxId = (tax != null) ? tax.Id : 0,
                    DefPurchaseTaxId = (tax != null) ? tax.Id : 0,
                    TypeId = itemTypeId,
                    ItemCode = itemCode,
                    ItemName = itemName,
                    Description = Get("Description", r),
                    BaseSellPrice = sellPrice,
                    ItemCost = costPrice,
                    BarCode = barcode,
                    TrackingMethod = isBatch ? InventoryTrackingMethod.BatchWise : InventoryTrackingMethod.Normal,
                    IsActive = isActive ? 1 : 0,
                    UserIdAdd = userId
                };
                item.AccIdAsset  = pref.AccIdAsset ?? 0;
                item.AccIdIncome = pref.AccIdIncome ?? 0;      // Sales
                item.AccIdCogs = pref.AccIdCogs ?? 0;   // Cost of goods
                
                // Always an insert, since existing codes were rejected above.
                var saved = await _itemRepo.AddWithAutoResolveAsync(item, categoryName, unitCode, Get("ItemSubCategoryName", r));
                
                rowResult.Success = saved;
                rowResult.ItemCode = itemCode;

                 // Only saved rows are recorded, so a later row in this call that has the same
                 // code or barcode is rejected as a duplicate.
                 if (saved)
                 {
                     seenItemCodesThisBatch.Add(itemCode);
                     if (!string.IsNullOrWhiteSpace(barcode)) seenBarcodesThisBatch.Add(barcode);
                 }
            }
            catch (Exception ex)
            {
                rowResult.Success = false;
                rowResult.ErrorMessage = ex.Message;
            }

            result.Rows.Add(rowResult);
        }

        // These counts cover this window only, while TotalRows covers the whole file.
        result.SuccessCount = result.Rows.Count(r => r.Success);
        result.FailureCount = result.Rows.Count(r => !r.Success);

        // Clean up cache entry after final batch completes only
        // Final batch check - only remove cache on LAST batch
        if (batchEndExcelRow >= lastRow)
            _cache.Remove(request.UploadToken);

        return result;
    }


    
    /// <summary>
    /// Upsert batch import of one skip/take window. A code that exists in TblItem updates that
    /// item, and a new code is inserted. Barcodes must not belong to a different item or to a row
    /// already saved in this call. Lookups, the preference and the tax template load once per call.
    /// </summary>
    public async Task<ImportExecuteResult> ExecuteBatchAsync(ImportExecuteRequest request, int userId, int skip, int take)
    {
        if (!_cache.TryGetValue<byte[]>(request.UploadToken, out var fileBytes) || fileBytes == null)
            throw new InvalidOperationException("Upload session expired. Please upload the file again.");

        // Load item types
        SqlQuery = "SELECT `Id`, `TypeName` AS Name FROM `TblItemType`;";
        var itemTypes = (await GetDataListAsync<(int Id, string Name)>(SqlQuery))
                        .ToDictionary(t => t.Name, t => t.Id, StringComparer.OrdinalIgnoreCase);

        using var wb = new XLWorkbook(new MemoryStream(fileBytes));
        var sheet = wb.Worksheet(1);
        var lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;

        var excelCols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 1; c <= lastCol; c++)
        {
            var h = sheet.Cell(1, c).GetString();
            if (!string.IsNullOrWhiteSpace(h)) excelCols[h] = c;
        }

        var fieldToCol = new Dictionary<string, int>();
        foreach (var mapping in request.Mappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.ExcelColumnName)) continue;
            if (excelCols.TryGetValue(mapping.ExcelColumnName, out int col))
                fieldToCol[mapping.FieldKey] = col;
        }

        var missing = ItemImportFields.Fields
            .Where(f => f.IsRequired && !fieldToCol.ContainsKey(f.Key))
            .ToList();
        if (missing.Any())
            throw new InvalidOperationException(
                $"The following required fields are not mapped: {string.Join(", ", missing.Select(f => f.Label))}");

        string Get(string fieldKey, int r)
        {
            if (!fieldToCol.TryGetValue(fieldKey, out int c)) return "";
            return sheet.Cell(r, c).GetString().Trim();
        }

        // Whole-file count excluding the header, including blank rows, regardless of the window.
        var result = new ImportExecuteResult { TotalRows = lastRow - 1 };

        // Load category name→id map (done once, outside the row loop)
        SqlQuery = "SELECT `Id`, `Name` FROM `TblItemCategory`;";
        var categoryRows = await GetDataListAsync<(int Id, string Name)>(SqlQuery);
        var catMap = categoryRows.ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);

        SqlQuery = "SELECT `Id`, `Code` FROM `TblUnits`;";
        var unitRows = await GetDataListAsync<(int Id, string Code)>(SqlQuery);
        var units = unitRows.ToDictionary(u => u.Code, u => u.Id, StringComparer.OrdinalIgnoreCase);

        SqlQuery = "SELECT * FROM TblPreference LIMIT 1";
        var pref = await GetDataSingleAsync<Preference>(SqlQuery);
        if (pref == null)
            throw new Exception("Invalid preference");

        SqlQuery = "SELECT * FROM tbltaxtemplate LIMIT 1";
        var tax = await GetDataSingleAsync<TaxTemplate>(SqlQuery);
        if (tax == null)
            throw new Exception("No tax found!");
        
        // Maps ItemCode to ItemId, ignoring case, to choose between update and insert.
        // ToDictionary throws if two stored codes differ only in case.
        SqlQuery = "SELECT `ItemId`, `ItemCode` FROM `TblItem`;";
        var existingItems = (await GetDataListAsync<(int ItemId, string ItemCode)>(SqlQuery))
            .ToDictionary(i => i.ItemCode, i => i.ItemId, StringComparer.OrdinalIgnoreCase);

        SqlQuery = "SELECT `ItemId`, `Barcode` FROM `TblItem` WHERE `Barcode` IS NOT NULL AND `Barcode` != '';";
        // Maps barcode to the owning ItemId, so an update may keep its own barcode.
        var existingBarcodes = (await GetDataListAsync<(int ItemId, string Barcode)>(SqlQuery))
            .ToDictionary(i => i.Barcode, i => i.ItemId, StringComparer.OrdinalIgnoreCase);


        var seenItemCodesThisBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenBarcodesThisBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

        // Same window arithmetic as the insert-only batch, for example skip 200 and take 100 gives
        // sheet rows 202 to 301.
        int firstExcelRow = skip + 2;
        int batchEndExcelRow = Math.Min(lastRow, skip + take + 1);

        for (int r = firstExcelRow; r <= batchEndExcelRow; r++)
        {
            var rowResult = new ImportResultRow { RowNumber = r - 1 };
            try
            {
                var itemTypeName = Get("ItemTypeName", r);
                int itemTypeId = string.IsNullOrWhiteSpace(itemTypeName)
                    ? (itemTypes.TryGetValue("Inventory", out int def) ? def : itemTypes.Values.First())
                    : itemTypes.TryGetValue(itemTypeName, out int tid) ? tid
                    : throw new InvalidOperationException($"Item Type '{itemTypeName}' was not found. Use Service, Inventory, or InventoryAssembly.");

                var itemCode = Get("ItemCode", r);
                var itemName = Get("ItemName", r);
                if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(itemName)) continue; // skip blank row
                if (string.IsNullOrWhiteSpace(itemCode))
                    throw new InvalidOperationException("Item Code is required.");
                if (string.IsNullOrWhiteSpace(itemName))
                    throw new InvalidOperationException("Item Name is required.");
                
                // When the code is not found, existingItemId stays 0, which is then used as the
                // ItemId of a new item.
                bool isUpdate = existingItems.TryGetValue(itemCode, out int existingItemId);
                
                var barcode = Get("Barcode", r);
                if (!string.IsNullOrWhiteSpace(barcode))
                {
                    // For example, with barcode B owned by item 7, a row updating item 7 passes,
                    // while a new item or a row updating item 9 fails. A barcode saved earlier in
                    // this call fails even for the same item.
                    int? takenByItemId = existingBarcodes.TryGetValue(barcode, out int bTaken) ? bTaken : (int?)null;
                    if ((takenByItemId.HasValue && (!isUpdate || takenByItemId.Value != existingItemId))
                        || seenBarcodesThisBatch.Contains(barcode))
                        throw new InvalidOperationException($"Barcode '{barcode}' is already assigned to another item.");
                }
                
                var unitCode = Get("BaseUnitCode", r);
                if (string.IsNullOrWhiteSpace(unitCode) || !units.TryGetValue(unitCode, out int unitId))
                    throw new InvalidOperationException($"Unit '{unitCode}' was not found. Configure it in Units first.");

                var sellPriceStr = Get("BaseSellPrice", r);
                if (!decimal.TryParse(sellPriceStr, out decimal sellPrice))
                    throw new InvalidOperationException($"Sell Price '{sellPriceStr}' is not a valid number.");

                decimal.TryParse(Get("BaseCostPrice", r), out decimal costPrice);
                var categoryName = Get("ItemCategoryName", r);
                bool isBatch = Get("TrackingMethod", r).Equals("BatchWise", StringComparison.OrdinalIgnoreCase);
                int.TryParse(Get("DefaultExpiryDayCount", r), out int expiryDays);

                var isActiveStr = Get("IsActive", r);
                bool isActive = string.IsNullOrWhiteSpace(isActiveStr)
                                || isActiveStr.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                                || isActiveStr.Equals("1");
                
                // A new code repeated within this call is rejected. An existing code may repeat,
                // and each repeat updates the item again. Rows inserted in an earlier batch are
                // found in existingItems on the next call and become updates.
                if (!isUpdate && seenItemCodesThisBatch.Contains(itemCode))
                    throw new InvalidOperationException($"Item Code '{itemCode}' appears more than once in this import file.");

                // ItemId is the existing id on update, or 0 on insert.
                var item = new Item
                {
                    ItemId = existingItemId,     
                    DefSalesTaxId   = (tax != null) ? tax.Id : 0,
                    DefPurchaseTaxId = (tax != null) ? tax.Id : 0,
                    TypeId = itemTypeId,
                    ItemCode = itemCode,
                    ItemName = itemName,
                    Description = Get("Description", r),
                    BaseSellPrice = sellPrice,
                    ItemCost = costPrice,
                    BarCode = barcode,
                    TrackingMethod = isBatch ? InventoryTrackingMethod.BatchWise : InventoryTrackingMethod.Normal,
                    IsActive = isActive ? 1 : 0,
                    UserIdAdd = userId
                };
                item.AccIdAsset  = pref.AccIdAsset ?? 0;
                item.AccIdIncome = pref.AccIdIncome ?? 0;      // Sales
                item.AccIdCogs = pref.AccIdCogs ?? 0;   // Cost of goods
                // The modifying user is recorded only on the update path, and the adding user is
                // set in both cases.
                if (isUpdate)
                    item.UserIdModify = userId;

                bool saved;
                if (isUpdate)
                    saved = await _itemRepo.UpdateWithAutoResolveAsync(item, categoryName, unitCode, Get("ItemSubCategoryName", r));
                else
                    saved = await _itemRepo.AddWithAutoResolveAsync(item, categoryName, unitCode, Get("ItemSubCategoryName", r));

                rowResult.Success = saved;      // isUpdate: update succeeded; else insert succeeded; false if either call returned false
                rowResult.ItemCode = itemCode;
                rowResult.WasUpdate = isUpdate;
                // Saved codes and barcodes feed the duplicate checks for the rest of this window
                // only.
                if (saved)
                {
                    seenItemCodesThisBatch.Add(itemCode);
                    if (!string.IsNullOrWhiteSpace(barcode)) seenBarcodesThisBatch.Add(barcode);
                }
            }
            catch (Exception ex)
            {
                rowResult.Success = false;
                rowResult.ErrorMessage = ex.Message;
            }

            result.Rows.Add(rowResult);
        }

        // These counts cover this window's processed rows, and blank rows are excluded because
        // they skip Rows.Add.
        result.SuccessCount = result.Rows.Count(r => r.Success);
        result.FailureCount = result.Rows.Count(r => !r.Success);

        // Clean up cache entry after final batch completes only
        // Final batch check - only remove cache on LAST batch
        if (batchEndExcelRow >= lastRow)
            _cache.Remove(request.UploadToken);

        return result;
    }
}
