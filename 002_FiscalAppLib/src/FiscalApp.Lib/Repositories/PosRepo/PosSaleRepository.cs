/*
 * Serves the POS sales desk: it pairs devices with terminals and loads the full screen payload a
 * paired device needs to sell. A device is identified only by the SHA256 hash of its token, so
 * every screen request first resolves the token to a terminal. It then checks that the user may
 * use that terminal and holds the selling right, and only after that reads data. Pairing runs in
 * one transaction that checks the terminal, stores the hashed token, logs the event and commits
 * before returning the raw token. Screen loading reads without a transaction and reuses one built
 * menu when several sales modes point at the same menu id.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>
/// POS sales-desk repository. Everything here is driven by the authenticated cashier's own
/// role rights; devices are paired with terminals through this repository's own API
/// (PairDeviceAsync) and are resolved by the hash of their token.
/// </summary>
public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    private readonly IEInvoiceDispatchService _eInvoiceDispatch;
    private readonly IEInvoiceRecordRepository _eInvoiceRecordRepo;

    // Credit-note voucher type.
    private const int CreditNoteVchTypeId = 29;

    private const int LockSeconds = 120;

    public PosSaleRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo,
        IMasterRepository<Unit> unitRepo, IEInvoiceDispatchService eInvoiceDispatch,
        IEInvoiceRecordRepository eInvoiceRecordRepo)
        : base(tenantContext, itemRepo, unitRepo)
    {
        _eInvoiceDispatch = eInvoiceDispatch;
        _eInvoiceRecordRepo = eInvoiceRecordRepo;
    }

    /// <summary>SHA256 hex of the raw device token; only the hash is ever stored.</summary>
    public static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? "")));

    /// <summary>
    /// Resolves the calling device's terminal, or throws UnauthorizedAccessException
    /// (maps to 401) when the token isn't paired / revoked.
    /// </summary>
    private static async Task<DeviceTerminal> ResolveDeviceAsync(IDbConnection cn, IDbTransaction? transaction, string deviceToken)
    {
        // A blank token is rejected before any query runs, with the same exception type as an
        // unknown token.
        if (string.IsNullOrWhiteSpace(deviceToken))
            throw new UnauthorizedAccessException("This device is not paired with a terminal.");

        // The hash must match a device row that is not revoked, has the given kind and belongs to
        // an active terminal. If no row matches, the null result turns into the exception.
        return await cn.QuerySingleOrDefaultAsync<DeviceTerminal>(
            transaction: transaction,
            sql: @"
SELECT d.`Id` AS DeviceId, t.`Id` AS TerminalId, t.`Code` AS TerminalCode, t.`Name` AS TerminalName, t.`BranchId`,
       b.`Name` AS BranchName, t.`WarehouseId`, t.`VchTypeId`, t.`CanSettle`, t.`AccIdCash`, t.`QsMenuId`, t.`AllowQs`, t.`TsMenuId`, t.`AllowTs`, t.`DeliveryMenuId`, t.`AllowDelivery`
FROM `TblPosDevice` d
INNER JOIN `TblPosTerminal` t ON t.`Id` = d.`TerminalId`
INNER JOIN `TblBranch` b ON b.`Id` = t.`BranchId`
WHERE d.`TokenHash` = @Hash AND d.`RevokedAt` IS NULL AND d.`DeviceKind` = @Kind AND t.`IsActive` = 1;",
            param: new { Hash = HashToken(deviceToken), Kind = 1 })
            ?? throw new UnauthorizedAccessException(
                "This device is not paired, was unpaired, or its terminal is inactive. Pair it again.");
    }

    private static async Task EnsureUserOnTerminalAsync(IDbConnection cn, IDbTransaction? transaction,
        DeviceTerminal device, int userId)
    {
        // Master users (App User flag) get every terminal implicitly; everyone else must
        // be assigned explicitly via TblPosTerminalUser.
        var allowed = await cn.ExecuteScalarAsync<int>(
            transaction: transaction,
            sql: @"
SELECT COUNT(*) FROM `TblAppUser` u
WHERE u.`Id` = @UserId AND u.`IsActive` = 1
  AND (u.`IsMaster` = 1 OR EXISTS (SELECT 1 FROM `TblPosTerminalUser` tu WHERE tu.`TerminalId` = @TerminalId AND tu.`UserId` = u.`Id`));",
            param: new { UserId = userId, device.TerminalId });
        // The count is 0 when the user is missing or inactive, or is neither a master user nor
        // assigned to this terminal.
        if (allowed == 0)
            throw new UnauthorizedAccessException("You are not allowed on this terminal.");
    }

    /// <summary>
    /// Re-checks, server-side, that the cashier currently has the needed activity right —
    /// hiding a menu card client-side isn't a security boundary.
    /// </summary>
    private async Task RequireRightAsync(int userId, AppActivity activity, string what)
    {
        // Uses the inherited authorisation check with the Add right type for the given activity.
        // The text is inserted into the message, for example "Not authorised to sell at the POS."
        if (!await IsUserAuthorizeAsync(userId, activity, RightType.Add))
            throw new UnauthorizedAccessException("Not authorised to " + what + ".");
    }

    /// <summary>
    /// One-time pairing: generates 32 random bytes, base64url-encodes them
    /// (no '='), stores only SHA256(token), returns the raw token once.
    /// Requires the cashier to hold 'POS Setup' modify right.
    /// </summary>
    public async Task<PosPairResult> PairDeviceAsync(PosPairRequest request, int userId)
    {
        // This check happens before the try block, so a refusal reaches the caller unwrapped.
        if (!await IsUserAuthorizeAsync(userId, AppActivity.PosSetup, RightType.Modify))
            throw new UnauthorizedAccessException("Pairing a device needs the POS Setup modify right.");

        // Example: a null or blank name becomes "POS device", and a 130-character name keeps its
        // first 100 characters.
        var deviceName = (request.DeviceName ?? "").Trim();
        if (deviceName.Length == 0) deviceName = "POS device";
        if (deviceName.Length > 100) deviceName = deviceName[..100];

        using var cn = DapperConnection();
        // BeginTransaction needs an open connection, so the connection is opened only if it is
        // still closed.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // The cast to a nullable tuple lets FirstOrDefault return null when the terminal id
            // has no row. A default tuple would not be distinguishable from a real row.
            var terminal = (await cn.QueryAsync<(int Id, string Name, int BranchId, string BranchName, bool IsActive)>(
                transaction: transaction,
                sql: @"
SELECT t.`Id`, t.`Name`, t.`BranchId`, b.`Name` AS BranchName, t.`IsActive`
FROM `TblPosTerminal` t INNER JOIN `TblBranch` b ON b.`Id` = t.`BranchId` WHERE t.`Id` = @Id;",
                param: new { Id = request.TerminalId }))
                .Cast<(int Id, string Name, int BranchId, string BranchName, bool IsActive)?>().FirstOrDefault();
            if (terminal == null)
                throw new InvalidOperationException("Terminal not found.");
            if (!terminal.Value.IsActive)
                throw new InvalidOperationException("This terminal is inactive.");

            // 32 bytes encode to 44 base64 characters ending in one '='. Trimming it and swapping
            // '+' and '/' leaves a 43-character URL-safe token.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');

            // The insert and LAST_INSERT_ID run in one batch on the same connection, so the
            // returned id is this device's id.
            var newId = await cn.ExecuteScalarAsync<int>(
                transaction: transaction,
                sql: @"
INSERT INTO `TblPosDevice` (`DeviceKind`, `TerminalId`, `BranchId`, `DeviceName`, `TokenHash`, `PairedByUserId`)
VALUES (@Kind, @TerminalId, @BranchId, @DeviceName, @Hash, @UserId);
SELECT LAST_INSERT_ID();",
                param: new { Kind = 1, TerminalId = terminal.Value.Id, terminal.Value.BranchId,
                    DeviceName = deviceName, Hash = HashToken(token), UserId = userId });

            // The log entry is written inside the transaction and is rolled back together with the
            // device row.
            await ActivityLogHelper.LogAsync(cn, transaction, "PosDevice", newId, "Paired",
                $"Device '{deviceName}' paired with terminal {terminal.Value.Name}.", userId);

            // The commit happens before the result is built, so a token is returned only once its
            // hash is stored.
            transaction.Commit();

            return new PosPairResult
            {
                DeviceToken = token,
                TerminalId = terminal.Value.Id,
                TerminalName = terminal.Value.Name,
                BranchName = terminal.Value.BranchName
            };
        }
        catch (Exception ex)
        {
            // Any failure inside the try block, including "Terminal not found.", reaches the
            // caller as a plain Exception with the same message and the original as its inner
            // exception.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Everything the sales desk needs in one payload: terminal, settings, tenders, reasons,
    /// modifier groups + options, the caller's currently-open shift (null if none), and the
    /// menus this terminal is allowed by its Allow* flags and has set.
    /// </summary>
    public async Task<PosTerminalScreen> GetScreenAsync(string deviceToken, int userId)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();

        // Each of these three checks throws UnauthorizedAccessException, so nothing is read or
        // stamped for a device or user that fails them.
        var device = await ResolveDeviceAsync(cn, null, deviceToken);
        await EnsureUserOnTerminalAsync(cn, null, device, userId);
        await RequireRightAsync(userId, AppActivity.PosSelling, "sell at the POS");

        // LastSeenAt is updated only after all checks pass. It is a separate statement, with no
        // transaction.
        await cn.ExecuteAsync(
            "UPDATE `TblPosDevice` SET `LastSeenAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;",
            new { Id = device.DeviceId });

        var screen = new PosTerminalScreen
        {
            Terminal = await cn.QuerySingleAsync<PosTerminal>("SELECT * FROM `TblPosTerminal` WHERE `Id` = @Id;", new { Id = device.TerminalId }),
            BranchName = device.BranchName,
            Settings = await LoadSettingAsync(cn, null),
            Tenders = (await cn.QueryAsync<PosTender>(
                "SELECT * FROM `TblPosTender` WHERE `IsActive` = 1 ORDER BY `SortOrder`, `Name`;")).ToList(),
            Reasons = (await cn.QueryAsync<PosReason>(
                "SELECT * FROM `TblPosReason` WHERE `IsActive` = 1 ORDER BY `ReasonType`, `Text`;")).ToList(),
            ModifierGroups = await LoadModifierGroupsAsync(cn, null),
            OpenShift = await GetOpenShiftAsync(cn, null, userId)
        };

        // A menu is built only when its Allow flag is set and its menu id is not null; otherwise
        // that menu property is left unset.
        if (device.AllowQs && device.QsMenuId is { } qsMenuId)
            screen.QsMenu = await BuildScreenMenuAsync(cn, null, qsMenuId);
        // When the table-service and quick-sale ids match and the quick-sale menu exists, the same
        // object is shared. Example: Qs 5, Ts 5 and Delivery 7 build only two menus.
        if (device.AllowTs && device.TsMenuId is { } tsMenuId)
            screen.TsMenu = tsMenuId == device.QsMenuId && screen.QsMenu != null ? screen.QsMenu : await BuildScreenMenuAsync(cn, null, tsMenuId);
        if (device.AllowDelivery && device.DeliveryMenuId is { } dMenuId)
            screen.DeliveryMenu = dMenuId == device.QsMenuId && screen.QsMenu != null ? screen.QsMenu
                : dMenuId == device.TsMenuId && screen.TsMenu != null ? screen.TsMenu
                : await BuildScreenMenuAsync(cn, null, dMenuId);

        // Discounts available at this terminal.
        screen.Discounts = await LoadTerminalDiscountsAsync(cn, null, device.TerminalId);

        // Accounts offered for cash-in/cash-out movements: the listed account types,
        // excluding group accounts.
        screen.CashMovementAccounts = (await cn.QueryAsync<PosAccountOption>(@"
SELECT a.`Id`, CONCAT(COALESCE(a.`AccNumber`, ''), ' - ', a.`AccName`) AS Name
FROM `TblAccount` a
WHERE a.`AccTypeId` IN (4, 7, 9, 12, 13, 14, 15, 16) AND a.`IsGroup` = 0 AND a.`IsActive` = 1
ORDER BY a.`AccName`;")).ToList();

        return screen;
    }

    /// <summary>The single TblPosSetting row, or defaults when it is missing.</summary>
    private static async Task<PosSetting> LoadSettingAsync(IDbConnection cn, IDbTransaction? transaction) =>
        await cn.QuerySingleOrDefaultAsync<PosSetting>(transaction: transaction,
            sql: @"
SELECT s.*, c.`ClientName` AS WalkInCustomerName FROM `TblPosSetting` s
LEFT JOIN `TblClient` c ON c.`Id` = s.`WalkInCustomerId` WHERE s.`Id` = 1;")
            ?? new PosSetting();

    /// <summary>All active modifier groups with their active options (menu item or note-only).</summary>
    private static async Task<List<ModifierGroup>> LoadModifierGroupsAsync(IDbConnection cn, IDbTransaction? transaction)
    {
        // Modifier groups are not filtered by terminal or menu, so every active group is returned.
        var groups = (await cn.QueryAsync<ModifierGroup>(transaction: transaction,
            sql: "SELECT * FROM `TblModifierGroup` WHERE `IsActive` = 1;")).ToList();
        // With no active groups, the options query is skipped, so the IN list is never empty.
        if (!groups.Any()) return groups;

        // Note-type options are kept whatever their item. Any other option needs an active item
        // and an active portion row, because the LEFT JOIN columns must be 1.
        var options = (await cn.QueryAsync<ModifierGroupOption>(transaction: transaction,
            sql: @"
SELECT o.*, i.`ItemName` AS MenuItemName, p.`Name` AS PortionName, COALESCE(p.`Price`, 0) AS PortionPrice,
       COALESCE(i.`DefSalesTaxId`, 0) AS TaxId
FROM `TblModifierGroupOption` o
LEFT JOIN `TblItem` i ON i.`ItemId` = o.`MenuItemId`
LEFT JOIN `TblMenuItemPortion` p ON p.`Id` = o.`PortionId`
WHERE o.`GroupId` IN @Ids
  AND (o.`OptionType` = @Note OR (i.`IsActive` = 1 AND p.`IsActive` = 1))
ORDER BY o.`GroupId`, o.`SortOrder`;",
            param: new { Ids = groups.Select(g => g.Id).ToArray(), Note = 2 })).ToList();

        // Options come back ordered by group and SortOrder, so each group keeps its option order
        // after this split.
        foreach (var g in groups)
            g.Options = options.Where(o => o.GroupId == g.Id).ToList();
        return groups;
    }
}
