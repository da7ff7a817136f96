/*
 * Imports a company's starting data from spreadsheets: customers, vendors, their opening balances,
 * items, opening stock and account balances, each named by a kind string. Customer, vendor,
 * balance and item sheets go to the client and item importers, which keep their own uploads.
 * Opening stock and account balances are read here by PreviewAsync into a static upload cache
 * tagged by tenant. ImportAsync then turns that upload into one posted inventory adjustment or one
 * posted journal. A caller gets the form shape from GetInfoAsync, uploads with PreviewAsync to
 * receive a token, then passes that token and a field-to-column mapping to ImportAsync, which
 * consumes the upload for the locally read kinds.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.CustomerRepo;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.CompanyRep;

/// <summary>
/// The SQL helpers called throughout (ExecuteScalarAsync, GetDataListAsync, GetDataSingleAsync)
/// come from MasterBase, which is built from the same tenant context.
/// </summary>
public class StartingDataRepository : MasterBase, IStartingDataRepository
{
    /// <summary>
    /// Handles the customer, vendor and party-balance sheets; its upload tokens, not this class's
    /// cache, back those four kinds.
    /// </summary>
    private readonly IClientImportRepository _clientImport;
    /// <summary>
    /// Handles item sheets and holds their upload tokens.
    /// </summary>
    private readonly IItemImportRepository _itemImport;
    /// <summary>
    /// Posts the single opening-stock adjustment built by ImportOpeningStockAsync.
    /// </summary>
    private readonly IInventoryAdjustmentRepository _adjustments;
    /// <summary>
    /// Posts the single opening journal built by ImportAccountBalancesAsync.
    /// </summary>
    private readonly IJournalVoucherRepository _journals;

    // Where a company's starting account balances are recorded, so that both
    // this screen and a rerun of it recognise the same journal.
    private const string AccountBalancesRef = "Opening balances";

    /// <summary>
    /// Only stores the collaborators; the tenant context goes to MasterBase, and TenantKey reads it
    /// later to tag cached uploads.
    /// </summary>
    public StartingDataRepository(
        ITenantContext tenantContext,
        IClientImportRepository clientImport,
        IItemImportRepository itemImport,
        IInventoryAdjustmentRepository adjustments,
        IJournalVoucherRepository journals) : base(tenantContext)
    {
        _clientImport = clientImport;
        _itemImport = itemImport;
        _adjustments = adjustments;
        _journals = journals;
    }

    /// <summary>The columns offered for each kind of data.</summary>
    private static List<StartingDataField> FieldsOf(string kind) => kind switch
    {
        "customers" or "vendors" => ClientImportFields.GetFields()
            .Select(f => new StartingDataField { Key = f.Key, Label = f.Label, IsRequired = f.IsRequired })
            .ToList(),
        "customer-balances" or "vendor-balances" => OpeningBalanceImportFields.GetFields()
            .Select(f => new StartingDataField { Key = f.Key, Label = f.Label, IsRequired = f.IsRequired })
            .ToList(),
        "items" => ItemImportFields.Fields
            .Select(f => new StartingDataField { Key = f.Key, Label = f.Label, IsRequired = f.IsRequired })
            .ToList(),
        "opening-stock" => OpeningStockFields,
        "account-balances" => AccountBalanceFields,
        _ => throw new InvalidOperationException($"Unknown kind of data: {kind}."),
    };

    /// <summary>
    /// Keys here are the names ImportOpeningStockAsync asks the Getter for, so renaming one breaks
    /// the lookup of that column; only the first two must be mapped for ImportAsync to proceed.
    /// </summary>
    private static readonly List<StartingDataField> OpeningStockFields =
    [
        new() { Key = "ItemCode", Label = "Item code", IsRequired = true },
        new() { Key = "Qty", Label = "Quantity (in the base unit)", IsRequired = true },
        new() { Key = "UnitCost", Label = "Unit cost (empty = the item's cost price)" },
        new() { Key = "BatchNo", Label = "Batch number (batch items)" },
        new() { Key = "ExpiryDate", Label = "Expiry date (batch items)" },
    ];

    /// <summary>
    /// Pairs with ImportAccountBalancesAsync in the same way: only AccNumber must be mapped, and an
    /// unmapped Debit or Credit column reads as zero.
    /// </summary>
    private static readonly List<StartingDataField> AccountBalanceFields =
    [
        new() { Key = "AccNumber", Label = "Account number (or name)", IsRequired = true },
        new() { Key = "Debit", Label = "Debit" },
        new() { Key = "Credit", Label = "Credit" },
        new() { Key = "Narration", Label = "Note" },
    ];

    /// <summary>Customers and vendors are both imported through ClientImportRepository.</summary>
    private static char TypeCodeOf(string kind) =>
        kind is "customers" or "customer-balances" ? 'C' : 'V';

    /// <summary>Who the posted journals and adjustments are recorded against.</summary>
    private async Task<int> AdminUserIdAsync()
    {
        // Takes the lowest Id among master users, so the choice is the same when several exist;
        // with no matching row MIN gives NULL, which becomes the error below.
        var id = await ExecuteScalarAsync<int?>("SELECT MIN(`Id`) FROM `TblAppUser` WHERE `IsMaster` = 1;");
        return id ?? throw new InvalidOperationException("The company has no administrator user. Run Optimize Database first.");
    }

    /// <summary>The shape of the setup form: who the company is, and what it chose to import.</summary>
    public async Task<StartingDataInfo> GetInfoAsync()
    {
        // Each count is awaited in turn inside the initializer, so the queries run one after
        // another. The Counts = { [...] = ... } form sets entries on the dictionary the object
        // already holds rather than assigning a new one. The opening-stock count covers every
        // posted TakingStock adjustment, and the account-balances count covers posted journals
        // carrying AccountBalancesRef.
        var info = new StartingDataInfo
        {
            CompanyName = await ExecuteScalarAsync<string?>("SELECT `Name` FROM `TblTenantCompany` LIMIT 1;"),
            Branches = (await GetDataListAsync<SetupListItem>(
                "SELECT `Id`, `Code`, `Name` FROM `TblBranch` ORDER BY `Id`;")).ToList(),
            Warehouses = (await GetDataListAsync<SetupListItem>(
                "SELECT `Id`, `Code`, `Name`, `BranchId` AS `ParentId` FROM `TblWarehouse` WHERE `IsActive` = 1 AND `IsVirtual` = 0 ORDER BY `Id`;")).ToList(),
            Counts =
            {
                ["customers"] = await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblClient` WHERE `TypeCode` = 'C';"),
                ["vendors"] = await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblClient` WHERE `TypeCode` = 'V';"),
                ["items"] = await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblItem`;"),
                ["customer-balances"] = await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblCustomerOpeningBalance`;"),
                ["vendor-balances"] = await ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblVendorOpeningBalance`;"),
                ["opening-stock"] = await ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblInventoryAdjustment` WHERE `Reason` = @Reason AND `Status` = @Posted;",
                    new { Reason = (int)InventoryAdjustmentReason.TakingStock, Posted = (int)InventoryAdjustmentStatus.Posted }),
                ["account-balances"] = await ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblJournalVoucherMaster` WHERE `RefNumber` = @Ref AND `Status` = @Posted;",
                    new { Ref = AccountBalancesRef, Posted = (int)JournalVoucherStatus.Posted }),
            },
        };
        // Every kind listed in StartingDataKinds.All gets its column list; a kind there that
        // FieldsOf doesn't know would make this throw.
        foreach (var (key, _, _) in StartingDataKinds.All)
        {
            info.Fields[key] = FieldsOf(key);
        }
        return info;
    }

    /// <summary>
    /// Keeps an uploaded sheet here until the import runs.
    /// Entries expire after a while, and are kept per tenant so one company can't take another's file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Upload> _uploads = new();
    /// <summary>
    /// Checked in two places: the sweep in PreviewAsync drops older entries, and TakeUpload refuses
    /// one that aged past it after the last sweep.
    /// </summary>
    private static readonly TimeSpan UploadLifetime = TimeSpan.FromHours(2);

    /// <summary>
    /// Cells in each row line up by index with Columns, since both come from the same non-blank
    /// header positions; RowNumber is the sheet's own row number, used in the per-row report.
    /// </summary>
    private sealed record Upload(
        List<string> Columns,
        List<(int RowNumber, List<string> Cells)> Rows,
        string TenantKey,
        DateTime CreatedUtc);

    /// <summary>
    /// Tags each upload with the tenant's connection string so TakeUpload can refuse a token
    /// presented under another tenant.
    /// </summary>
    private string TenantKey => tenantContext.ConnectionString ?? "";

    /// <summary>Reads the header row and the rows below it.</summary>
    public async Task<StartingDataPreview> PreviewAsync(string kind, Stream file, string fileName)
    {
        // Called only for its exception: an unknown kind fails here before any file is read.
        FieldsOf(kind); // validates the kind

        // Item codes, cost prices and opening balances are read by the importers.
        switch (kind)
        {
            // These kinds return the importer's own token and columns; nothing is stored in
            // _uploads for them, and the expiry sweep below doesn't run.
            case "items":
                var itemPreview = await _itemImport.UploadAndPreviewAsync(file, fileName);
                return new StartingDataPreview { UploadToken = itemPreview.UploadToken, Columns = itemPreview.ExcelColumns, RowCount = itemPreview.TotalRowCount };
            case "customers":
            case "vendors":
            case "customer-balances":
            case "vendor-balances":
                // The client lists and their opening balances preview through the same client
                // upload, told apart only by the C or V type code.
                var clientPreview = await _clientImport.UploadPreviewAsync(file, TypeCodeOf(kind));
                return new StartingDataPreview { UploadToken = clientPreview.UploadToken, Columns = clientPreview.ExcelColumns, RowCount = clientPreview.TotalRowCount };
        }

        // Forget anything an earlier, abandoned import left behind.
        foreach (var (key, upload) in _uploads.ToList())
        {
            if (DateTime.UtcNow - upload.CreatedUtc > UploadLifetime)
            {
                _uploads.TryRemove(key, out _);
            }
        }

        // Only the first worksheet is read; any other sheets in the workbook are ignored.
        using var wb = new XLWorkbook(file);
        var ws = wb.Worksheets.First();
        var header = ws.Row(1);
        var columns = new List<string>();
        var columnLetters = new List<int>();
        // The bound is the last used header cell, so trailing empty headings don't count; a sheet
        // with an empty first row gives no columns, and every data row then reads as empty and is
        // dropped.
        for (int c = 1; c <= (header.LastCellUsed()?.Address.ColumnNumber ?? 0); c++)
        {
            var name = header.Cell(c).GetString().Trim();
            // A blank heading drops its whole column, so data under it is never read.
            if (name.Length == 0)
            {
                continue;
            }
            // A duplicate header would make two columns indistinguishable.
            var unique = name;
            // The check ignores case, so headings "Qty", "qty" and "QTY" become "Qty", "qty (2)"
            // and "QTY (3)".
            for (int n = 2; columns.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
            {
                unique = $"{name} ({n})";
            }
            columns.Add(unique);
            // Stores the sheet column number of each kept heading, so a position in Columns maps
            // back to its sheet column.
            columnLetters.Add(c);
        }

        var rows = new List<(int RowNumber, List<string> Cells)>();
        // Data starts on row 2; when nothing is below the header, LastRowUsed is row 1 or null and
        // the loop runs zero times.
        for (int r = 2; r <= (ws.LastRowUsed()?.RowNumber() ?? 1); r++)
        {
            var cells = columnLetters.Select(c => ReadCell(ws.Row(r).Cell(c))).ToList();
            // Rows whose kept cells are all empty are skipped but leave their gap in RowNumber, so
            // reported rows still match the sheet.
            if (cells.Any(v => v is not null))
            {
                rows.Add((r, cells));
            }
        }

        // A fresh GUID keys the entry; the "N" format writes it as 32 hex digits without hyphens.
        var token = Guid.NewGuid().ToString("N");
        _uploads[token] = new Upload(columns, rows, TenantKey, DateTime.UtcNow);
        return new StartingDataPreview { UploadToken = token, Columns = columns, RowCount = rows.Count };
    }

    /// <summary>A date stays a date; numbers are rewritten without the formatting the sheet applied.</summary>
    private static string? ReadCell(IXLCell cell)
    {
        // Empty cells become null, which the Getter passes on and Number and Date treat as a
        // missing value.
        if (cell.IsEmpty())
        {
            return null;
        }
        // If a typed read or the decimal cast throws, for example on a number too large for
        // decimal, the cell falls back to its text below.
        try
        {
            if (cell.DataType == XLDataType.DateTime)
            {
                // Dates are written as yyyy-MM-dd so Date can parse them back in the invariant
                // culture, whatever display format the sheet used.
                return cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            if (cell.DataType == XLDataType.Number)
            {
                // Going through decimal drops the sheet's number format: a cell showing "1,234.50"
                // that holds 1234.5 comes out as "1234.5".
                return ((decimal)cell.GetDouble()).ToString(CultureInfo.InvariantCulture);
            }
        }
        catch (Exception) { }
        // Text cells, and any cell whose typed read failed, are returned trimmed, with
        // whitespace-only text treated as empty.
        var text = cell.GetString().Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>The upload, if it is still here; it is used up by the import either way.</summary>
    private Upload TakeUpload(string? token)
    {
        // TryRemove comes first, so the token is spent even when the tenant check or the age check
        // then fails; a null token never matches a stored GUID key.
        if (!_uploads.TryRemove(token ?? "", out var upload) || upload.TenantKey != TenantKey ||
            DateTime.UtcNow - upload.CreatedUtc > UploadLifetime)
        {
            throw new InvalidOperationException("The uploaded file has expired. Upload it again.");
        }
        return upload;
    }

    /// <summary>The chosen column for each field of the import.</summary>
    private static Func<List<string>, string, string?> Getter(Upload upload, List<StartingDataColumn> columns)
    {
        // Fields mapped to no column are left out, and a chosen column name not found in the
        // upload maps to -1; both later return null.
        var index = columns
            .Where(c => !string.IsNullOrWhiteSpace(c.ExcelColumn))
            .ToDictionary(c => c.FieldKey, c => upload.Columns.FindIndex(x =>
                string.Equals(x, c.ExcelColumn, StringComparison.OrdinalIgnoreCase)));
        // The bounds check covers an index of -1 or one past the row's cells. For example, with
        // Columns [Item code, Qty] and Qty mapped to "qty", get(row, "Qty") returns row[1].
        return (row, key) => index.TryGetValue(key, out var i) && i >= 0 && i < row.Count ? row[i] : null;
    }

    /// <summary>Numbers in a sheet are often written with thousands separators.</summary>
    private static decimal? Number(string? text)
    {
        // Blank means no value: callers pick a default with ??, such as zero for Debit or the item
        // cost for UnitCost.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Commas are stripped before parsing, so "12,500.75" reads as 12500.75; numeric cells were
        // already written invariantly by ReadCell, so this matters mostly for numbers typed as
        // text.
        if (!decimal.TryParse(text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            // The InvalidOperationException is caught by the row loops and becomes that row's
            // message rather than ending the import.
            throw new InvalidOperationException($"\"{text}\" is not a number.");
        }
        return value;
    }

    /// <summary>Dates are parsed in the invariant culture, as the sheet stores them.</summary>
    private static DateTime? Date(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Accepts the yyyy-MM-dd text ReadCell produces as well as other invariant forms; any time
        // part is dropped by .Date.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            throw new InvalidOperationException($"\"{text}\" is not a date.");
        }
        return value.Date;
    }

    /// <summary>
    /// The default arm handles account-balances: FieldsOf at the top has already thrown for any
    /// kind it doesn't know, so no other string reaches it.
    /// </summary>
    public async Task<StartingDataImportResult> ImportAsync(string kind, StartingDataImportRequest request)
    {
        // Required-column checks apply only to items, opening-stock and account-balances; mappings
        // for the four client kinds are passed to _clientImport as they are.
        foreach (var field in FieldsOf(kind).Where(f => f.IsRequired && kind is not ("customers" or "vendors" or "customer-balances" or "vendor-balances")))
        {
            if (!request.Columns.Any(c => c.FieldKey == field.Key && !string.IsNullOrWhiteSpace(c.ExcelColumn)))
            {
                throw new InvalidOperationException($"Choose the column for {field.Label}.");
            }
        }

        // Kinds marked dated by StartingDataKinds need a branch and a date up front, except
        // customers and vendors, whose importer is told per request whether a common branch or
        // date was given.
        if (StartingDataKinds.IsDated(kind) && kind is not ("customers" or "vendors"))
        {
            if (request.BranchId <= 0)
            {
                throw new InvalidOperationException("Choose the branch.");
            }
            if (request.Date is null)
            {
                throw new InvalidOperationException("Enter the starting date.");
            }
        }

        // Resolved before dispatch, so a company without a master user fails before any row is
        // read.
        var userId = await AdminUserIdAsync();
        return kind switch
        {
            "customers" or "vendors" => await ImportClientsAsync(kind, request, userId),
            "customer-balances" or "vendor-balances" => await ImportPartyBalancesAsync(kind, request, userId),
            "items" => await ImportItemsAsync(request, userId),
            "opening-stock" => await ImportOpeningStockAsync(request, userId),
            _ => await ImportAccountBalancesAsync(request, userId),
        };
    }

    private async Task<StartingDataImportResult> ImportClientsAsync(string kind, StartingDataImportRequest request, int userId)
    {
        // UseCommonBranch and UseCommonDate are true only when a branch or a date was actually
        // supplied, so leaving either empty turns that default off.
        var result = await _clientImport.ExecuteAsync(new ClientImportExecuteRequest
        {
            UploadToken = request.UploadToken,
            Mappings = request.Columns.Select(c => new ClientColumnMapping
            {
                FieldKey = c.FieldKey,
                ExcelColumnName = c.ExcelColumn,
            }).ToList(),
            DefaultBranchId = request.BranchId,
            DefaultOpeningBalanceDate = request.Date,
            UseCommonBranch = request.BranchId > 0,
            UseCommonDate = request.Date is not null,
        }, TypeCodeOf(kind), userId);

        // Successful rows report notes joined by JoinNotes, such as "Updated" for an existing
        // client; failed rows carry the importer's error text.
        return new StartingDataImportResult
        {
            TotalRows = result.TotalRows,
            SuccessCount = result.SuccessCount,
            FailureCount = result.FailureCount,
            Rows = result.Rows.Select(x => new StartingDataRowResult
            {
                RowNumber = x.RowNumber,
                Key = x.ClientCode ?? x.ClientName,
                Success = x.Success,
                Message = x.Success ? JoinNotes(x.WasUpdate ? "Updated" : null, x.Warning, x.OpeningBalanceNote) : x.ErrorMessage,
            }).ToList(),
        };
    }

    private static string? JoinNotes(params string?[] notes)
    {
        // Blank notes are dropped and the rest joined with spaces: ("Updated", null, "Balance
        // set") gives "Updated Balance set"; all blank gives null rather than an empty message.
        var text = string.Join(" ", notes.Where(n => !string.IsNullOrWhiteSpace(n)));
        return text.Length == 0 ? null : text;
    }

    private async Task<StartingDataImportResult> ImportPartyBalancesAsync(string kind, StartingDataImportRequest request, int userId)
    {
        // Collects the field keys that have a column, to see whether the sheet brings its own
        // dates.
        var columns = request.Columns.Where(c => !string.IsNullOrWhiteSpace(c.ExcelColumn)).Select(c => c.FieldKey).ToHashSet();
        // The common branch is always on, and the common date is on only when no mapped field key
        // contains "Date", so mapping any date column turns the form's date off.
        var result = await _clientImport.ImportOpeningBalancesBatchAsync(new OpeningBalanceImportRequest
        {
            UploadToken = request.UploadToken,
            Mappings = request.Columns.Select(c => new ClientColumnMapping
            {
                FieldKey = c.FieldKey,
                ExcelColumnName = c.ExcelColumn,
            }).ToList(),
            DefaultBranchId = request.BranchId,
            DefaultDate = request.Date,
            UseCommonBranch = true,
            UseCommonDate = !columns.Any(k => k.Contains("Date", StringComparison.OrdinalIgnoreCase)),
        }, TypeCodeOf(kind), userId, 0, int.MaxValue);

        // SuccessCount is counted from the returned rows rather than taken from the result. A
        // success message joins the voucher number, the action and the importer's message.
        return new StartingDataImportResult
        {
            TotalRows = result.TotalRows,
            SuccessCount = result.Rows.Count(x => x.Success),
            FailureCount = result.FailureCount,
            Rows = result.Rows.Select(x => new StartingDataRowResult
            {
                RowNumber = x.RowNumber,
                Key = x.ClientCode ?? x.ClientName,
                Success = x.Success,
                Message = x.Success
                    ? JoinNotes(x.FullVchNo, x.Action?.ToString(), x.Message)
                    : x.Message,
            }).ToList(),
        };
    }

    /// <summary>Items go through the item import, with the same column mapping.</summary>
    private async Task<StartingDataImportResult> ImportItemsAsync(StartingDataImportRequest request, int userId)
    {
        // Only the token and the mapping are passed; the request's branch and date aren't used for
        // items.
        var result = await _itemImport.ExecuteImportAsync(new ImportExecuteRequest
        {
            UploadToken = request.UploadToken,
            Mappings = request.Columns.Select(c => new ColumnMapping
            {
                FieldKey = c.FieldKey,
                ExcelColumnName = c.ExcelColumn,
            }).ToList(),
        }, userId);

        return new StartingDataImportResult
        {
            TotalRows = result.TotalRows,
            SuccessCount = result.SuccessCount,
            FailureCount = result.FailureCount,
            Rows = result.Rows.Select(x => new StartingDataRowResult
            {
                RowNumber = x.RowNumber,
                Key = x.ItemCode,
                Success = x.Success,
                Message = x.Success ? (x.WasUpdate ? "Updated" : null) : x.ErrorMessage,
            }).ToList(),
        };
    }

    /* ----------------------------- opening stock ----------------------------- */

    private async Task<StartingDataImportResult> ImportOpeningStockAsync(StartingDataImportRequest request, int userId)
    {
        // The upload is taken before the warehouse and equity checks, so any failure from here on
        // means the sheet must be uploaded again.
        var upload = TakeUpload(request.UploadToken);
        var get = Getter(upload, request.Columns);

        if (request.WarehouseId <= 0)
        {
            throw new InvalidOperationException("Choose the warehouse.");
        }
        // The adjustment is booked to the warehouse's own branch, not to request.BranchId.
        var warehouseBranch = await ExecuteScalarAsync<int?>("SELECT `BranchId` FROM `TblWarehouse` WHERE `Id` = @Id;", new { Id = request.WarehouseId });
        if (warehouseBranch is null)
        {
            throw new InvalidOperationException("The warehouse was not found.");
        }

        // The goods have to come from somewhere in the books, and this company's
        // preferences already say where.
        var equity = await ExecuteScalarAsync<int?>("SELECT `AccIdOpeningBalanceEquity` FROM `TblPreference` WHERE `Id` = 1;");
        // Read from preference row 1 and used later as AccIdInventoryAdjustmentOverride; without
        // it, no row of the sheet is read.
        if (equity is null)
        {
            throw new InvalidOperationException("Choose the Opening Balance Equity account in the company's preferences first.");
        }

        // TotalRows counts only the non-empty sheet rows that PreviewAsync kept.
        var result = new StartingDataImportResult { TotalRows = upload.Rows.Count };
        var lines = new List<InventoryAdjustmentDetail>();
        // An item in the same file twice would count its stock twice.
        var seen = new HashSet<int>();

        // Each row is checked on its own: an InvalidOperationException from any step ends that row
        // only and becomes its message. Other exception types, such as a database error, end the
        // whole import.
        foreach (var (rowNumber, row) in upload.Rows)
        {
            // Key is set before any check, so even a failed row reports the code it had.
            var code = get(row, "ItemCode")?.Trim();
            var rowResult = new StartingDataRowResult { RowNumber = rowNumber, Key = code };
            result.Rows.Add(rowResult);
            try
            {
                if (string.IsNullOrEmpty(code))
                {
                    throw new InvalidOperationException("The item code is empty.");
                }
                var item = await GetDataSingleAsync<OpeningStockItem>(
                    """
                    SELECT `ItemId`, `ItemName`, `TypeId`, `TrackingMethod`, `ItemCost`, `BaseUnitId` FROM `TblItem` WHERE `ItemCode` = @Code;
                    """, new { Code = code })
                    ?? throw new InvalidOperationException("No item has this code. Import the items first.");
                // Only goods items and spare parts carry stock; any other item type fails its row.
                if (item.TypeId is not ((int)ItemType.GoodsItem or (int)ItemType.SparePart))
                {
                    throw new InvalidOperationException("The item doesn't keep stock.");
                }
                // HashSet.Add returns false for an ItemId already seen, so the second occurrence
                // fails while the first stays valid; with one failure nothing is posted.
                if (!seen.Add(item.ItemId))
                {
                    throw new InvalidOperationException("The item is in the file twice.");
                }

                var qty = Number(get(row, "Qty")) ?? throw new InvalidOperationException("The quantity is empty.");
                if (qty < 0)
                {
                    throw new InvalidOperationException("The quantity can't be negative.");
                }
                // A blank UnitCost falls back to the item's stored cost; a zero typed in the sheet
                // is kept as zero.
                var rate = Number(get(row, "UnitCost")) ?? item.ItemCost;
                if (rate < 0)
                {
                    throw new InvalidOperationException("The unit cost can't be negative.");
                }

                // Quantities are taken in the item's base unit, matching the Qty column's label.
                var line = new InventoryAdjustmentDetail
                {
                    ItemId = item.ItemId,
                    ItemCode = code,
                    ItemName = item.ItemName,
                    UnitId = item.BaseUnitId,
                    NewQty = qty,
                    Rate = rate,
                    TrackingMethod = item.TrackingMethod,
                };

                // For batch-tracked items only the increase over current stock gets a batch; other
                // lines carry just the new quantity.
                if (item.TrackingMethod == InventoryTrackingMethod.BatchNo)
                {
                    // What the warehouse already holds of the item, counted in and out by flow.
                    const string FlowOfLedger = """
                        SELECT COALESCE(SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END), 0)
                        FROM `TblStockLedger` WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `StockStatus` = 1;
                        """;
                    // Counts in-flow as plus and out-flow as minus for this item in this
                    // warehouse; COALESCE gives 0 when no ledger rows exist.
                    var existing = await ExecuteScalarAsync<decimal>(FlowOfLedger, new { ItemId = item.ItemId, WarehouseId = request.WarehouseId });
                    // For batch items a quantity below the current stock is refused; the message
                    // sends the user to lower it by other means.
                    if (qty < existing)
                    {
                        throw new InvalidOperationException($"The warehouse already has {existing:0.####}; reduce batch stock in Fiscal instead.");
                    }
                    // Only the difference from the stock already there goes into a batch.
                    if (qty > existing)
                    {
                        // Example: 10 already in the warehouse and 25 in the sheet gives one
                        // allocation of 15; equal quantities add no allocation at all.
                        var batch = get(row, "BatchNo")?.Trim();
                        if (string.IsNullOrEmpty(batch))
                        {
                            // Without a batch number, the batch is named OB- plus the starting
                            // date as yyyyMMdd, so every unnamed batch in one import shares that
                            // name.
                            batch = $"OB-{request.Date:yyyyMMdd}";
                        }
                        // BatchNumber and ManBatchNumber get the same text; a blank expiry gives a
                        // null ExpiryDate, and an unreadable one fails the row through Date.
                        line.BatchAllocations.Add(new BatchAllocation
                        {
                            BatchNumber = batch,
                            ManBatchNumber = batch,
                            ExpiryDate = Date(get(row, "ExpiryDate")),
                            Qty = qty - existing,
                        });
                    }
                }

                lines.Add(line);
                rowResult.Success = true;
            }
            catch (InvalidOperationException ex)
            {
                rowResult.Message = ex.Message;
            }
        }

        // All or nothing: one bad row, or no usable lines, posts nothing and marks the good rows
        // as not posted too.
        result.FailureCount = result.Rows.Count(r => !r.Success);
        if (result.FailureCount > 0 || lines.Count == 0)
        {
            foreach (var r in result.Rows.Where(r => r.Success))
            {
                r.Success = false;
                r.Message = "Not posted: fix the other rows first.";
            }
            result.SuccessCount = 0;
            // Reached only when the upload had no rows, since every row either adds a line or
            // fails.
            if (lines.Count == 0 && result.FailureCount == 0)
            {
                throw new InvalidOperationException("The file has no rows.");
            }
            return result;
        }

        // Precondition: request.Date must be set; the time of day is dropped.
        var adjustment = new InventoryAdjustmentMaster
        {
            VchDateTime = request.Date!.Value.Date,
            BranchId = warehouseBranch.Value,
            WarehouseId = request.WarehouseId,
            Reason = InventoryAdjustmentReason.TakingStock,
            Note = "Opening stock (Starting data import)",
            Status = InventoryAdjustmentStatus.Posted,
            AccIdInventoryAdjustmentOverride = equity.Value,
            UserIdAdd = userId,
            Details = lines,
        };
        // FullVchNo is read after AddAsync and reported as the result's document.
        await _adjustments.AddAsync(adjustment);
        // SuccessCount equals the number of posted lines, which here is every row.
        result.SuccessCount = lines.Count;
        result.Document = adjustment.FullVchNo;
        return result;
    }

    /* ----------------------------- account balances ----------------------------- */

    private async Task<StartingDataImportResult> ImportAccountBalancesAsync(StartingDataImportRequest request, int userId)
    {
        // As with opening stock, the upload is consumed before any check below can fail.
        var upload = TakeUpload(request.UploadToken);
        var get = Getter(upload, request.Columns);

        var equity = await ExecuteScalarAsync<int?>("SELECT `AccIdOpeningBalanceEquity` FROM `TblPreference` WHERE `Id` = 1;");
        if (equity is null)
        {
            throw new InvalidOperationException("Choose the Opening Balance Equity account in the company's preferences first.");
        }
        // Receivables and payables belong to customers and vendors; stock comes
        // from the stock itself. Entered here, they would stand alone.
        var inventory = await ExecuteScalarAsync<int?>("SELECT `AccIdAsset` FROM `TblPreference` WHERE `Id` = 1;");
        // Inventory may be null, and then the inventory check below never matches. Without a base
        // currency no row is read.
        var currencyId = await ExecuteScalarAsync<int?>("SELECT `CurrencyId` FROM `TblTenantCurrency` WHERE `IsBaseCurrency` = 1 LIMIT 1;");
        if (currencyId is null)
        {
            throw new InvalidOperationException("The company has no base currency.");
        }

        // Accounts are matched by number first, then by name.
        var accounts = (await GetDataListAsync<(int Id, string? AccNumber, string AccName, int AccTypeId, bool IsGroup)>(
            "SELECT `Id`, `AccNumber`, `AccName`, `AccTypeId`, `IsGroup` FROM `TblAccount` WHERE `IsActive` = 1;")).ToList();

        var result = new StartingDataImportResult { TotalRows = upload.Rows.Count };
        var details = new List<JournalVoucherDetail>();

        // Same per-row pattern as opening stock: an InvalidOperationException marks one row
        // failed, anything else stops the import.
        foreach (var (rowNumber, row) in upload.Rows)
        {
            var key = get(row, "AccNumber")?.Trim();
            var rowResult = new StartingDataRowResult { RowNumber = rowNumber, Key = key };
            result.Rows.Add(rowResult);
            try
            {
                if (string.IsNullOrEmpty(key))
                {
                    throw new InvalidOperationException("The account is empty.");
                }
                // The number is tried first and the name only when no number matches, so a name
                // that equals another account's number resolves to that number's account. Both
                // comparisons ignore case.
                var matches = accounts.Where(a => string.Equals(a.AccNumber, key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0)
                {
                    matches = accounts.Where(a => string.Equals(a.AccName, key, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (matches.Count == 0)
                {
                    throw new InvalidOperationException("No account has this number or name.");
                }
                // Two accounts with the same name can't be told apart, so the row is refused
                // rather than picking one.
                if (matches.Count > 1)
                {
                    throw new InvalidOperationException("More than one account has this name; use the account number.");
                }
                var account = matches[0];
                // Once matched, the row's key shows the account's number and name instead of what
                // was typed.
                rowResult.Key = account.AccNumber + " " + account.AccName;
                if (account.IsGroup)
                {
                    throw new InvalidOperationException("This is a group; use one of its accounts.");
                }
                // Receivable, payable, equity and inventory accounts are refused because their
                // balances come from the party balances, the balancing line and the opening stock.
                if (account.AccTypeId is (int)AccountType.Receivables or (int)AccountType.Payables)
                {
                    throw new InvalidOperationException("Receivables and payables come from the customer and vendor opening balances.");
                }
                if (account.Id == equity)
                {
                    throw new InvalidOperationException("Opening Balance Equity is filled in automatically.");
                }
                if (account.Id == inventory)
                {
                    throw new InvalidOperationException("The inventory account is filled in by the opening stock.");
                }

                // Both columns may be filled and only the net counts: debit 100 and credit 30 make
                // a 70 debit line, debit 30 and credit 100 a 70 credit line.
                var debit = Number(get(row, "Debit")) ?? 0;
                var credit = Number(get(row, "Credit")) ?? 0;
                if (debit < 0 || credit < 0)
                {
                    throw new InvalidOperationException("Debit and credit can't be negative; put the amount in the other column.");
                }
                var net = debit - credit;
                // A zero net counts as a successful row but adds no line, so a sheet of only zeros
                // ends in the no-balances error.
                if (net == 0)
                {
                    rowResult.Success = true;
                    rowResult.Message = "Zero balance, skipped.";
                    continue;
                }

                // A blank Note cell reads as null, so the line falls back to the shared reference
                // text.
                details.Add(new JournalVoucherDetail
                {
                    AccId = account.Id,
                    DrAmount = net > 0 ? net : 0,
                    CrAmount = net < 0 ? -net : 0,
                    Narration = get(row, "Narration") ?? AccountBalancesRef,
                });
                rowResult.Success = true;
            }
            catch (InvalidOperationException ex)
            {
                rowResult.Message = ex.Message;
            }
        }

        result.FailureCount = result.Rows.Count(r => !r.Success);
        // Same all-or-nothing rule as opening stock.
        if (result.FailureCount > 0 || details.Count == 0)
        {
            foreach (var r in result.Rows.Where(r => r.Success))
            {
                r.Success = false;
                r.Message = "Not posted: fix the other rows first.";
            }
            // Reached when the sheet was empty or every row netted to zero.
            if (details.Count == 0 && result.FailureCount == 0)
            {
                throw new InvalidOperationException("The file has no balances.");
            }
            return result;
        }

        // The journal has to balance, so whatever isn't in the list is put against
        // Opening Balance Equity - the balance that is worked out, not typed.
        var rest = details.Sum(l => l.DrAmount) - details.Sum(l => l.CrAmount);
        // Worked example: lines debiting 50000 and crediting 20000 leave rest 30000, added as a
        // 30000 credit to equity; a net credit becomes an equity debit instead.
        if (rest != 0)
        {
            details.Add(new JournalVoucherDetail
            {
                AccId = equity.Value,
                DrAmount = rest < 0 ? -rest : 0,
                CrAmount = rest > 0 ? rest : 0,
                Narration = "Balancing amount",
            });
        }

        // Booked in the base currency at rate 1 on the chosen branch, and tagged with
        // AccountBalancesRef so GetInfoAsync counts it as a posted opening journal.
        var journal = new JournalVoucherMaster
        {
            VchDateTime = request.Date!.Value.Date,
            BranchId = request.BranchId,
            CurrencyId = currencyId.Value,
            ExchangeRate = 1m,
            Status = JournalVoucherStatus.Posted,
            RefNumber = AccountBalancesRef,
            Narration = "Account balances on the starting date (Starting data import)",
            UserIdAdd = userId,
            Details = details.Select((l, i) =>
            {
                // Line numbers run from 1 in list order, including the equity line when present;
                // Select sets them on the existing detail objects.
                l.LineNo = i + 1;
                return l;
            }).ToList(),
        };
        await _journals.AddAsync(journal);
        // Counts successful rows, zero-balance rows included, not journal lines.
        result.SuccessCount = result.Rows.Count(r => r.Success);
        result.Document = journal.FullVchNo;
        return result;
    }

    /// <summary>The item fields the opening stock import needs.</summary>
    private class OpeningStockItem
    {
        /// <summary>
        /// Property names match the SELECT's column names, which is how GetDataSingleAsync fills
        /// them.
        /// </summary>
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public int TypeId { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public decimal ItemCost { get; set; }
        public int BaseUnitId { get; set; }
    }

    /// <summary>The blank file, with the expected headings and a sample row.</summary>
    public byte[] BuildSampleFile(string kind)
    {
        // Throws for an unknown kind through FieldsOf, before any workbook is made.
        var fields = FieldsOf(kind);
        // Only opening-stock and account-balances get a sample row; every other kind yields
        // headings alone.
        var sample = kind switch
        {
            "opening-stock" => new Dictionary<string, object?>
            {
                ["ItemCode"] = "ITM-0001",
                ["Qty"] = 25,
                ["UnitCost"] = 12.5,
            },
            "account-balances" => new Dictionary<string, object?>
            {
                ["AccNumber"] = "110003",
                ["Debit"] = 50000,
            },
            _ => new Dictionary<string, object?>(),
        };

        using var workbook = new XLWorkbook();
        // Excel caps sheet names at 31 characters, so a longer title falls back to the kind
        // string.
        var sheet = workbook.Worksheets.Add(StartingDataKinds.TitleOf(kind).Length > 31
            ? kind : StartingDataKinds.TitleOf(kind));
        // Headings are the field labels in FieldsOf order, one per column starting at A.
        for (int c = 0; c < fields.Count; c++)
        {
            var cell = sheet.Cell(1, c + 1);
            cell.Value = fields[c].Label;
            cell.Style.Font.Bold = true;
            // The required ones, so the person filling it in doesn't miss them.
            if (fields[c].IsRequired)
            {
                cell.Style.Fill.BackgroundColor = XLColor.LightYellow;
            }
            // Samples are looked up by field key, so a sample key with no matching field is never
            // written.
            if (sample.TryGetValue(fields[c].Key, out var value))
            {
                // int and double values stay numeric cells; anything else is written as text.
                sheet.Cell(2, c + 1).Value = value switch
                {
                    int i => (XLCellValue)i,
                    double d => d,
                    _ => value!.ToString(),
                };
            }
        }
        // The header row stays visible while scrolling, and column widths fit the headings and
        // sample.
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // Returns the saved .xlsx bytes; the using declarations dispose the stream and the
        // workbook afterwards.
        return stream.ToArray();
    }
}
