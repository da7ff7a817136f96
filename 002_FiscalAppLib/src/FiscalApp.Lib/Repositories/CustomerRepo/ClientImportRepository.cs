/*
 * Imports customers or vendors from an Excel workbook in two phases: UploadPreviewAsync parses the
 * first worksheet into rows held in a static cache under a random token, and later calls use that
 * token to map Excel columns to field keys and process a slice of the rows. ExecuteBatchAsync
 * creates or updates clients and can attach an opening balance to each row, while
 * ImportOpeningBalancesBatchAsync only posts opening balances to clients that already exist. Both
 * build an ImportContext per call, an in-memory snapshot of lookups, branches, rates and existing
 * clients that the rows keep updating, and both hand balances to the customer or vendor
 * opening-balance repository. Each row succeeds or fails on its own, and the cached upload is
 * dropped once a batch reaches the last row. BuildOpeningBalanceTemplateAsync writes a workbook
 * prefilled with current balances for editing and re-upload.
 */
using ClosedXML.Excel;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VendorRepo;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.VendorModels;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Repositories.CustomerRepo
{
    /// <summary>
    /// Relies on members inherited from MasterBase, such as SqlQuery, DapperConnection, the Get and
    /// Execute helpers, IsUserAuthorizeAsync and tenantContext. Every query here assigns the shared
    /// SqlQuery field just before running it, so the statements are awaited one at a time.
    /// </summary>
    public class ClientImportRepository : MasterBase, IClientImportRepository
    {
        /// <summary>
        /// The two opening-balance repositories do the actual balance save. The branch-access
        /// repository supplies the user's branches for the context and the template.
        /// </summary>
        public ClientImportRepository(ITenantContext tenantContext,
            ICustomerOpeningBalanceRepository customerOBRepo,
            IVendorOpeningBalanceRepository vendorOBRepo,
            IUserBranchAccessRepository branchAccessRepo)
            : base(tenantContext)
        {
            _customerOBRepo = customerOBRepo;
            _vendorOBRepo = vendorOBRepo;
            _branchAccessRepo = branchAccessRepo;
        }

        private readonly ICustomerOpeningBalanceRepository _customerOBRepo;
        private readonly IVendorOpeningBalanceRepository _vendorOBRepo;
        private readonly IUserBranchAccessRepository _branchAccessRepo;

        // Upload-token cache. The parsed rows are kept server-side for the life of the import,
        // and the entry is released once every batch has been posted.
        // Static because each request resolves a brand-new repository instance.
        private static readonly ConcurrentDictionary<string, UploadEntry> _uploadCache = new();
        /// <summary>
        /// An upload older than two hours is refused by GetUpload and removed by the next
        /// PurgeExpiredUploads. The clock starts in UploadPreviewAsync and later batches do not
        /// extend it.
        /// </summary>
        private static readonly TimeSpan UploadLifetime = TimeSpan.FromHours(2);

        /// <summary>
        /// TryParseExact tries these in order, so yyyy-MM-dd comes first, which is also the form
        /// ReadCell writes for date-typed cells. Every slash, dash or dot format with the year last
        /// is day-first, and none is month-first, so such a date is read as day then month. MMM
        /// uses the invariant English month abbreviations.
        /// </summary>
        private static readonly string[] DateFormats = [
            "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy",
            "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy",
            "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy",
            "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss"
        ];

        /// <summary>
        /// Per-token state. Rows pairs each kept sheet row number with its cells in header-column
        /// order, and a cell can be null when blank. Columns holds the de-duplicated header names
        /// whose positions index those cells. TenantKey and CreatedUtc are what GetUpload checks.
        /// </summary>
        private sealed class UploadEntry
        {
            public required List<(int RowNumber, List<string> Cells)> Rows { get; init; }
            public required List<string> Columns { get; init; }
            public required string TenantKey { get; init; }
            public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

            // Rows may repeat a client. Only the first row for a client may post its opening
            // balance; later ones are rejected.
            public ConcurrentDictionary<int, int> ProcessedClients { get; } = new(); // ClientId -> first RowNumber
        }

        // Who the upload belongs to must match who executes it (connection string is the
        // per-company database key in this multi-tenant app).
        private string TenantKey => tenantContext.ConnectionString ?? "";

        /// <summary>
        /// A blank, unknown, other-tenant or expired token all throw the same message, so the
        /// caller has one "upload again" path. An expired entry is only rejected here. Removing it
        /// is left to PurgeExpiredUploads.
        /// </summary>
        private UploadEntry GetUpload(string uploadToken)
        {
            if (string.IsNullOrWhiteSpace(uploadToken) || !_uploadCache.TryGetValue(uploadToken, out var entry)
                || entry.TenantKey != TenantKey || DateTime.UtcNow - entry.CreatedUtc > UploadLifetime)
                throw new InvalidOperationException("Upload session expired. Please upload the file again.");
            return entry;
        }

        /// <summary>
        /// Runs only at the start of UploadPreviewAsync, so entries from abandoned imports stay in
        /// memory until the next upload by any tenant. ToList collects the expired keys first, and
        /// each is then removed by key.
        /// </summary>
        private static void PurgeExpiredUploads()
        {
            foreach (var kv in _uploadCache.Where(kv => DateTime.UtcNow - kv.Value.CreatedUtc > UploadLifetime).ToList())
                _uploadCache.TryRemove(kv.Key, out _);
        }

        /// <summary>
        /// The long cast keeps skip + take from overflowing when ExecuteAsync passes int.MaxValue.
        /// With 250 rows, skip 200 and take 100 give 300 ≥ 250, so the token is released, while
        /// skip 0 and take 100 give 100 and keep it. Removing the entry does not affect a request
        /// already holding its reference. Any later call with the token gets the expired message.
        /// </summary>
        private static void ReleaseUploadIfDone(string uploadToken, UploadEntry entry, int skip, int take)
        {
            if ((long)skip + take >= entry.Rows.Count)
                _uploadCache.TryRemove(uploadToken, out _);
        }

        // Dates and numbers are read by type, so they arrive in a format TryParseDate and
        // TryParseAmount can recognise rather than as "44927" or "5000.00000000001".
        private static string? ReadCell(IXLCell cell)
        {
            // An empty cell gives null so callers can tell a blank from text. Whitespace-only text
            // also becomes null further down.
            if (cell.IsEmpty()) return null;

            try
            {
                switch (cell.DataType)
                {
                    // A date-typed cell loses its time of day and comes out as yyyy-MM-dd, the
                    // first entry in DateFormats.
                    case XLDataType.DateTime:
                        var dateTime = cell.GetDateTime();
                        return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                    // The explicit double-to-decimal conversion throws OverflowException for NaN,
                    // infinity or values beyond decimal's range. The catch then falls back to
                    // reading the cell as a string.
                    case XLDataType.Number:
                        // Converting through decimal drops binary noise such as
                        // 0.79430000000000001 → 0.7943.
                        return ((decimal)cell.GetDouble()).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                // Fall through to the plain string read.
            }

            // Reached for text, booleans and other types, and after any typed read that threw.
            var text = cell.GetString().Trim();
            return text.Length == 0 ? null : text;
        }

        // ----------------------------------------------------------------
        // Upload: read the header row and hand the columns to the browser for mapping.
        // ----------------------------------------------------------------

        public Task<ClientImportPreviewResult> UploadPreviewAsync(Stream fileStream, char typeCode)
        {
            // Only the first worksheet is read, with row 1 as the header. The work runs
            // synchronously and the result is wrapped in a completed task. Only the extracted
            // strings outlive the using block.
            ValidateTypeCode(typeCode);
            PurgeExpiredUploads();

            using var wb = new XLWorkbook(fileStream);
            var ws = wb.Worksheets.First();

            var headerRow = ws.Row(1);
            // A header row with no used cells gives lastCol 0 and no columns. Every data row is
            // then an empty list, which All treats as all-null, so TotalRowCount is 0.
            var lastCol = headerRow.LastCellUsed()?.Address.ColumnNumber ?? 0;

            // Header names are trimmed, and duplicates such as "Client Name " next to
            // "Client Name" get a numbered suffix so each column can be mapped on its own.
            var columns = new List<string>();
            var columnIndexes = new List<int>();
            for (int c = 1; c <= lastCol; c++)
            {
                var raw = headerRow.Cell(c).GetString().Trim();
                // A blank header drops the whole column, and its data cells are never read.
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var name = raw;
                var n = 2;
                // The comparison ignores case. Headers "Name", "name", "Name" become "Name", "name
                // (2)" and then "Name (3)", because "Name (2)" already matches "name (2)".
                while (columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                    name = $"{raw} ({n++})";

                columns.Add(name);
                // Keeps the sheet column number for each kept header, so each cell list stays
                // aligned with columns even when blank-header columns are skipped.
                columnIndexes.Add(c);
            }

            // LastRowUsed looks at every column, including ones without a header, so trailing rows
            // with data only there are visited and then dropped below.
            var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
            var dataRows = new List<(int RowNumber, List<string> Cells)>();
            for (int r = 2; r <= lastRow; r++)
            {
                var row = ws.Row(r);
                if (row.IsEmpty()) continue;

                var cells = columnIndexes.Select(c => ReadCell(row.Cell(c))).ToList();
                // A row whose only content sits in skipped columns is dropped. The stored
                // RowNumber is the sheet row, so messages point at the line the user sees in
                // Excel.
                if (cells.All(v => v == null)) continue;

                dataRows.Add((r, cells!));
            }

            // A 32-character hex GUID is the only key to the cached rows, and it is bound to the
            // current tenant's connection string.
            var token = Guid.NewGuid().ToString("N");
            _uploadCache[token] = new UploadEntry { Rows = dataRows, Columns = columns, TenantKey = TenantKey };

            return Task.FromResult(new ClientImportPreviewResult
            {
                UploadToken = token,
                ExcelColumns = columns,
                TotalRowCount = dataRows.Count
            });
        }

        // ----------------------------------------------------------------
        // Execute (full): clients + opening balances on the clients screen.
        // ----------------------------------------------------------------

        public Task<ClientImportExecuteResult> ExecuteAsync(ClientImportExecuteRequest request, char typeCode, int userId)
            => ExecuteBatchAsync(request, typeCode, userId, 0, int.MaxValue);

        /// <summary>
        /// ExecuteAsync calls this with skip 0 and take int.MaxValue to run every row at once, and
        /// batched callers pass growing skip values against the same token. The context and the
        /// modify right are loaded fresh for each batch. Clients created by earlier batches are
        /// therefore found from the database, and MaxClientCodeId restarts from the stored maximum.
        /// </summary>
        public async Task<ClientImportExecuteResult> ExecuteBatchAsync(ClientImportExecuteRequest request,
            char typeCode, int userId, int skip, int take)
        {
            ValidateTypeCode(typeCode);
            var upload = GetUpload(request.UploadToken);

            // Use ClientCode or ClientName, one of the two, to identify the client

            bool hasMatchKey = request.Mappings.Any(m =>
                (m.FieldKey == "ClientCode" || m.FieldKey == "ClientName") && !string.IsNullOrWhiteSpace(m.ExcelColumnName));
            // Only the mapping is checked here. Whether a given row actually holds a code or name
            // is checked per row in ImportClientRowAsync.
            if (!hasMatchKey)
                throw new InvalidOperationException("Map the Client Code or Client Name column so rows can be matched.");

            var get = BuildGetter(upload, request.Mappings);
            var ctx = await LoadContextAsync(typeCode, userId);

            // Any type code other than 'C' maps to Vendor. ValidateTypeCode has already limited it
            // to 'V'.
            var auth = typeCode == 'C' ? AppActivity.Customer : AppActivity.Vendor;
            // Checked once per batch. It gates only updates of existing clients.
            var canModify = await IsUserAuthorizeAsync(userId, auth, RightType.Modify);

            // TotalRows counts the whole upload, while the row list and the success and failure
            // counts cover only this batch's slice.
            var result = new ClientImportExecuteResult { TotalRows = upload.Rows.Count };
            using var cn = DapperConnection();
            // One connection serves this batch's client reads and writes. Opening balances are
            // saved through the other repositories instead.
            if (cn.State == ConnectionState.Closed) cn.Open();

            foreach (var (rowNumber, cells) in upload.Rows.Skip(skip).Take(take))
            {
                var rowResult = new ClientImportRowResult { RowNumber = rowNumber };
                try
                {
                    // Any exception, including UnauthorizedAccessException and the validation
                    // messages, becomes this row's ErrorMessage, and the loop moves on to the next
                    // row.
                    await ImportClientRowAsync(cn, cells, get, ctx, request, typeCode, userId, canModify, rowResult);
                    rowResult.Success = true;
                }
                catch (Exception ex)
                {
                    rowResult.Success = false;
                    rowResult.ErrorMessage = ex.Message;
                }
                result.Rows.Add(rowResult);
            }

            result.SuccessCount = result.Rows.Count(r => r.Success);
            result.FailureCount = result.Rows.Count(r => !r.Success);

            // Runs only after the loop finishes, so if the method throws earlier, for example
            // while loading the context, the token stays cached.
            ReleaseUploadIfDone(request.UploadToken, upload, skip, take);
            return result;
        }

        /// <summary>
        /// Works in two stages: match or create the client in TblClient, then optionally post an
        /// opening balance. Lookup misses and a bad credit limit become warnings. A missing
        /// identity, over-long values, an ambiguous name or a missing right throw and fail the row.
        /// The context is updated after each write, so later rows in the same batch see the new or
        /// renamed client.
        /// </summary>
        private async Task ImportClientRowAsync(IDbConnection cn, List<string> row, Func<List<string>, string, string?> get,
            ImportContext ctx, ClientImportExecuteRequest request, char typeCode, int userId, bool canModify, ClientImportRowResult rowResult)
        {
            var code = get(row, "ClientCode");
            var clientName = get(row, "ClientName");
            rowResult.ClientCode = code;
            rowResult.ClientName = clientName;

            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(clientName))
                throw new InvalidOperationException("Client Code and Client Name are both empty.");

            // Lengths are measured after the getter has trimmed the cell.
            if (clientName?.Length > 150) throw new InvalidOperationException("Client Name cannot be longer than 150 characters.");
            if (code?.Length > 50) throw new InvalidOperationException("Client Code cannot be longer than 50 characters.");

            // Anything that didn't resolve cleanly still imports — the field is left blank/default
            // and reported as a warning — so one bad lookup value can't cost the whole row.
            var warnings = new List<string>();

            // ---- match or create the client ----

            ClientRef? existing = !string.IsNullOrWhiteSpace(code) ? ctx.FindByCode(code) : null;
            // A code that is given but unknown falls back to a unique name match. FindSingleByName
            // throws when the name is shared, which fails the row.
            if (existing == null && !string.IsNullOrWhiteSpace(clientName))
            {
                existing = FindSingleByName(ctx, clientName, typeCode);
                if (existing != null && !string.IsNullOrWhiteSpace(code))
                    warnings.Add($"Code '{code}' not found; matched by name, code kept as {existing.ClientCode}");
            }

            // Reaching here with a code but no name means the code matched nothing, and a new
            // client cannot be created without a name.
            if (existing == null && string.IsNullOrWhiteSpace(clientName))
                throw new InvalidOperationException(
                    $"No {(typeCode == 'C' ? "customer" : "vendor")} with code '{code}'. Client Name is required to add a new one.");

            // Each lookup is trimmed and ignores case. Countries, cities, payment terms and modes
            // match by name, and currency matches by its code. A value that is not found is warned
            // and left null, which later means "keep current" on update or a default on insert.
            int? countryId = Resolve(ctx.Countries, "CountryName", "Country");
            int? cityId = Resolve(ctx.Cities, "CityName", "City");
            int? currencyId = Resolve(ctx.Currencies, "CurrencyCode", "Currency");
            int? payTermId = Resolve(ctx.PayTerms, "PayTermName", "Payment term");
            int? payModeId = Resolve(ctx.PayModes, "PayModeName", "Payment mode");

            decimal? creditLimit = null;
            var creditRaw = get(row, "CreditLimit");
            if (!string.IsNullOrWhiteSpace(creditRaw))
            {
                // A negative value such as "(500)" parses to -500 and is reported as invalid, the
                // same as unparsable text.
                if (TryParseAmount(creditRaw, out var cl) && cl >= 0) creditLimit = cl;
                else warnings.Add($"Credit limit '{creditRaw}' is not a valid amount");
            }

            // Declared after its calls, which local functions allow. It captures row, get and
            // warnings, so every miss lands in this row's warning list.
            int? Resolve(Dictionary<string, int> dict, string fieldKey, string label)
            {
                var value = get(row, fieldKey);
                if (string.IsNullOrWhiteSpace(value)) return null;
                if (dict.TryGetValue(value, out var id)) return id;
                warnings.Add($"{label} '{value}' not found");
                return null;
            }

            // Free-text fields arrive as trimmed strings, or null for blank cells, and are not
            // checked for length or format here.
            var fields = (
                CompanyName: get(row, "CompanyName"),
                ContactPerson: get(row, "ContactPerson"),
                PhoneNo: get(row, "PhoneNo"),
                Email: get(row, "Email"),
                BillAddress: get(row, "BillAddress"),
                ShipAddress: get(row, "ShipAddress"),
                VatRegNo: get(row, "VatRegNo")
            );

            if (existing != null)
            {
                // Only updates need the Modify right. The insert branch below does not consult
                // canModify.
                if (!canModify)
                    throw new UnauthorizedAccessException(
                        $"'{existing.ClientCode}' already exists and you are not authorised to modify {(typeCode == 'C' ? "customers" : "vendors")}.");

                // Currency is only changed when the client has no journal entries yet.
                if (currencyId != null && currencyId != existing.CurrencyId)
                {
                    // Any journal entry for this client blocks the currency change. The rest of
                    // the update still goes through.
                    SqlQuery = "SELECT EXISTS(SELECT 1 FROM `TblJournalEntry` WHERE `ClientId` = @Id);";
                    var hasTransactions = await cn.ExecuteScalarAsync<bool>(SqlQuery, new { Id = existing.Id });
                    if (hasTransactions)
                    {
                        warnings.Add("Currency not changed because the client already has transactions");
                        currencyId = null;
                    }
                }

                // A client in a group may only be in the group's currency.
                if (currencyId != null && currencyId != existing.CurrencyId)
                {
                    // Runs only if the currency survived the journal check.
                    // ClientGroupCurrencyRule.CheckAsync is given the client with its proposed
                    // currency, and any non-null result is treated as a conflict.
                    SqlQuery = "SELECT `ClientGroupId` FROM `TblClient` WHERE `Id` = @Id;";
                    var groupId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = existing.Id });
                    if (groupId != null && await ClientGroupCurrencyRule.CheckAsync(cn, groupId.Value,
                            [(existing.Id, existing.ClientName, currencyId.Value)]) != null)
                    {
                        warnings.Add("Currency not changed because the client's group has clients in another currency");
                        currencyId = null;
                    }
                }

                // UPDATE semantics: a blank cell leaves the current value alone.
                SqlQuery = @"
UPDATE `TblClient` SET
    `ClientName` = COALESCE(@ClientName, `ClientName`),
    `CompanyName` = COALESCE(@CompanyName, `CompanyName`), `ContactPerson` = COALESCE(@ContactPerson, `ContactPerson`),
    `PhoneNo` = COALESCE(@PhoneNo, `PhoneNo`), `Email` = COALESCE(@Email, `Email`),
    `CountryId` = COALESCE(@CountryId, `CountryId`), `CityId` = COALESCE(@CityId, `CityId`),
    `BillAddress` = COALESCE(@BillAddress, `BillAddress`), `ShipAddress` = COALESCE(@ShipAddress, `ShipAddress`),
    `VatRegNo` = COALESCE(@VatRegNo, `VatRegNo`), `CurrencyId` = COALESCE(@CurrencyId, `CurrencyId`),
    `CreditLimit` = COALESCE(@CreditLimit, `CreditLimit`),
    `DefaultPayTermId` = COALESCE(@PayTermId, `DefaultPayTermId`), `DefaultPayModeId` = COALESCE(@PayModeId, `DefaultPayModeId`),
    `UserIdModify` = @UserId
WHERE `Id` = @Id AND `TypeCode` = @TypeCode;";

                // existing.Id comes from clients loaded for this type code, so the TypeCode
                // condition restates that match. Null parameters keep the stored value through
                // COALESCE.
                await cn.ExecuteAsync(SqlQuery, new
                {
                    ClientName = (string?)clientName,
                    fields.CompanyName, fields.ContactPerson, fields.PhoneNo, fields.Email,
                    CountryId = countryId,
                    CityId = cityId,
                    fields.BillAddress, fields.ShipAddress,
                    fields.VatRegNo, CurrencyId = currencyId,
                    CreditLimit = creditLimit,
                    PayTermId = payTermId,
                    PayModeId = payModeId,
                    UserId = userId,
                    Id = existing.Id,
                    TypeCode = typeCode.ToString()
                });

                // Mirrors the update in the shared ClientRef. Rename moves it to its new name key
                // so later rows match the new name, and CurrencyId drives the exchange-rate choice
                // for this row's opening balance. Blank cells change neither.
                var tracked = existing;
                if (!string.IsNullOrWhiteSpace(clientName)) ctx.Rename(tracked, clientName);
                if (currencyId != null) tracked.CurrencyId = currencyId.Value;
                // Shows the client's stored code, which differs from the file's code when the row
                // matched by name.
                rowResult.ClientCode = tracked.ClientCode;
                rowResult.ClientName = tracked.ClientName;
                rowResult.WasUpdate = true;
                existing = tracked;
            }
            else
            {
                // New client: the number is MAX(ClientCodeId) + 1. When the Client Code cell is
                // blank a code is generated from it, skipping any code already in use.
                int codeNumber = ++ctx.MaxClientCodeId;

                // The number is taken even when the file supplies its own code, so every inserted
                // client gets a fresh ClientCodeId. A supplied code is already known to be absent
                // from the context, since FindByCode returned null for it above.
                code = string.IsNullOrWhiteSpace(code) ? null : code.Trim();

                if (code == null)
                {
                    // With MaxClientCodeId at 41 and type 'C' this gives C-00042. If a client
                    // already holds that code, the loop moves to C-00043 and leaves the counter at
                    // 43. D5 pads to five digits but does not cap larger numbers.
                    code = $"{typeCode}-{codeNumber:D5}";
                    while (ctx.FindByCode(code) != null)
                    {
                        codeNumber = ++ctx.MaxClientCodeId;
                        code = $"{typeCode}-{codeNumber:D5}";
                    }
                }

                // The two statements run as one MySQL-style batch, and ExecuteScalarAsync returns
                // the LAST_INSERT_ID value as the new Id. New clients start active and allow both
                // cash and credit invoices.
                SqlQuery = @"
INSERT INTO `TblClient`
(`ClientCodeId`, `TypeCode`, `ClientCode`, `ClientName`, `CompanyName`, `ContactPerson`, `PhoneNo`, `Email`, `CountryId`, `CityId`,
 `BillAddress`, `ShipAddress`, `VatRegNo`, `CurrencyId`, `CreditLimit`, `DefaultPayTermId`, `DefaultPayModeId`,
 `IsActive`, `AllowCashInvoice`, `AllowCreditInvoice`, `UserIdAdd`)
VALUES
(@ClientCodeId, @TypeCode, @ClientCode, @ClientName, @CompanyName, @ContactPerson, @PhoneNo, @Email, @CountryId, @CityId,
 @BillAddress, @ShipAddress, @VatRegNo, @CurrencyId, @CreditLimit, @PayTermId, @PayModeId,
 1, 1, 1, @UserId);
SELECT LAST_INSERT_ID();";

                // When the row leaves them blank or unresolved, a new client gets the base
                // currency, the company's country, the lowest-Id city and a credit limit of zero.
                var newCurrencyId = currencyId ?? ctx.BaseCurrencyId;
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    ClientCodeId = codeNumber,
                    TypeCode = typeCode.ToString(),
                    ClientCode = code,
                    ClientName = clientName,
                    fields.CompanyName, fields.ContactPerson, fields.PhoneNo, fields.Email,
                    CountryId = countryId ?? ctx.Company.CountryId,
                    CityId = cityId ?? ctx.FirstCityId,
                    fields.BillAddress, fields.ShipAddress,
                    fields.VatRegNo,
                    CurrencyId = newCurrencyId,
                    CreditLimit = creditLimit ?? 0m,
                    PayTermId = payTermId,
                    PayModeId = payModeId,
                    UserId = userId
                });

                // Registering the new client lets a later row in this batch with the same code or
                // name update it instead of inserting a duplicate. clientName is non-null here
                // because the earlier check threw when both the match and the name were missing.
                existing = new ClientRef { Id = newId, ClientCode = code!, ClientName = clientName!, CurrencyId = newCurrencyId };
                ctx.Add(existing);
                rowResult.ClientCode = code!;
                rowResult.WasUpdate = false;
            }

            // Warnings are joined with semicolons and end with a full stop, e.g. "City 'X' not
            // found; Currency 'Y' not found."
            if (warnings.Any()) rowResult.Warning = string.Join("; ", warnings) + ".";

            // ---- opening balance (optional; no amount → client only) ----

            var amountRaw = get(row, "OpeningBalanceAmount");
            // A blank amount leaves the row as client-only, and the row still counts as a success.
            if (string.IsNullOrWhiteSpace(amountRaw)) return;

            // An unparsable amount is only noted. The client write above is already done and the
            // row stays successful.
            if (!TryParseAmount(amountRaw, out var amount))
            {
                rowResult.OpeningBalanceNote = $"Opening Balance skipped — '{amountRaw}' is not a valid amount.";
                return;
            }
            // A zero amount posts nothing and leaves no note.
            if (amount == 0m) return;

            try
            {
                // This import reads its own field keys for the balance columns
                // (OpeningBalanceBranchName, OpeningBalanceDate and OpeningBalanceExchangeRate).
                // Note uses the same key as the balance-only import.
                var ob = ResolveOpeningBalanceInputs(ctx, existing,
                    branchText: get(row, "OpeningBalanceBranchName"), dateText: get(row, "OpeningBalanceDate"),
                    rateText: get(row, "OpeningBalanceExchangeRate"),
                    defaultBranchId: request.DefaultBranchId, defaultDate: request.DefaultOpeningBalanceDate,
                    useCommonBranch: request.UseCommonBranch, useCommonDate: request.UseCommonDate);

                var saved = await SaveOpeningBalanceAsync(typeCode, existing.Id, ob, amount, get(row, "Note"), userId);
                rowResult.OpeningBalanceAction = saved.Action;
                // Created and NoChange record only the action. An overwrite also notes the voucher
                // number and the old and new amounts in N2 format.
                if (saved.Action == OpeningBalanceImportAction.Overwritten)
                    rowResult.OpeningBalanceNote = $"Opening Balance {saved.FullVchNo} overwritten: {saved.PreviousAmount:N2} → {amount:N2}.";
            }
            catch (Exception ex)
            {
                // The client itself saved fine — make that clear rather than failing the whole row.
                rowResult.OpeningBalanceNote = $"Client saved, but Opening Balance not saved: {ex.Message}";
            }
        }

        // ----------------------------------------------------------------
        // Opening balances only.
        //
        // Unlike the full import this matches a row to an existing client and never adds one —
        // an opening balance belongs to a client that already exists.
        // ----------------------------------------------------------------

        public async Task<OpeningBalanceImportResult> ImportOpeningBalancesBatchAsync(
            OpeningBalanceImportRequest request, char typeCode, int userId, int skip, int take)
        {
            // Checks that the mapping can identify clients and includes an amount, and that a
            // common date is chosen when one is required, before touching the database. Each row
            // then goes through matching, amount parsing, the duplicate-client guard, input
            // resolution and the save. Any exception fails only that row.
            ValidateTypeCode(typeCode);
            var upload = GetUpload(request.UploadToken);

            // Only mappings with a column name count, so a field key listed with a blank column is
            // treated as unmapped.
            var mapped = request.Mappings.Where(m => !string.IsNullOrWhiteSpace(m.ExcelColumnName))
                                         .Select(m => m.FieldKey).ToHashSet();
            if (!mapped.Contains("ClientCode") && !mapped.Contains("ClientName"))
                throw new InvalidOperationException("Map the Client Code or Client Name column so rows can be matched.");
            if (!mapped.Contains("Amount"))
                throw new InvalidOperationException("Map the Opening Balance Amount column.");
            if (request.UseCommonDate && request.DefaultDate == null)
                throw new InvalidOperationException("Select the opening balance date.");

            var get = BuildGetter(upload, request.Mappings);
            var ctx = await LoadContextAsync(typeCode, userId);

            // Covers only the common-branch mode. Branches given per row are checked in
            // ResolveOpeningBalanceInputs.
            if (request.UseCommonBranch && !ctx.AccessibleBranchIds.Contains(request.DefaultBranchId))
                throw new InvalidOperationException("Select a branch you have access to.");

            var result = new OpeningBalanceImportResult { TotalRows = upload.Rows.Count };
            foreach (var (rowNumber, cells) in upload.Rows.Skip(skip).Take(take))
            {
                var rowResult = new OpeningBalanceImportRowResult { RowNumber = rowNumber };
                try
                {
                    var code = get(cells, "ClientCode");
                    var name = get(cells, "ClientName");
                    rowResult.ClientCode = code;
                    rowResult.ClientName = name;

                    var client = MatchClientForOpeningBalance(ctx, code, name, typeCode, rowResult);

                    var amountRaw = get(cells, "Amount");
                    if (string.IsNullOrWhiteSpace(amountRaw)) throw new InvalidOperationException("Opening Balance Amount is empty.");
                    if (!TryParseAmount(amountRaw, out var amount)) throw new InvalidOperationException($"'{amountRaw}' is not a valid amount.");
                    // Zero fails the row in this import, unlike the full import, where it quietly
                    // skips the balance.
                    if (amount == 0m) throw new InvalidOperationException("Amount is zero — skipped. To remove an opening balance, cancel it from the opening balance screen.");
                    // The guard that follows keeps ProcessedClients on the upload entry, so it
                    // spans batches. If client 7 is first seen on row 5, it records 7→5, and a
                    // later row 9 for client 7 fails with "already appears on row 5". Retrying the
                    // batch that holds row 5 passes, because the stored row matches. The slot is
                    // claimed before the save, so it stays claimed even if the save then throws.
                    rowResult.NewAmount = amount;

                    // A client listed twice in the same file must not be double-counted.
                    if (!upload.ProcessedClients.TryAdd(client.Id, rowNumber) && upload.ProcessedClients[client.Id] != rowNumber)
                        throw new InvalidOperationException($"This {(typeCode == 'C' ? "customer" : "vendor")} already appears on row {upload.ProcessedClients[client.Id]} of this file.");

                    // Per-row BranchName, Date and ExchangeRate columns are read, but the common
                    // branch and common date options take precedence over them.
                    var ob = ResolveOpeningBalanceInputs(ctx, client,
                        branchText: get(cells, "BranchName"), dateText: get(cells, "Date"), rateText: get(cells, "ExchangeRate"),
                        defaultBranchId: request.DefaultBranchId, defaultDate: request.DefaultDate,
                        useCommonBranch: request.UseCommonBranch, useCommonDate: request.UseCommonDate);

                    // The repository's upsert reports Created, Overwritten or NoChange, and its
                    // previous amount and voucher number are copied to the row result.
                    var saved = await SaveOpeningBalanceAsync(typeCode, client.Id, ob, amount, get(cells, "Note"), userId);
                    rowResult.Success = true;
                    rowResult.Action = saved.Action;
                    rowResult.PreviousAmount = saved.PreviousAmount;
                    rowResult.FullVchNo = saved.FullVchNo;
                }
                catch (Exception ex)
                {
                    rowResult.Success = false;
                    rowResult.Message = ex.Message;
                }
                result.Rows.Add(rowResult);
            }

            // The three action counts include only successful rows. Failed rows are counted once
            // in FailureCount, whatever Action they carry.
            result.CreatedCount = result.Rows.Count(r => r.Success && r.Action == OpeningBalanceImportAction.Created);
            result.OverwrittenCount = result.Rows.Count(r => r.Success && r.Action == OpeningBalanceImportAction.Overwritten);
            result.UnchangedCount = result.Rows.Count(r => r.Success && r.Action == OpeningBalanceImportAction.NoChange);
            result.FailureCount = result.Rows.Count(r => !r.Success);

            ReleaseUploadIfDone(request.UploadToken, upload, skip, take);
            return result;
        }

        // Matching is by Code first, then by Name — whichever the row holds. A Code match is an
        // exact key; a name match is only accepted when it is unique, and otherwise the row is
        // rejected rather than guessed: two clients can share a name, and an opening balance is
        // not the kind of record to put on the wrong one. The returned ClientRef carries the
        // client's own code, so the caller shows the user the code that was actually used.
        //
        // A code given but not found falls through to the name (and reports it), which is the
        // forgiving option for a file whose codes are stale; a name found to be ambiguous is a
        // hard failure.
        private static ClientRef MatchClientForOpeningBalance(
            ImportContext ctx, string? code, string? name, char typeCode, OpeningBalanceImportRowResult rowResult)
        {
            // On success the row result's code and name are replaced by the stored ones, and
            // MatchedBy is set to Code or Name. The failure message names only what the row
            // supplied: a name alone, a code alone, or both.
            var kind = typeCode == 'C' ? "customer" : "vendor";

            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Client Code and Client Name are both empty.");

            ClientRef? client = null;
            if (!string.IsNullOrWhiteSpace(code))
            {
                client = ctx.FindByCode(code);
                if (client != null) rowResult.MatchedBy = "Code";
            }
            if (client == null && !string.IsNullOrWhiteSpace(name))
            {
                client = FindSingleByName(ctx, name, typeCode);
                if (client != null)
                {
                    rowResult.MatchedBy = "Name";
                    if (!string.IsNullOrWhiteSpace(code))
                        rowResult.Message = $"Code '{code}' not found; matched by name to {client.ClientCode}.";
                }
            }
            if (client == null)
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(code) ? $"No {kind} named '{name}'."
                  : string.IsNullOrWhiteSpace(name) ? $"No {kind} with code '{code}'."
                  : $"No {kind} with code '{code}' or name '{name}'.");

            rowResult.ClientCode = client.ClientCode;
            rowResult.ClientName = client.ClientName;
            return client;
        }

        public async Task<byte[]> BuildOpeningBalanceTemplateAsync(char typeCode, int userId)
        {
            // Builds an xlsx in memory: one header row, then one row per query result, returned as
            // the saved bytes.
            ValidateTypeCode(typeCode);

            var accessibleBranches = await _branchAccessRepo.GetAccessibleBranchesAsync(userId);
            // Branch ids the user can access are used to drop rows whose balance sits in a branch
            // the user cannot see.
            var accessible = accessibleBranches.Select(b => b.Id).ToHashSet();

            var obTable = typeCode == 'C' ? "TblCustomerOpeningBalance" : "TblVendorOpeningBalance";
            var obFk = typeCode == 'C' ? "CustomerId" : "VendorId";

            // Existing opening balances prefill the template, so changing a date or rate and
            // re-importing is a quick edit rather than retyping the whole file.
            //
            // Every client is listed whether or not it already has an opening balance; clients
            // without one come back with blank OB columns. The branch is each balance's own,
            // not the client's.
            SqlQuery = $@"
SELECT c.`ClientCode`, c.`ClientName`, cur.`Code` AS CurrencyCode,
       ob.`Amount`, ob.`VchDateTime`, ob.`ExchangeRate`, ob.`Note`, ob.`BranchId`, b.`Name` AS BranchName, ob.`PaymentStatus`
FROM `TblClient` c
LEFT JOIN `TblCurrency` cur ON cur.`Id` = c.`CurrencyId`
LEFT JOIN `{obTable}` ob ON ob.`{obFk}` = c.`Id` AND ob.`Status` = 1
LEFT JOIN `TblBranch` b ON b.`Id` = ob.`BranchId`
WHERE c.`TypeCode` = @TypeCode
ORDER BY c.`ClientName`;";

            // Rows with no active balance have a null BranchId and are always kept. A row whose
            // balance is in a branch outside the user's access is removed, client name and all.
            var rows = (await GetDataListAsync<OpeningBalanceTemplateRow>(SqlQuery, new { TypeCode = typeCode.ToString() }))
                .Where(r => r.BranchId == null || accessible.Contains(r.BranchId.Value))
                .ToList();

            using var wb = new XLWorkbook();
            // The sheet name depends on the type code. The import ignores it, because
            // UploadPreviewAsync reads whichever worksheet is first.
            var ws = wb.Worksheets.Add(typeCode == 'C' ? "Customer Opening Balances" : "Vendor Opening Balances");

            string[] headers = [
                "Client Code", "Client Name", "Opening Balance Amount", "Opening Balance Date",
                "Branch", "Exchange Rate", "Note", "Currency (info)", "Status (info)"
            ];
            // Headers go in bold in row 1, the row UploadPreviewAsync reads as the header when the
            // file comes back.
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
            }

            int r2 = 2;
            foreach (var row in rows)
            {
                ws.Cell(r2, 1).Value = row.ClientCode;
                ws.Cell(r2, 2).Value = row.ClientName;
                // Amounts and rates are written as numbers, so on re-upload ReadCell returns them
                // through its decimal conversion rather than as text.
                if (row.Amount != null) ws.Cell(r2, 3).Value = row.Amount.Value;
                if (row.VchDateTime != null)
                {
                    // Only the date part is written.
                    ws.Cell(r2, 4).Value = row.VchDateTime.Value.Date;
                    // Writing a DateTime makes the cell date-typed, so on re-upload ReadCell
                    // returns yyyy-MM-dd. The format only sets how Excel displays it, with Excel's
                    // lowercase mm for months.
                    ws.Cell(r2, 4).Style.DateFormat.Format = "yyyy-mm-dd";
                }
                ws.Cell(r2, 5).Value = row.BranchName;
                if (row.ExchangeRate != null) ws.Cell(r2, 6).Value = row.ExchangeRate.Value;
                ws.Cell(r2, 7).Value = row.Note;
                ws.Cell(r2, 8).Value = row.CurrencyCode;
                // Null means the client has no active balance. Status 1 is shown as open to
                // overwrite, and every other value as locked.
                ws.Cell(r2, 9).Value = row.PaymentStatus switch
                {
                    null => "",
                    1 => "Unpaid (can be overwritten)",
                    _ => "Has payments (locked)"
                };
                r2++;
            }

            // Widths are fitted only after every row is written, so all contents are measured.
            ws.Columns().AdjustToContents();
            using var stream = new MemoryStream();
            wb.SaveAs(stream);
            return stream.ToArray();
        }

        // One row of the template query. Property names map to Dapper columns case-insensitively.
        private sealed class OpeningBalanceTemplateRow
        {
            /// <summary>
            /// Every property after ClientName can be null, because currency, balance and branch
            /// come from LEFT JOINs.
            /// </summary>
            public string ClientCode { get; set; } = "";
            public string ClientName { get; set; } = "";
            public string? CurrencyCode { get; set; }
            public decimal? Amount { get; set; }
            public DateTime? VchDateTime { get; set; }
            public decimal? ExchangeRate { get; set; }
            public string? Note { get; set; }
            public int? BranchId { get; set; }
            public string? BranchName { get; set; }
            public int? PaymentStatus { get; set; }
        }

        // ----------------------------------------------------------------
        // Shared: resolve one client's opening-balance branch/date/rate, and save it.
        // ----------------------------------------------------------------

        private sealed record OpeningBalanceInputs(int BranchId, DateTime Date, int CurrencyId, decimal ExchangeRate);

        /// <summary>
        /// Each input follows its own order of precedence. Branch: common branch, then the cell,
        /// the existing balance's branch, the default if accessible, and finally the first
        /// accessible branch. Date: common date, then the cell, the existing balance's date, the
        /// default, and finally today. Rate: the cell, then 1 for the base currency, then the
        /// tenant's configured rate. If none of these applies, it throws.
        /// </summary>
        private static OpeningBalanceInputs ResolveOpeningBalanceInputs(ImportContext ctx, ClientRef client,
            string? branchText, string? dateText, string? rateText,
            int defaultBranchId, DateTime? defaultDate, bool useCommonBranch, bool useCommonDate)
        {
            // existing stays null when the client has no active opening balance.
            ctx.ExistingOpeningBalances.TryGetValue(client.Id, out var existing);

            // An existing opening balance must sit in a branch the user can access; when no
            // branch or date is given, its own are reused.
            if (existing != null && !ctx.AccessibleBranchIds.Contains(existing.BranchId))
                throw new InvalidOperationException("The existing opening balance belongs to a branch you have no access to.");

            // The access check on an existing balance runs before any branch is chosen, so import
            // cannot move a balance out of a branch the user cannot see.
            int branchId;
            if (useCommonBranch)
            {
                // A defaultBranchId of zero or below counts as no selection.
                if (defaultBranchId <= 0 || !ctx.AccessibleBranchIds.Contains(defaultBranchId))
                    throw new InvalidOperationException("The selected branch is not available to you.");
                branchId = defaultBranchId;
            }
            else if (!string.IsNullOrWhiteSpace(branchText))
            {
                // A branch named in the cell must be one of the user's branches.
                if (!ctx.Branches.TryGetValue(branchText, out branchId))
                    throw new InvalidOperationException($"Branch '{branchText}' not found, or you have no access to it.");
            }
            else if (existing != null)
                branchId = existing.BranchId;
            else if (defaultBranchId > 0 && ctx.AccessibleBranchIds.Contains(defaultBranchId))
                branchId = defaultBranchId;
            else
                branchId = ctx.AccessibleBranchIds.FirstOrDefault();

            // FirstOrDefault gives 0 when the user has no accessible branches, and this check
            // turns that into an error.
            if (branchId <= 0)
                throw new InvalidOperationException("No branch is available for the opening balance.");

            DateTime date;
            if (useCommonDate)
            {
                if (defaultDate == null) throw new InvalidOperationException("Select the opening balance date.");
                // The common date drops its time of day. A cell date keeps any time from formats
                // such as yyyy-MM-dd HH:mm:ss, and an existing balance's date is reused as stored.
                date = defaultDate.Value.Date;
            }
            else if (!string.IsNullOrWhiteSpace(dateText))
            {
                if (!TryParseDate(dateText, out date)) throw new InvalidOperationException($"'{dateText}' is not a valid date.");
            }
            else if (existing != null)
                date = existing.VchDateTime;
            else
                date = defaultDate?.Date ?? DateTime.Today;

            decimal rate;
            if (!string.IsNullOrWhiteSpace(rateText))
            {
                // A cell rate of zero or below is rejected, including the accounting form "(1.5)",
                // which parses to -1.5.
                if (!TryParseAmount(rateText, out rate) || rate <= 0)
                    throw new InvalidOperationException($"Exchange rate '{rateText}' is not valid.");
            }
            else if (client.CurrencyId == ctx.BaseCurrencyId)
                rate = 1m;
            else if (ctx.CurrencyRates.TryGetValue(client.CurrencyId, out var sysRate) && sysRate > 0)
                rate = sysRate;
            else
                throw new InvalidOperationException("The client's currency has no exchange rate set up. Add an Exchange Rate column.");

            // CurrencyId always comes from the client, so the balance follows the client's current
            // currency, including one the same row just changed. A client in a non-base currency
            // with a tenant rate of 3.75 and no rate cell gets 3.75.
            return new OpeningBalanceInputs(branchId, date, client.CurrencyId, rate);
        }

        private async Task<OpeningBalanceUpsertResult> SaveOpeningBalanceAsync(char typeCode, int clientId,
            OpeningBalanceInputs ob, decimal amount, string? note, int userId)
        {
            // Notes longer than 1000 characters are cut to the first 1000 instead of failing the
            // row.
            if (note?.Length > 1000) note = note[..1000];

            // Type 'C' goes to the customer repository and anything else to the vendor one. Both
            // receive the same values under their own key name.
            if (typeCode == 'C')
            {
                return await _customerOBRepo.UpsertFromImportAsync(new CustomerOpeningBalanceMaster
                {
                    CustomerId = clientId,
                    BranchId = ob.BranchId,
                    VchDateTime = ob.Date,
                    CurrencyId = ob.CurrencyId,
                    ExchangeRate = ob.ExchangeRate,
                    Amount = amount,
                    Note = note,
                    UserIdAdd = userId
                });
            }

            return await _vendorOBRepo.UpsertFromImportAsync(new VendorOpeningBalanceMaster
            {
                VendorId = clientId,
                BranchId = ob.BranchId,
                VchDateTime = ob.Date,
                CurrencyId = ob.CurrencyId,
                ExchangeRate = ob.ExchangeRate,
                Amount = amount,
                Note = note,
                UserIdAdd = userId
            });
        }

        // Refuse ambiguity rather than guess: two name matches means the wrong client would get
        // the balance otherwise. Name matching is only reached when the row's code didn't resolve.
        private static ClientRef? FindSingleByName(ImportContext ctx, string name, char typeCode)
        {
            // The lookup goes through NormalizeName, so "acme  trading" matches "ACME TRADING".
            // Zero hits return null and leave the decision to the caller. More than one hit
            // throws, listing every matching code.
            var hits = ctx.FindByName(name);
            if (hits.Count > 1)
                throw new InvalidOperationException($"{hits.Count} {(typeCode == 'C' ? "customers" : "vendors")} are named '{name}' ({string.Join(", ", hits.Select(h => h.ClientCode))}). Use the Client Code column.");
            return hits.FirstOrDefault();
        }

        // ----------------------------------------------------------------
        // Shared load: company currency, branch/lookup maps, exchange rates, and the clients
        // already in the database — loaded once, then shared by the full and OB-only imports.
        // ----------------------------------------------------------------

        private sealed class ClientRef
        {
            /// <summary>
            /// One instance per client sits in both context indexes. Changes made through Rename or
            /// to CurrencyId are therefore seen by every later lookup in the same call.
            /// </summary>
            public int Id { get; set; }
            public string ClientCode { get; set; } = "";
            public string ClientName { get; set; } = "";
            public int CurrencyId { get; set; }
        }

        // A client's existing opening balance, for wherever no explicit branch/date came from.
        private sealed class ExistingOpeningBalance
        {
            /// <summary>
            /// Filled by Dapper from a query that aliases the customer or vendor key column to
            /// ClientId.
            /// </summary>
            public int ClientId { get; set; }
            public int BranchId { get; set; }
            public DateTime VchDateTime { get; set; }
        }

        /// <summary>
        /// Built once per batch call and then mutated by it: Add, Rename and the MaxClientCodeId
        /// counter keep it in step with the rows written so far. Each request builds its own
        /// instance, so concurrent batches do not share one.
        /// </summary>
        private sealed class ImportContext
        {
            public required TenantCompany Company { get; init; }
            public int BaseCurrencyId { get; init; }
            public int FirstCityId { get; init; }
            /// <summary>
            /// Settable because each new client takes ++MaxClientCodeId. It starts at the stored
            /// maximum for this type code.
            /// </summary>
            public int MaxClientCodeId { get; set; }
            public required Dictionary<string, int> Countries { get; init; }
            public required Dictionary<string, int> Cities { get; init; }
            public required Dictionary<string, int> Currencies { get; init; }
            public required Dictionary<string, int> PayTerms { get; init; }
            public required Dictionary<string, int> PayModes { get; init; }
            /// <summary>
            /// Holds both the names and the codes of accessible branches only, so a branch the user
            /// cannot reach looks the same as an unknown one.
            /// </summary>
            public required Dictionary<string, int> Branches { get; init; }
            public required List<int> AccessibleBranchIds { get; init; }
            public required Dictionary<int, decimal> CurrencyRates { get; init; }
            public required Dictionary<int, ExistingOpeningBalance> ExistingOpeningBalances { get; init; }

            /// <summary>
            /// Codes are trimmed and compared ignoring case. A later client with the same code
            /// replaces the earlier entry.
            /// </summary>
            private readonly Dictionary<string, ClientRef> _byCode = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keys are already upper-cased and space-collapsed by NormalizeName, so ordinal
            /// comparison is enough. Each key holds every client with that name, which is what lets
            /// FindSingleByName detect ambiguity.
            /// </summary>
            private readonly Dictionary<string, List<ClientRef>> _byName = new(StringComparer.Ordinal);

            public ClientRef? FindByCode(string code) => _byCode.TryGetValue(code.Trim(), out var c) ? c : null;
            /// <summary>
            /// Returns the live list when the name is known, or a new empty list when it is not.
            /// </summary>
            public List<ClientRef> FindByName(string name) => _byName.TryGetValue(NormalizeName(name), out var c) ? c : [];

            public void Add(ClientRef client)
            {
                if (!string.IsNullOrWhiteSpace(client.ClientCode)) _byCode[client.ClientCode.Trim()] = client;
                var key = NormalizeName(client.ClientName);
                if (!_byName.TryGetValue(key, out var list)) _byName[key] = list = [];
                list.Add(client);
            }

            public void Rename(ClientRef client, string newName)
            {
                // Drop the stale name key so the client isn't also matchable under its old name.
                if (_byName.TryGetValue(NormalizeName(client.ClientName), out var old)) old.Remove(client);
                // After the removal the old key may hold an empty list, which FindByName treats as
                // no match.
                client.ClientName = newName;
                var key = NormalizeName(newName);
                if (!_byName.TryGetValue(key, out var list)) _byName[key] = list = [];
                list.Add(client);
            }
        }

        /// <summary>
        /// Runs its queries one after another against the tenant database, each through the shared
        /// SqlQuery field, and ends by indexing every client of the type code.
        /// </summary>
        private async Task<ImportContext> LoadContextAsync(char typeCode, int userId)
        {
            var typeLabel = typeCode.ToString();

            SqlQuery = "SELECT * FROM `TblTenantCompany` LIMIT 1;";
            // Only one TblTenantCompany row is read. A null result throws, which fails the whole
            // batch before any row is processed.
            var company = await GetDataSingleAsync<TenantCompany>(SqlQuery)
                ?? throw new Exception("Invalid Company Data!");

            SqlQuery = "SELECT `Id` FROM `TblCities` ORDER BY `Id` LIMIT 1;";
            var firstCityId = await ExecuteScalarAsync<int>(SqlQuery);

            SqlQuery = "SELECT `CurrencyId`, `ExchangeRate`, `IsBaseCurrency` FROM `TblTenantCurrency`;";
            var tenantCurrencies = (await GetDataListAsync<(int CurrencyId, decimal ExchangeRate, bool IsBaseCurrency)>(SqlQuery)).ToList();
            // The currency flagged IsBaseCurrency wins. With none flagged, FirstOrDefault gives 0
            // and the company's BaseCurrencyId is used instead.
            var baseCurrencyId = tenantCurrencies.Where(c => c.IsBaseCurrency).Select(c => c.CurrencyId).FirstOrDefault();
            if (baseCurrencyId <= 0) baseCurrencyId = company.BaseCurrencyId;

            SqlQuery = "SELECT COALESCE(MAX(`ClientCodeId`), 0) FROM `TblClient` WHERE `TypeCode` = @TypeCode;";
            // COALESCE gives 0 for a type with no clients, so the first generated code number is
            // 1.
            var maxCodeId = await ExecuteScalarAsync<int>(SqlQuery, new { TypeCode = typeLabel });

            var accessibleBranches = (await _branchAccessRepo.GetAccessibleBranchesAsync(userId)).ToList();
            var branches = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first entry when a name or code repeats across branches, and later
            // duplicates are ignored.
            foreach (var b in accessibleBranches)
            {
                // Both name and code are accepted.
                if (!string.IsNullOrWhiteSpace(b.Name)) branches.TryAdd(b.Name.Trim(), b.Id);
                if (!string.IsNullOrWhiteSpace(b.Code)) branches.TryAdd(b.Code.Trim(), b.Id);
            }

            var obTable = typeCode == 'C' ? "TblCustomerOpeningBalance" : "TblVendorOpeningBalance";
            var obFk = typeCode == 'C' ? "CustomerId" : "VendorId";
            // Only balances with Status 1 are read. If a client has several, the first one
            // returned is kept.
            SqlQuery = $"SELECT `{obFk}` AS ClientId, `BranchId`, `VchDateTime` FROM `{obTable}` WHERE `Status` = 1;";
            var existingOB = (await GetDataListAsync<ExistingOpeningBalance>(SqlQuery))
                .GroupBy(x => x.ClientId)
                .ToDictionary(g => g.Key, g => g.First());

            // The five name lookups load one after another as the initializer runs, in the order
            // written. CurrencyRates keeps the first rate seen for each currency id.
            var ctx = new ImportContext
            {
                Company = company,
                BaseCurrencyId = baseCurrencyId,
                FirstCityId = firstCityId,
                MaxClientCodeId = maxCodeId,
                Countries = await LoadNameLookupAsync("SELECT `Id`, `Name` FROM `TblCountries`;"),
                Cities = await LoadNameLookupAsync("SELECT `Id`, `Name` FROM `TblCities`;"),
                Currencies = await LoadNameLookupAsync("SELECT `Id`, `Code` AS Name FROM `TblCurrency`;"),
                PayTerms = await LoadNameLookupAsync("SELECT `ID` AS Id, `NAME` AS Name FROM `TblPaymentTerm`;"),
                PayModes = await LoadNameLookupAsync("SELECT `Id`, `ModeName` AS Name FROM `TblPaymentMode`;"),
                Branches = branches,
                AccessibleBranchIds = accessibleBranches.Select(b => b.Id).ToList(),
                CurrencyRates = tenantCurrencies.GroupBy(c => c.CurrencyId).ToDictionary(g => g.Key, g => g.First().ExchangeRate),
                ExistingOpeningBalances = existingOB
            };

            SqlQuery = "SELECT `Id`, `ClientCode`, `ClientName`, `CurrencyId` FROM `TblClient` WHERE `TypeCode` = @TypeCode;";
            // Clients are indexed through Add after the context is built, which fills both the
            // code and the name index.
            foreach (var c in await GetDataListAsync<ClientRef>(SqlQuery, new { TypeCode = typeLabel }))
                ctx.Add(c);

            return ctx;
        }

        private async Task<Dictionary<string, int>> LoadNameLookupAsync(string sql)
        {
            // Names are trimmed and blank ones skipped. When two rows share a name, ignoring case,
            // the first one the query returns keeps it.
            SqlQuery = sql;
            var rows = await GetDataListAsync<(int Id, string Name)>(SqlQuery);
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (id, name) in rows)
                if (!string.IsNullOrWhiteSpace(name)) dict.TryAdd(name.Trim(), id);
            return dict;
        }

        // Column mapping is positional in the cell snapshot; empty cells come back as null.
        private static Func<List<string>, string, string?> BuildGetter(UploadEntry upload, List<ClientColumnMapping> mappings)
        {
            // Maps each field key to the position of its column name in upload.Columns, and the
            // first mapping wins when a key repeats. With Columns ["Code", "Name", "Amount"],
            // Amount maps to 2, and a row ["C-1", null, " 500 "] yields "500". IndexOf matches
            // names exactly, so the request must use the de-duplicated header text.
            var colIndex = mappings.Where(m => !string.IsNullOrWhiteSpace(m.ExcelColumnName))
                                   .GroupBy(m => m.FieldKey)
                                   .ToDictionary(g => g.Key, g => upload.Columns.IndexOf(g.First().ExcelColumnName));

            return (row, fieldKey) =>
            {
                // An unmapped field, a column name missing from the upload (IndexOf gives -1) or a
                // row shorter than the index all give null.
                if (!colIndex.TryGetValue(fieldKey, out var idx) || idx < 0 || idx >= row.Count) return null;
                var v = row[idx]?.Trim();
                return string.IsNullOrEmpty(v) ? null : v;
            };
        }

        /// <summary>
        /// "  Acme \t Trading " becomes "ACME TRADING". \s+ also folds tabs and line breaks into
        /// one space.
        /// </summary>
        private static string NormalizeName(string name) => Regex.Replace(name.Trim(), @"\s+", " ").ToUpperInvariant();

        private static void ValidateTypeCode(char typeCode)
        {
            // Every public entry point calls this first. Elsewhere the code tests only for 'C' and
            // treats any other value as vendor.
            if (typeCode != 'C' && typeCode != 'V')
                throw new InvalidOperationException("Type must be C (customer) or V (vendor).");
        }

        private static bool TryParseAmount(string? text, out decimal value)
        {
            value = 0m;
            // value is 0 whenever false is returned, including for blank input.
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Accounting-style negatives: (1,250.00) and trailing 1,250.00- both mean -1250.00.
            var s = text.Trim().Replace(",", "").Replace(" ", "");
            bool negative = false;
            // Commas and spaces are already gone, so "( 1,250.00 )" becomes "(1250.00)", then
            // "1250.00" with negative set. Brackets and a trailing minus can both be present and
            // still give a single negative.
            if (s.StartsWith('(') && s.EndsWith(')')) { negative = true; s = s[1..^1]; }
            if (s.EndsWith('-')) { negative = true; s = s[..^1]; }

            // NumberStyles.Float accepts a leading sign, a decimal point and an exponent such as
            // 1.5E3, but not a currency symbol.
            if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            // -Math.Abs keeps the result negative even when the text already carried a minus sign
            // inside the brackets.
            if (negative) value = -Math.Abs(value);
            return true;
        }

        private static bool TryParseDate(string text, out DateTime value)
        {
            // Three stages run in order: the fixed DateFormats, then an Excel serial number, then
            // general invariant-culture parsing.
            text = text.Trim();
            // Delimited formats (-, /) are ambiguous between ISO and day-first, so ISO leads; the
            // "." separator is day-first and cannot clash with ISO at all.
            // InvariantCulture deliberately: current-culture parsing would flip DMY/MDY per user
            // settings and silently corrupt opening balance dates for everyone using the screen.
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces, out value))
                return true;

            // Excel serial numbers can still arrive when a cell is read without its date type.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var ole) && ole > 20000 && ole < 80000)
            {
                // Only numbers strictly between 20000 and 80000 are taken as serials. Smaller
                // ones, such as 1234, fall through to the last stage.
                value = DateTime.FromOADate(ole);
                return true;
            }
            // Last resort for other shapes, such as ISO text with a T separator or full month
            // names. The invariant culture reads slash dates month-first, so a slash date whose
            // second number is above 12, which no day-first format accepted, is accepted here.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value);
        }
    }
}
