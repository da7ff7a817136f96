/*
 * Manages point-of-sale terminals and the staff who operate them, using Dapper with MySQL-dialect
 * SQL. Terminal reads share one joined select, and the single-terminal read then loads its tender,
 * user and print lists. Saving first normalizes and checks the model in memory. It then validates
 * references inside one transaction, writes the terminal row, and replaces its child rows by
 * deleting and re-inserting them. A new terminal first gets its own voucher type, whose id is
 * stored on the terminal, and deletion is refused while invoices use that series. Staff saving
 * creates POS-only users or adds a PIN to existing logins, rewrites their branch grants and
 * terminal links, and checks the grants cover every linked terminal's branch. Each query text
 * passes through the inherited SqlQuery member, so every method assigns it right before running
 * it.
 */
using System.Text.RegularExpressions;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>
/// Tenant context is handed to RepoBase, which supplies the connection and the GetData helpers used
/// here.
/// </summary>
public class PosTerminalRepository(ITenantContext tenantContext) : RepoBase(tenantContext), IPosTerminalRepository
{
    /// <summary>
    /// Id of the voucher type whose AccountPostingMethod each new terminal's own voucher type
    /// copies.
    /// </summary>
    private const int InvoiceVoucherTypeId = 12;

    /// <summary>
    /// The three INNER JOINs mean a terminal whose branch, warehouse or voucher type row is missing
    /// is not returned at all. The optional menus, cash account and printer use LEFT JOINs and come
    /// back with null names. PairedDeviceCount counts only devices whose RevokedAt is NULL.
    /// </summary>
    private const string TerminalSelect = @"
SELECT t.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName, vt.`Name` AS VchTypeName, vt.`PrefixString` AS InvoicePrefix,
       qm.`Name` AS QsMenuName, tm.`Name` AS TsMenuName, dm.`Name` AS DeliveryMenuName, a.`AccName` AS CashAccountName, pr.`Name` AS ReceiptPrinterName,
       (SELECT COUNT(*) FROM `TblPosDevice` d WHERE d.`TerminalId` = t.`Id` AND d.`RevokedAt` IS NULL) AS PairedDeviceCount
FROM `TblPosTerminal` t
INNER JOIN `TblBranch` b ON b.`Id` = t.`BranchId`
INNER JOIN `TblWarehouse` w ON w.`Id` = t.`WarehouseId`
INNER JOIN `TblVoucherType` vt ON vt.`Id` = t.`VchTypeId`
LEFT JOIN `TblPosMenu` qm ON qm.`Id` = t.`QsMenuId`
LEFT JOIN `TblPosMenu` tm ON tm.`Id` = t.`TsMenuId`
LEFT JOIN `TblPosMenu` dm ON dm.`Id` = t.`DeliveryMenuId`
LEFT JOIN `TblAccount` a ON a.`Id` = t.`AccIdCash`
LEFT JOIN `TblPosPrinter` pr ON pr.`Id` = t.`ReceiptPrinterId`";

    public async Task<IEnumerable<PosTerminal>> GetTerminalsAsync()
    {
        // Sorted by branch name, then terminal name, so terminals of the same branch come out
        // together.
        SqlQuery = TerminalSelect + " ORDER BY b.`Name`, t.`Name`;";
        return await GetDataListAsync<PosTerminal>(SqlQuery);
    }

    public async Task<PosTerminal?> GetTerminalAsync(int id)
    {
        SqlQuery = TerminalSelect + " WHERE t.`Id` = @Id;";
        // The header is loaded first; when no row matches, the three child queries below are
        // skipped and null is returned.
        var terminal = await GetDataSingleAsync<PosTerminal>(SqlQuery, new { Id = id });
        if (terminal == null)
            return null;

        SqlQuery = @"
SELECT tt.*, td.`Name` AS TenderName
FROM `TblPosTerminalTender` tt
INNER JOIN `TblPosTender` td ON td.`Id` = tt.`TenderId`
WHERE tt.`TerminalId` = @Id;";
        // Tender rows carry the tender's display name from the join; a tender row whose tender was
        // removed is left out by the INNER JOIN.
        terminal.TenderAccounts = (await GetDataListAsync<PosTerminalTender>(SqlQuery, new { Id = id })).ToList();

        SqlQuery = "SELECT `UserId` FROM `TblPosTerminalUser` WHERE `TerminalId` = @Id;";
        terminal.UserIds = (await GetDataListAsync<int>(SqlQuery, new { Id = id })).ToList();

        SqlQuery = "SELECT * FROM `TblPosTerminalPrint` WHERE `TerminalId` = @Id;";
        terminal.PrintSettings = (await GetDataListAsync<PosTerminalPrint>(SqlQuery, new { Id = id })).ToList();

        return terminal;
    }

    /// <summary>
    /// Returns the terminal id: the existing one on update, or the new auto-increment id on insert.
    /// Every rule failure throws InvalidOperationException before any write. Inside the
    /// transaction, though, the catch below rethrows it as a plain Exception that keeps the same
    /// message.
    /// </summary>
    public async Task<int> SaveTerminalAsync(PosTerminal model)
    {
        // Code is trimmed and upper-cased before it is checked, so " barpos " is stored as
        // "BARPOS". A null code becomes empty and fails the next check.
        model.Code = model.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        model.Name = model.Name?.Trim() ?? string.Empty;
        // A blank prefix becomes null. On insert, null means a prefix is derived from the code; on
        // update, null means the voucher type is not touched.
        model.InvoicePrefix = string.IsNullOrWhiteSpace(model.InvoicePrefix) ? null : model.InvoicePrefix.Trim();

        if (string.IsNullOrEmpty(model.Code))
            throw new InvalidOperationException("Terminal code is required.");
        // The regex runs on the upper-cased code, so lowercase input is accepted after
        // normalization. Spaces or other symbols are rejected.
        if (model.Code.Length > 20 || !Regex.IsMatch(model.Code, @"^[A-Z0-9_-]+$"))
            throw new InvalidOperationException("Terminal code: up to 20 letters, digits, '-' or '_' (e.g. BARPOS).");
        if (string.IsNullOrEmpty(model.Name))
            throw new InvalidOperationException("Terminal name is required.");
        if (model.InvoicePrefix?.Length > 10)
            throw new InvalidOperationException("Invoice prefix can be up to 10 characters.");
        // At least one order section must be on, and each enabled section needs a positive menu
        // id.
        if (!model.AllowQs && !model.AllowTs && !model.AllowDelivery)
            throw new InvalidOperationException("Switch on at least one section: Quick Service, Table Service or Delivery.");
        if (model.AllowQs && (model.QsMenuId == null || model.QsMenuId <= 0))
            throw new InvalidOperationException("Choose the screen menu for Quick Service.");
        if (model.AllowTs && (model.TsMenuId == null || model.TsMenuId <= 0))
            throw new InvalidOperationException("Choose the screen menu for Table Service.");
        if (model.AllowDelivery && (model.DeliveryMenuId == null || model.DeliveryMenuId <= 0))
            throw new InvalidOperationException("Choose the screen menu for Delivery.");

        // Menu ids of disabled sections are cleared, so a stale menu is neither validated nor
        // saved.
        if (!model.AllowQs)
            model.QsMenuId = null;
        if (!model.AllowTs)
            model.TsMenuId = null;
        if (!model.AllowDelivery)
            model.DeliveryMenuId = null;

        // Checks whether the requested default mode is one of the enabled sections. Any value
        // outside the three named modes counts as not allowed.
        var defaultAllowed = model.DefaultMode switch
        {
            PosOrderMode.QuickService => model.AllowQs,
            PosOrderMode.TableService => model.AllowTs,
            PosOrderMode.Delivery => model.AllowDelivery,
            _ => false
        };
        // The fallback picks the first enabled section in the order Quick Service, Table Service,
        // Delivery. For example, a default of Delivery with only Qs and Ts enabled becomes
        // QuickService. A default of QuickService with only Ts and Delivery enabled becomes
        // TableService.
        if (!defaultAllowed)
            model.DefaultMode = model.AllowQs ? PosOrderMode.QuickService : model.AllowTs ? PosOrderMode.TableService : PosOrderMode.Delivery;

        // Zero or a negative id means no cash account and is stored as NULL. A null id stays null.
        if (model.AccIdCash is <= 0)
            model.AccIdCash = null;

        // One tender row per tender type; rows without an account are dropped
        model.TenderAccounts = model.TenderAccounts
            .Where(t => t.AccId > 0)
            .GroupBy(t => t.TenderId)
            .Select(g => g.First())
            .ToList();
        // Non-positive and repeated user ids are dropped. This keeps the count comparison in
        // ValidateTerminalUsersAsync valid, since each id can match at most one user row.
        model.UserIds = model.UserIds.Where(u => u > 0).Distinct().ToList();
        if (model.ReceiptPrinterId is <= 0)
            model.ReceiptPrinterId = null;

        // One settings row per print type; unknown types are not saved
        model.PrintSettings = model.PrintSettings
            .Where(p => PosPrintTypes.PerTerminal.Contains(p.PrintType))
            .GroupBy(p => p.PrintType)
            .Select(g => g.First())
            .ToList();
        // Runs after the per-type filter, so only kept settings are normalized.
        foreach (var setting in model.PrintSettings)
        {
            // Zero or negative template ids mean no template and become NULL.
            if (setting.TemplateId is <= 0) setting.TemplateId = null;
            // Copies are held to 0..5; for example 7 is saved as 5 and -1 as 0.
            setting.Copies = Math.Clamp(setting.Copies, 0, 5);
        }

        // All checks and writes below share this connection and transaction, so a failure anywhere
        // leaves no partial terminal, series or child rows.
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed)
            cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            SqlQuery = "SELECT COUNT(*) FROM `TblPosTerminal` WHERE `Code` = @Code AND `Id` <> @Id;";
            // Excluding the terminal's own id lets an update keep its code. For a new terminal the
            // model's id is 0 or less, so every existing terminal is compared.
            if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Code = model.Code, Id = model.Id }, transaction) > 0)
                throw new InvalidOperationException($"A terminal with code '{model.Code}' already exists.");

            // the terminal's warehouse must belong to the chosen branch
            SqlQuery = "SELECT `BranchId`, `IsActive`, `Name` FROM `TblWarehouse` WHERE `Id` = @Id;";
            // The warehouse must exist, belong to the terminal's branch and be active.
            var warehouse = (await cn.QueryAsync<(int BranchId, bool IsActive, string Name)>(SqlQuery, new { Id = model.WarehouseId }, transaction)).ToList();
            if (warehouse.Count == 0)
                throw new InvalidOperationException("Choose the warehouse the terminal sells from.");
            if (warehouse[0].BranchId != model.BranchId)
                throw new InvalidOperationException($"Warehouse '{warehouse[0].Name}' does not belong to the terminal's branch.");
            if (!warehouse[0].IsActive)
                throw new InvalidOperationException($"Warehouse '{warehouse[0].Name}' is inactive.");

            // chosen screen menus must exist
            var menuIds = new[] { model.QsMenuId, model.TsMenuId, model.DeliveryMenuId }
                .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToArray();
            // Distinct ids are compared with the row count. For example, QsMenuId 4 and TsMenuId 4
            // give one id, and the count must be 1.
            if (menuIds.Length > 0)
            {
                SqlQuery = "SELECT COUNT(*) FROM `TblPosMenu` WHERE `Id` IN @Ids;";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Ids = menuIds }, transaction) != menuIds.Length)
                    throw new InvalidOperationException("One of the selected screen menus no longer exists.");
            }

            // Runs inside the transaction before anything is written, so a staff problem aborts
            // the whole save.
            await ValidateTerminalUsersAsync(cn, transaction, model);

            // Only a set printer is checked; it must exist and share the terminal's branch.
            if (model.ReceiptPrinterId is int printerId)
            {
                SqlQuery = "SELECT `BranchId` FROM `TblPosPrinter` WHERE `Id` = @Id;";
                var printerBranch = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = printerId }, transaction);
                if (printerBranch == null)
                    throw new InvalidOperationException("The selected receipt printer no longer exists.");
                if (printerBranch != model.BranchId)
                    throw new InvalidOperationException("The receipt printer must be a printer of the terminal's branch.");
            }

            var templateIds = model.PrintSettings.Where(w => w.TemplateId != null).Select(w => w.TemplateId!.Value).Distinct().ToArray();
            if (templateIds.Length > 0)
            {
                SqlQuery = "SELECT `Id`, `PrintType` FROM `TblPosPrintTemplate` WHERE `Id` IN @Ids;";
                var templates = (await cn.QueryAsync<(int Id, int PrintType)>(SqlQuery, new { Ids = templateIds }, transaction))
                    .ToDictionary(t => t.Id, t => t.PrintType);
                // Each template must exist and its PrintType must equal the setting's type. For
                // example, a receipt setting pointing at a template saved for another type fails
                // here.
                if (model.PrintSettings.Any(ba => ba.TemplateId.HasValue && (!templates.TryGetValue(ba.TemplateId.Value, out var pt) || pt != (int)ba.PrintType)))
                    throw new InvalidOperationException("One of the selected print templates no longer exists or is for another print type.");
            }

            // One parameter object serves both statements. The update does not reference
            // VchTypeId, and the insert uses a copy with VchTypeId replaced by the new series id.
            var param = new
            {
                model.Id, model.Code, model.Name, model.BranchId, model.WarehouseId, model.AllowQs, model.AllowTs,
                model.AllowDelivery, model.QsMenuId, model.TsMenuId, model.DeliveryMenuId, DefaultMode = (int)model.DefaultMode,
                model.CanSettle, model.AccIdCash, model.ReceiptPrinterId, model.IsActive, VchTypeId = 0
            };

            if (model.Id > 0)
            {
                // The voucher type id is always read from the stored row, never taken from the
                // caller. A result of 0 or less is treated as a missing terminal.
                SqlQuery = "SELECT `VchTypeId` FROM `TblPosTerminal` WHERE `Id` = @Id;";
                model.VchTypeId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = model.Id }, transaction);
                if (model.VchTypeId <= 0)
                    throw new InvalidOperationException("Terminal not found.");

                SqlQuery = @"
UPDATE `TblPosTerminal` SET `Code` = @Code, `Name` = @Name, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId,
    `AllowQs` = @AllowQs, `AllowTs` = @AllowTs, `AllowDelivery` = @AllowDelivery, `QsMenuId` = @QsMenuId, `TsMenuId` = @TsMenuId,
    `DeliveryMenuId` = @DeliveryMenuId, `DefaultMode` = @DefaultMode, `CanSettle` = @CanSettle, `AccIdCash` = @AccIdCash,
    `ReceiptPrinterId` = @ReceiptPrinterId, `IsActive` = @IsActive
WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, param, transaction);

                // The voucher type's prefix and name are rewritten only when a prefix was
                // supplied. Otherwise a renamed terminal keeps its old series name.
                if (model.InvoicePrefix != null)
                {
                    SqlQuery = "UPDATE `TblVoucherType` SET `PrefixString` = @Prefix, `Name` = @Name WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new { Prefix = model.InvoicePrefix, Name = "POS Invoice - " + model.Name, Id = model.VchTypeId }, transaction);
                }
            }
            else
            {
                // each terminal gets its own voucher type and number series
                model.VchTypeId = await CreateInvoiceSeriesAsync(cn, transaction, model);

                SqlQuery = @"
INSERT INTO `TblPosTerminal` (`Code`, `Name`, `BranchId`, `WarehouseId`, `VchTypeId`, `AllowQs`, `AllowTs`, `AllowDelivery`,
    `QsMenuId`, `TsMenuId`, `DeliveryMenuId`, `DefaultMode`, `CanSettle`, `AccIdCash`, `ReceiptPrinterId`, `IsActive`)
VALUES (@Code, @Name, @BranchId, @WarehouseId, @VchTypeId, @AllowQs, @AllowTs, @AllowDelivery,
    @QsMenuId, @TsMenuId, @DeliveryMenuId, @DefaultMode, @CanSettle, @AccIdCash, @ReceiptPrinterId, @IsActive);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID runs in the same batch on the same connection, so it returns this
                // terminal's id.
                model.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, param with { VchTypeId = model.VchTypeId }, transaction);
            }

            // Child rows are replaced wholesale: delete every existing row, then insert the
            // cleaned list. An empty list therefore leaves the terminal with no tenders.
            SqlQuery = "DELETE FROM `TblPosTerminalTender` WHERE `TerminalId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
            if (model.TenderAccounts.Any())
            {
                SqlQuery = "INSERT INTO `TblPosTerminalTender` (`TerminalId`, `TenderId`, `AccId`) VALUES (@TerminalId, @TenderId, @AccId);";
                var rows = model.TenderAccounts.Select(t => new { TerminalId = model.Id, t.TenderId, t.AccId });
                // Dapper runs the insert once per element of the sequence.
                await cn.ExecuteAsync(SqlQuery, rows, transaction);
            }

            // Same replace pattern for the staff links; these are the rows SaveStaffAsync also
            // rewrites from the user's side.
            SqlQuery = "DELETE FROM `TblPosTerminalUser` WHERE `TerminalId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
            if (model.UserIds.Any())
            {
                SqlQuery = "INSERT INTO `TblPosTerminalUser` (`TerminalId`, `UserId`) VALUES (@TerminalId, @UserId);";
                var rows = model.UserIds.Select(u => new { TerminalId = model.Id, UserId = u });
                await cn.ExecuteAsync(SqlQuery, rows, transaction);
            }

            // Same replace pattern for print settings, using the rows left after the PrintType
            // filter and the clamping above.
            SqlQuery = "DELETE FROM `TblPosTerminalPrint` WHERE `TerminalId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
            if (model.PrintSettings.Any())
            {
                SqlQuery = "INSERT INTO `TblPosTerminalPrint` (`TerminalId`, `PrintType`, `TemplateId`, `Copies`) VALUES (@TerminalId, @PrintType, @TemplateId, @Copies);";
                var rows = model.PrintSettings.Select(cc => new { TerminalId = model.Id, PrintType = (int)cc.PrintType, cc.TemplateId, cc.Copies });
                await cn.ExecuteAsync(SqlQuery, rows, transaction);
            }

            transaction.Commit();
            return model.Id;
        }
        catch (Exception ex)
        {
            // Rollback undoes every statement here, including a voucher type created for a new
            // terminal.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Creates the terminal's own voucher type, using the terminal code as its code, and returns
    /// the new voucher type id. It runs inside the caller's transaction.
    /// </summary>
    private static async Task<int> CreateInvoiceSeriesAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, PosTerminal model)
    {
        const string checkSql = "SELECT COUNT(*) FROM `TblVoucherType` WHERE `Code` = @Code;";
        // Voucher type codes are checked separately from terminal codes, so a code free among
        // terminals can still collide here.
        if (await cn.ExecuteScalarAsync<int>(checkSql, new { model.Code }, transaction) > 0)
            throw new InvalidOperationException($"A voucher type with code '{model.Code}' already exists. Use another terminal code.");

        // Copies the posting method of voucher type InvoiceVoucherTypeId; when that row or value
        // is missing, 1 is used.
        var postingMethod = await cn.ExecuteScalarAsync<int?>(
            "SELECT `AccountPostingMethod` FROM `TblVoucherType` WHERE `Id` = @Id;", new { Id = InvoiceVoucherTypeId }, transaction) ?? 1;

        const string sql = @"
INSERT INTO `TblVoucherType` (`Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`)
VALUES (@Name, @Code, @Description, 1, @Prefix, 6, @PostingMethod);
SELECT LAST_INSERT_ID();";
        // With no prefix given, the default prefix is the code plus "-", cut to 10 characters.
        // "BARPOS" gives "BARPOS-", and "KITCHEN01" gives "KITCHEN01-". A 20-character code keeps
        // only its first 10 characters, with no dash.
        return await cn.ExecuteScalarAsync<int>(sql, new
        {
            Name = "POS Invoice - " + model.Name,
            Code = model.Code,
            Description = "Invoices of POS terminal " + model.Code,
            Prefix = model.InvoicePrefix ?? (model.Code + "-")[..Math.Min(10, model.Code.Length + 1)],
            PostingMethod = postingMethod
        }, transaction);
    }

    // Terminal staff must exist and have access to the terminal's branch — a sale under another
    // branch's number series would not stick.
    private static async Task ValidateTerminalUsersAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, PosTerminal model)
    {
        // No staff selected means nothing to check.
        if (!model.UserIds.Any())
            return;

        // BranchGrant counts the user's access rows for the terminal's branch, so 0 means no
        // explicit grant. IsActive is selected but not checked below.
        const string sql = @"
SELECT u.`Id`, u.`Name`, u.`IsActive`, u.`HasAllBranchAccess`,
       (SELECT COUNT(*) FROM `TblUserBranchAccess` ba WHERE ba.`UserId` = u.`Id` AND ba.`BranchId` = @BranchId) AS BranchGrant
FROM `TblAppUser` u WHERE u.`Id` IN @Ids;";
        var users = (await cn.QueryAsync<(int Id, string Name, bool IsActive, bool HasAllBranchAccess, int BranchGrant)>(
            sql, new { Ids = model.UserIds, model.BranchId }, transaction)).ToList();
        // UserIds is already distinct, so any shortfall means some id matched no user.
        if (users.Count != model.UserIds.Count)
            throw new InvalidOperationException("One of the selected staff no longer exists.");

        // A user passes with either all-branch access or a grant for this branch. When every user
        // passes, FirstOrDefault returns the default tuple, with Id 0. No real user has Id 0, so
        // that tuple is distinguishable from a blocked user.
        var blocked = users.FirstOrDefault(u => !u.HasAllBranchAccess && u.BranchGrant == 0);
        if (blocked != default((int, string, bool, bool, int)))
            throw new InvalidOperationException($"{blocked.Name} has no access to this terminal's branch. Give them branch access first.");
    }

    public async Task DeleteTerminalAsync(int id)
    {
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed)
            cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // A null result means no terminal row and throws at once, before anything is deleted.
            SqlQuery = "SELECT `VchTypeId` FROM `TblPosTerminal` WHERE `Id` = @Id;";
            var vchTypeId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = id }, transaction)
                ?? throw new InvalidOperationException("Terminal not found.");

            // invoices keep the series alive; block so voucher numbering is not broken
            SqlQuery = "SELECT COUNT(*) FROM `TblInvoiceMaster` WHERE `VchTypeId` = @Id;";
            // Counts invoices on the terminal's voucher type; any invoice blocks deletion
            // entirely.
            var invoices = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = vchTypeId }, transaction);
            if (invoices > 0)
                throw new InvalidOperationException($"This terminal has {invoices} invoice(s), so it cannot be deleted. Make it inactive instead.");

            // Only the terminal row is deleted here; no tender, user, print or device rows are
            // deleted in this method.
            SqlQuery = "DELETE FROM `TblPosTerminal` WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

            // The voucher type is removed only if it is user-defined and no voucher template
            // references it. Otherwise it stays, and the terminal deletion still commits.
            SqlQuery = @"
DELETE vt FROM `TblVoucherType` vt
WHERE vt.`Id` = @Id AND vt.`IsUserDefined` = 1
  AND NOT EXISTS (SELECT 1 FROM `TblVoucherTemplate` x WHERE x.`VchTypeId` = vt.`Id`);";
            await cn.ExecuteAsync(SqlQuery, new { Id = vchTypeId }, transaction);

            transaction.Commit();
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// The active/revoked flag is included, so revoked devices remain in the list.
    /// </summary>
    public async Task<IEnumerable<PosDevice>> GetDevicesAsync(int terminalId)
    {
        // Sorting on RevokedAt IS NULL descending lists still-paired devices first, each group
        // newest pairing first. PairedByName is null when the pairing user no longer exists.
        SqlQuery = @"
SELECT d.`Id`, d.`DeviceKind`, d.`TerminalId`, d.`BranchId`, d.`DeviceName`, d.`PairedByUserId`, d.`PairedAt`, d.`LastSeenAt`,
       d.`AppVersion`, d.`RevokedAt`, d.`RevokedByUserId`, u.`Name` AS PairedByName
FROM `TblPosDevice` d
LEFT JOIN `TblAppUser` u ON u.`Id` = d.`PairedByUserId`
WHERE d.`TerminalId` = @Id
ORDER BY d.`RevokedAt` IS NULL DESC, d.`PairedAt` DESC;";
        return await GetDataListAsync<PosDevice>(SqlQuery, new { Id = terminalId });
    }

    /// <summary>
    /// The WHERE on RevokedAt IS NULL makes a second revoke affect 0 rows and throw. This keeps the
    /// first revoker and revoke time intact.
    /// </summary>
    public async Task RevokeDeviceAsync(int deviceId, int userId)
    {
        SqlQuery = "UPDATE `TblPosDevice` SET `RevokedAt` = UTC_TIMESTAMP(), `RevokedByUserId` = @UserId WHERE `Id` = @Id AND `RevokedAt` IS NULL;";
        if (await ExecuteAsync(SqlQuery, new { Id = deviceId, UserId = userId }) == 0)
            throw new InvalidOperationException("Device not found or already unpaired.");

        // The device update has already been applied through the base helper. The log entry is
        // written afterwards, on its own connection and in its own transaction.
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed)
            cn.Open();
        using var transaction = cn.BeginTransaction();
        await ActivityLogHelper.LogAsync(cn, transaction, "PosDevice", deviceId, "Unpaired", "POS device unpaired.", userId);
        transaction.Commit();
    }

    public async Task<IEnumerable<PosStaff>> GetStaffAsync()
    {
        // HasPin only reports whether a PIN hash is stored; the hash itself is not selected.
        // TerminalNames is a comma-separated list, or null when the user has no terminal links.
        SqlQuery = @"
SELECT u.`Id` AS UserId, u.`Name`, u.`Email`, u.`RoleId`, r.`RoleName`, u.`IsPosOnly`, u.`IsActive`, u.`HasAllBranchAccess`,
       (u.`PosPinHash` IS NOT NULL) AS HasPin,
       (SELECT GROUP_CONCAT(t.`Name` ORDER BY t.`Name` SEPARATOR ', ') FROM `TblPosTerminalUser` tu
        INNER JOIN `TblPosTerminal` t ON t.`Id` = tu.`TerminalId` WHERE tu.`UserId` = u.`Id`) AS TerminalNames
FROM `TblAppUser` u
INNER JOIN `TblRole` r ON r.`Id` = u.`RoleId`
ORDER BY u.`IsActive` DESC, u.`Name`;";
        var staff = (await GetDataListAsync<PosStaff>(SqlQuery)).ToList();

        // All link rows are loaded once and matched in memory below, so no extra query runs per
        // staff member.
        var terminalLinks = (await GetDataListAsync<(int UserId, int TerminalId)>("SELECT `UserId`, `TerminalId` FROM `TblPosTerminalUser`;")).ToList();
        var branchLinks = (await GetDataListAsync<(int UserId, int BranchId)>("SELECT `UserId`, `BranchId` FROM `TblUserBranchAccess`;")).ToList();

        // POS staff have no back office to look them up in; never send the placeholder login back out
        foreach (var s in staff)
        {
            if (s.IsPosOnly)
                s.Email = null;
            // Users with no links get empty lists rather than null.
            s.TerminalIds = terminalLinks.Where(x => x.UserId == s.UserId).Select(x => x.TerminalId).ToList();
            s.BranchIds = branchLinks.Where(x => x.UserId == s.UserId).Select(x => x.BranchId).ToList();
        }

        return staff;
    }

    /// <summary>
    /// Returns the user id. For a new staff member this is the id of the freshly inserted POS-only
    /// user.
    /// </summary>
    public async Task<int> SaveStaffAsync(PosStaff model)
    {
        model.Name = model.Name?.Trim() ?? string.Empty;
        // A blank PIN means keep the current PIN on update; on insert it is rejected below.
        // Trimming lets " 1234 " through as "1234".
        model.Pin = string.IsNullOrWhiteSpace(model.Pin) ? null : model.Pin.Trim();
        if (model.Pin != null && !Regex.IsMatch(model.Pin, @"^[0-9]{4}$"))
            throw new InvalidOperationException("The PIN must be exactly 4 digits.");

        model.TerminalIds = model.TerminalIds.Where(t => t > 0).Distinct().ToList();
        model.BranchIds = model.BranchIds.Where(b => b > 0).Distinct().ToList();
        // Hashed once, before the transaction opens; the same hash serves insert and update.
        var pinHash = model.Pin == null ? null : BCrypt.Net.BCrypt.HashPassword(model.Pin);

        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed)
            cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            bool isPosOnly;
            // A user id of 0 or less means create. New staff always need a name, a PIN, a valid
            // role and a branch rule.
            if (model.UserId <= 0)
            {
                if (string.IsNullOrEmpty(model.Name))
                    throw new InvalidOperationException("Name is required.");
                if (pinHash == null)
                    throw new InvalidOperationException("Set a 4-digit PIN for the new staff member.");
                await ValidateRoleAndBranchesAsync(cn, transaction, model);

                const string insertSql = @"
INSERT INTO `TblAppUser` (`Name`, `Email`, `Password`, `IsMaster`, `IsActive`, `RoleId`, `HasAllBranchAccess`, `PosPinHash`, `IsPosOnly`)
VALUES (@Name, @Email, @Password, 0, @IsActive, @RoleId, @HasAllBranchAccess, @PinHash, 1);
SELECT LAST_INSERT_ID();";
                // Email and Password get random values unique to each insert. Together with
                // IsPosOnly = 1, this gives the user no usable back-office login.
                model.UserId = await cn.ExecuteScalarAsync<int>(insertSql, new
                {
                    model.Name,
                    Email = $"pos-{Guid.NewGuid():N}@pos.local",
                    // never gets used: the user is PosOnly
                    Password = BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString("N")),
                    model.IsActive,
                    model.RoleId,
                    model.HasAllBranchAccess,
                    PinHash = pinHash
                }, transaction);
                isPosOnly = true;
            }
            else
            {
                SqlQuery = "SELECT `IsPosOnly` FROM `TblAppUser` WHERE `Id` = @Id;";
                var existing = await cn.ExecuteScalarAsync<bool?>(SqlQuery, new { Id = model.UserId }, transaction);
                if (existing == null)
                    throw new InvalidOperationException("User not found.");
                // Role, name, active flag and branch settings are updated only for POS-only users.
                // For a regular login, only the PIN and terminal links below are written.
                isPosOnly = existing.Value;
                // POS-only staff carry the POS settings; a regular login (isPosOnly == false) only gets a PIN
                if (isPosOnly)
                {
                    if (string.IsNullOrEmpty(model.Name))
                        throw new InvalidOperationException("Name is required.");
                    await ValidateRoleAndBranchesAsync(cn, transaction, model);
                    SqlQuery = "UPDATE `TblAppUser` SET `Name` = @Name, `RoleId` = @RoleId, `IsActive` = @IsActive, `HasAllBranchAccess` = @HasAllBranchAccess WHERE `Id` = @UserId;";
                    // Dapper binds the PosStaff object itself; the statement uses its UserId as
                    // @UserId.
                    await cn.ExecuteAsync(SqlQuery, model, transaction);
                }
                if (pinHash != null)
                {
                    SqlQuery = "UPDATE `TblAppUser` SET `PosPinHash` = @PinHash WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new { PinHash = pinHash, Id = model.UserId }, transaction);
                }
            }

            // Branch grants are rewritten only for POS-only users; a regular login's grants are
            // left as stored.
            if (isPosOnly)
            {
                SqlQuery = "DELETE FROM `TblUserBranchAccess` WHERE `UserId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.UserId }, transaction);
                // With all-branch access no explicit rows are inserted. Otherwise the first branch
                // in the list is the default: BranchIds [5, 2] makes 5 default and 2 not.
                if (!model.HasAllBranchAccess)
                {
                    var first = true;
                    foreach (var branchId in model.BranchIds)
                    {
                        SqlQuery = "INSERT INTO `TblUserBranchAccess` (`UserId`, `BranchId`, `AllWarehouses`, `IsDefault`) VALUES (@UserId, @BranchId, 1, @IsDefault);";
                        await cn.ExecuteAsync(SqlQuery, new { UserId = model.UserId, BranchId = branchId, IsDefault = first }, transaction);
                        first = false;
                    }
                }
            }

            // a terminal's operators work that terminal's branch — the saved grant must cover it
            if (model.TerminalIds.Any())
            {
                // Runs after the grants above, in the same transaction, so it sees the new rows.
                // The all-branch flag is read from the stored user row. For a regular login that
                // is its existing value. The result lists names of linked terminals whose branch
                // the user cannot reach, or null when there are none.
                const string blockedSql = @"
SELECT GROUP_CONCAT(t.`Name` SEPARATOR ', ')
FROM `TblPosTerminal` t
INNER JOIN `TblAppUser` u ON u.`Id` = @UserId
WHERE t.`Id` IN @Ids AND u.`HasAllBranchAccess` = 0
  AND NOT EXISTS (SELECT 1 FROM `TblUserBranchAccess` ba WHERE ba.`UserId` = u.`Id` AND ba.`BranchId` = t.`BranchId`);";
                var blocked = await cn.ExecuteScalarAsync<string>(blockedSql, new { UserId = model.UserId, Ids = model.TerminalIds }, transaction);
                if (!string.IsNullOrEmpty(blocked))
                    throw new InvalidOperationException($"{model.Name} has no access to the branch of terminal(s): {blocked}.");
            }

            // Terminal links are replaced from the user's side; this is the same table
            // SaveTerminalAsync rewrites from the terminal's side.
            SqlQuery = "DELETE FROM `TblPosTerminalUser` WHERE `UserId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.UserId }, transaction);
            if (model.TerminalIds.Any())
            {
                SqlQuery = "INSERT INTO `TblPosTerminalUser` (`TerminalId`, `UserId`) VALUES (@TerminalId, @UserId);";
                await cn.ExecuteAsync(SqlQuery, model.TerminalIds.Select(t => new { TerminalId = t, UserId = model.UserId }), transaction);
            }

            transaction.Commit();
            return model.UserId;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Shared by insert and POS-only update. It checks that the role exists and that at least one
    /// branch is given when all-branch access is off.
    /// </summary>
    private static async Task ValidateRoleAndBranchesAsync(
        System.Data.IDbConnection cn,
        System.Data.IDbTransaction transaction,
        PosStaff model)
    {
        const string roleSql = "SELECT COUNT(*) FROM `TblRole` WHERE `Id` = @Id;";
        if (await cn.ExecuteScalarAsync<int>(roleSql, new { Id = model.RoleId }, transaction) == 0)
            throw new InvalidOperationException("Choose the role (it decides what the staff member may do at the POS).");
        // Branch ids were already cleaned of non-positive and duplicate values, so a list holding
        // only zeros fails here.
        if (!model.HasAllBranchAccess && !model.BranchIds.Any())
            throw new InvalidOperationException("Give the staff member access to at least one branch.");
    }
}
