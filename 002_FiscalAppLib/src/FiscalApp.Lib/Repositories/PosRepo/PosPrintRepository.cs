/*
 * Keeps a tenant's branch print spooler in the database through Dapper. It stores printers,
 * kitchen stations, the routing of POS Groups to stations, HTML print templates, paired Print
 * Agent devices and the queue of print jobs. An agent works in a fixed cycle: ResolveAgentAsync
 * turns its token into a device and branch, PollAsync releases stale claims, expires old jobs and
 * lists waiting ones, GetJobDataAsync claims one job and returns it as ESC/POS bytes, and
 * ReportJobAsync records the outcome. Job status moves through 1 (waiting), 2 (claimed), 3
 * (printed) and 4 (failed), and most transitions test the current status in their WHERE clause.
 * Rendering merges a template with live sale, order or shift data, then turns the HTML into a PNG
 * with the renderer service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Models.PosModels;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Services;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>
    /// Printing — the station print spooler.
    /// The application never talks to a printer itself.
    /// Print jobs wait in a queue; the Print Agent of the branch claims them, the server renders
    /// them to ESC/POS, and the agent prints them and reports back a success or an error.
    /// </summary>
    public class PosPrintRepository : RepoBase, IPosPrintRepository
    {
        /// <summary>
        /// Turns merged template HTML into a PNG, for previews and for real jobs; the pixel width
        /// passed in comes from EscPosImageEncoder.DotsForPaper.
        /// </summary>
        private readonly IPdfGeneratorService _renderer;
        /// <summary>
        /// Only used for delivery slips and bills; receipts, refunds, shift reports and token
        /// hashing come from static members of PosSaleRepository instead.
        /// </summary>
        private readonly IPosSaleRepository _sales;

        /// <summary>A queued job not printed within this time is marked failed.</summary>
        private const int JobExpiryMinutes = 30;
        /// <summary>A job claimed by an agent but never reported back is put back in the queue after this.</summary>
        private const int ClaimTimeoutSeconds = 120;
        /// <summary>Largest logo accepted for a print template.</summary>
        private const int MaxLogoBytes = 300 * 1024;

        /// <summary>
        /// The tenant context goes to RepoBase, which supplies the connections used by every method
        /// here.
        /// </summary>
        public PosPrintRepository(ITenantContext tenantContext, IPdfGeneratorService renderer, IPosSaleRepository sales)
            : base(tenantContext)
        {
            _renderer = renderer;
            _sales = sales;
        }

        // ==================================================================
        // Printers
        // ==================================================================

        public async Task<IEnumerable<PosPrinter>> GetPrintersAsync()
        {
            // PendingJobs counts only jobs in status 1 (waiting) or 2 (claimed), so printed and
            // failed jobs do not inflate the number shown per printer.
            SqlQuery = @"
SELECT p.*, b.`Name` AS BranchName,
       (SELECT COUNT(*) FROM `TblPosPrintJob` j WHERE j.`PrinterId` = p.`Id` AND j.`Status` IN (1, 2)) AS PendingJobs
FROM `TblPosPrinter` p INNER JOIN `TblBranch` b ON b.`Id` = p.`BranchId`
ORDER BY b.`Name`, p.`Name`;";
            return await GetDataListAsync<PosPrinter>(SqlQuery);
        }

        public async Task<int> SavePrinterAsync(PosPrinter model)
        {
            // Null name or address becomes an empty string, so the length checks below reject it
            // with a message instead of a null reference.
            model.Name = model.Name?.Trim() ?? "";
            model.Address = model.Address?.Trim() ?? "";
            if (model.BranchId <= 0)
                throw new InvalidOperationException("Choose the branch of the printer.");
            if (model.Name.Length == 0 || model.Name.Length > 60)
                throw new InvalidOperationException("Printer name is required (up to 60 characters).");
            if (model.Address.Length == 0 || model.Address.Length > 200)
                throw new InvalidOperationException("Printer address is required.");
            if (model.ConnectionType == PosPrinterConnection.Network)
            {
                var parts = model.Address.Split(':');
                if (parts.Length > 2 || parts[0].Length == 0
                    || (parts.Length == 2 && (!int.TryParse(parts[1], out var port) || port is < 1 or > 65535)))
                    throw new InvalidOperationException("Network printer address: IP address or host name, optionally with a port, e.g. 192.168.1.50:9100.");
            }
            else if (model.ConnectionType != PosPrinterConnection.WindowsQueue)
                throw new InvalidOperationException("Choose how the printer is connected.");
            // Only 58 and 80 are accepted, because DotsForPaper and the templates are sized for
            // those two widths; 57 or 0 is rejected.
            if (model.PaperWidthMm is not (58 or 80))
                throw new InvalidOperationException("Paper width must be 58 or 80 mm.");

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();

            // Names are unique per branch; the Id <> @Id term lets an edited printer keep its own
            // name, while a new printer (Id 0) is compared with every printer of the branch.
            var duplicate = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPosPrinter` WHERE `BranchId` = @BranchId AND `Name` = @Name AND `Id` <> @Id;", model);
            if (duplicate > 0)
                throw new InvalidOperationException($"This branch already has a printer named '{model.Name}'.");

            // ConnectionType is cast to int so it is stored as its numeric enum value.
            var parameters = new
            {
                model.Id,
                model.BranchId,
                model.Name,
                ConnectionType = (int)model.ConnectionType,
                model.Address,
                model.PaperWidthMm,
                model.CanOpenDrawer,
                model.IsActive,
            };

            // A positive Id means an edit of an existing row; zero or less inserts a new printer.
            if (model.Id > 0)
            {
                // A null result means the Id matches no row, which is reported instead of silently
                // updating nothing.
                var currentBranch = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `BranchId` FROM `TblPosPrinter` WHERE `Id` = @Id;", new { model.Id });
                if (currentBranch == null)
                    throw new InvalidOperationException("Printer not found.");
                // A branch change is blocked only if a terminal (as receipt printer) or a kitchen
                // station still points at the printer, since those must use a printer of their own
                // branch.
                if (currentBranch.Value != model.BranchId
                    && await cn.ExecuteScalarAsync<int>(@"
SELECT (SELECT COUNT(*) FROM `TblPosTerminal` WHERE `ReceiptPrinterId` = @Id) + (SELECT COUNT(*) FROM `TblPosKitchenStation` WHERE `PrinterId` = @Id);",
                        new { model.Id }) > 0)
                    throw new InvalidOperationException("This printer is used by terminals or kitchen stations of its branch, so it cannot move to another branch.");

                await cn.ExecuteAsync(@"
UPDATE `TblPosPrinter` SET `BranchId` = @BranchId, `Name` = @Name, `ConnectionType` = @ConnectionType, `Address` = @Address,
    `PaperWidthMm` = @PaperWidthMm, `CanOpenDrawer` = @CanOpenDrawer, `IsActive` = @IsActive
WHERE `Id` = @Id;", parameters);
                return model.Id;
            }

            // LAST_INSERT_ID runs in the same command on the same connection, so it returns the Id
            // of the row just inserted.
            return await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosPrinter` (`BranchId`, `Name`, `ConnectionType`, `Address`, `PaperWidthMm`, `CanOpenDrawer`, `IsActive`)
VALUES (@BranchId, @Name, @ConnectionType, @Address, @PaperWidthMm, @CanOpenDrawer, @IsActive);
SELECT LAST_INSERT_ID();", parameters);
        }

        public async Task DeletePrinterAsync(int id)
        {
            // Zero affected rows means the Id was not found; the delete does not check terminals
            // or stations here.
            var affected = await ExecuteAsync("DELETE FROM `TblPosPrinter` WHERE `Id` = @Id;", new { Id = id });
            if (affected == 0)
                throw new InvalidOperationException("Printer not found.");
        }

        // ==================================================================
        // Kitchen stations & the POS Group routing
        // ==================================================================

        public async Task<IEnumerable<PosKitchenStation>> GetStationsAsync()
        {
            // The printer is LEFT JOINed, so a station without a printer is still listed, with a
            // null PrinterName.
            SqlQuery = @"
SELECT s.*, b.`Name` AS BranchName, p.`Name` AS PrinterName
FROM `TblPosKitchenStation` s
INNER JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
LEFT JOIN `TblPosPrinter` p ON p.`Id` = s.`PrinterId`
ORDER BY b.`Name`, s.`Name`;";
            return await GetDataListAsync<PosKitchenStation>(SqlQuery);
        }

        public async Task<int> SaveStationAsync(PosKitchenStation model)
        {
            model.Name = model.Name?.Trim() ?? "";
            if (model.BranchId <= 0)
                throw new InvalidOperationException("Choose the branch of the station.");
            if (model.Name.Length == 0 || model.Name.Length > 60)
                throw new InvalidOperationException("Station name is required (up to 60 characters).");
            // A PrinterId of 0 or below is treated as "no printer" and stored as NULL.
            if (model.PrinterId != null && model.PrinterId <= 0)
                model.PrinterId = null;
            // Copies is forced into 0..5, e.g. 7 becomes 5 and -1 becomes 0, and the clamped value
            // is what gets saved.
            model.Copies = Math.Clamp(model.Copies, 0, 5);

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();

            // Same per-branch name uniqueness as for printers, with Id <> @Id excluding the
            // station being edited.
            var duplicate = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPosKitchenStation` WHERE `BranchId` = @BranchId AND `Name` = @Name AND `Id` <> @Id;", model);
            if (duplicate > 0)
                throw new InvalidOperationException($"This branch already has a station named '{model.Name}'.");

            if (model.PrinterId != null)
            {
                // For an unknown printer Id the query returns null, which never equals a BranchId,
                // so a missing printer is rejected by the same check as a printer of another
                // branch.
                var printerBranch = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `BranchId` FROM `TblPosPrinter` WHERE `Id` = @Id;", new { Id = model.PrinterId.Value });
                if (printerBranch != model.BranchId)
                    throw new InvalidOperationException("The station's printer must be a printer of the same branch.");
            }

            var parameters = new
            {
                model.Id,
                model.BranchId,
                model.Name,
                model.PrinterId,
                model.Copies,
                model.IsActive,
            };

            if (model.Id > 0)
            {
                var currentBranch = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `BranchId` FROM `TblPosKitchenStation` WHERE `Id` = @Id;", new { model.Id });
                if (currentBranch == null)
                    throw new InvalidOperationException("Station not found.");
                // Routes are stored per branch, so a station that moves branch loses its POS Group
                // routes; otherwise groups of the old branch would still point to it.
                if (currentBranch.Value != model.BranchId)
                    await cn.ExecuteAsync("DELETE FROM `TblPosGroupStation` WHERE `StationId` = @Id;", new { model.Id });

                await cn.ExecuteAsync(@"
UPDATE `TblPosKitchenStation` SET `BranchId` = @BranchId, `Name` = @Name, `PrinterId` = @PrinterId, `Copies` = @Copies, `IsActive` = @IsActive
WHERE `Id` = @Id;", parameters);
                return model.Id;
            }

            // Same insert-then-LAST_INSERT_ID pattern as for printers; the new Id is returned.
            return await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosKitchenStation` (`BranchId`, `Name`, `PrinterId`, `Copies`, `IsActive`) VALUES (@BranchId, @Name, @PrinterId, @Copies, @IsActive);
SELECT LAST_INSERT_ID();", parameters);
        }

        public async Task DeleteStationAsync(int id)
        {
            // As with printers, no affected row means the station did not exist.
            var affected = await ExecuteAsync("DELETE FROM `TblPosKitchenStation` WHERE `Id` = @Id;", new { Id = id });
            if (affected == 0)
                throw new InvalidOperationException("Station not found.");
        }

        public async Task<IEnumerable<PosGroupStation>> GetGroupStationsAsync(int branchId)
        {
            // Returns the branch's stored routes as saved, one row per POS Group.
            return await GetDataListAsync<PosGroupStation>(
                "SELECT * FROM `TblPosGroupStation` WHERE `BranchId` = @BranchId;", new { BranchId = branchId });
        }

        public async Task SaveGroupStationsAsync(int branchId, List<PosGroupStation> routes)
        {
            // Each POS Group is routed to one station of the branch; the first route of a group wins.
            if (branchId <= 0)
                throw new InvalidOperationException("Choose the branch.");
            // Routes with a non-positive group or station are dropped, and duplicates keep the
            // first; e.g. [(g3,s1),(g3,s2),(g4,0)] becomes [(g3,s1)].
            routes = routes.Where(r => r.PosGroupId > 0 && r.StationId > 0).GroupBy(r => r.PosGroupId).Select(g => g.First()).ToList();

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Every distinct station must exist in this branch: if one of three station Ids
                // belongs elsewhere, the count is 2, not 3, and the whole save is refused.
                var stationIds = routes.Select(r => r.StationId).Distinct().ToArray();
                if (stationIds.Length > 0 && await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPosKitchenStation` WHERE `Id` IN @Ids AND `BranchId` = @BranchId;",
                        new { Ids = stationIds, BranchId = branchId }, transaction) != stationIds.Length)
                    throw new InvalidOperationException("A POS Group can only be routed to a station of the same branch.");

                // The branch's routing is replaced wholesale inside the transaction, so an empty
                // list clears all routes of the branch.
                await cn.ExecuteAsync("DELETE FROM `TblPosGroupStation` WHERE `BranchId` = @BranchId;",
                    new { BranchId = branchId }, transaction);
                // Dapper runs the INSERT once per element of the route sequence, all within the
                // same transaction.
                if (routes.Any())
                    await cn.ExecuteAsync(@"
INSERT INTO `TblPosGroupStation` (`BranchId`, `PosGroupId`, `StationId`) VALUES (@BranchId, @PosGroupId, @StationId);",
                        routes.Select(r => new { BranchId = branchId, r.PosGroupId, r.StationId }), transaction);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any failure undoes the delete, so the old routing stays; the caller gets a plain
                // Exception with the same message and the original as InnerException.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        // ==================================================================
        // Print templates
        // ==================================================================

        public async Task<IEnumerable<PosPrintTemplate>> GetTemplatesAsync()
        {
            // Sorted by print type, then name, so templates of one type appear together.
            return await GetDataListAsync<PosPrintTemplate>(
                "SELECT * FROM `TblPosPrintTemplate` ORDER BY `PrintType`, `Name`;");
        }

        public async Task<PosPrintTemplate?> GetTemplateAsync(int id)
        {
            return await GetDataSingleAsync<PosPrintTemplate>(
                "SELECT * FROM `TblPosPrintTemplate` WHERE `Id` = @Id;", new { Id = id });
        }

        /// <summary>
        /// The built-in HTML for a print type, used when a template is blank or none is set up.
        /// </summary>
        public string GetDefaultTemplateHtml(PosPrintType type)
        {
            return PosPrintHtmlBuilder.DefaultTemplate(type);
        }

        public async Task<int> SaveTemplateAsync(PosPrintTemplate model, int userId)
        {
            model.Name = model.Name?.Trim() ?? "";
            if (model.Name.Length == 0 || model.Name.Length > 100)
                throw new InvalidOperationException("Template name is required (up to 100 characters).");
            // Rejects numbers cast to PosPrintType that match no named value.
            if (!Enum.IsDefined(typeof(PosPrintType), model.PrintType))
                throw new InvalidOperationException("Choose the print type.");
            if (string.IsNullOrWhiteSpace(model.HtmlContent))
                throw new InvalidOperationException("The template is empty.");
            if (model.PaperWidthMm is not (58 or 80))
                throw new InvalidOperationException("Paper width must be 58 or 80 mm.");
            // An empty logo array is stored as NULL, so printing falls back to the company logo
            // instead of keeping a zero-byte image.
            if (model.LogoImage is { Length: 0 })
                model.LogoImage = null;
            // The limit is 300 × 1024 = 307,200 bytes; a missing logo counts as 0 and passes.
            if ((model.LogoImage?.Length ?? 0) > MaxLogoBytes)
                throw new InvalidOperationException("The logo is too large (300 KB at most). A small black-and-white PNG prints best.");

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Making this template the default clears the flag on every other template of the
                // same print type first, inside the transaction. A new template has Id 0, so all
                // others of that type are cleared.
                if (model.IsDefault)
                    await cn.ExecuteAsync(
                        "UPDATE `TblPosPrintTemplate` SET `IsDefault` = 0 WHERE `PrintType` = @Type AND `Id` <> @Id;",
                        new { Type = (int)model.PrintType, model.Id }, transaction);

                // PrintType is sent as its int value, and userId fills UserIdModify on update or
                // UserIdAdd on insert.
                var parameters = new
                {
                    model.Id,
                    PrintType = (int)model.PrintType,
                    model.Name,
                    model.HtmlContent,
                    model.LogoImage,
                    model.PaperWidthMm,
                    model.IsDefault,
                    UserId = userId,
                };

                if (model.Id > 0)
                {
                    // The stored type is read inside the transaction to compare it with the
                    // requested one before updating.
                    var currentType = await cn.ExecuteScalarAsync<int?>(
                        "SELECT `PrintType` FROM `TblPosPrintTemplate` WHERE `Id` = @Id;", new { model.Id }, transaction);
                    if (currentType == null)
                        throw new InvalidOperationException("Template not found.");
                    // a template assigned to terminals keeps its print type.
                    if (currentType.Value != (int)model.PrintType
                        && await cn.ExecuteScalarAsync<int>(
                            "SELECT COUNT(*) FROM `TblPosTerminalPrint` WHERE `TemplateId` = @Id;",
                            new { model.Id }, transaction) > 0)
                        throw new InvalidOperationException("Terminals use this template, so its print type cannot change.");

                    await cn.ExecuteAsync(@"
UPDATE `TblPosPrintTemplate` SET `PrintType` = @PrintType, `Name` = @Name, `HtmlContent` = @HtmlContent, `LogoImage` = @LogoImage,
    `PaperWidthMm` = @PaperWidthMm, `IsDefault` = @IsDefault, `UserIdModify` = @UserId
WHERE `Id` = @Id;", parameters, transaction);
                }
                else
                {
                    // The new Id is written back to the model, so the return statement serves both
                    // branches.
                    model.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosPrintTemplate` (`PrintType`, `Name`, `HtmlContent`, `LogoImage`, `PaperWidthMm`, `IsDefault`, `UserIdAdd`)
VALUES (@PrintType, @Name, @HtmlContent, @LogoImage, @PaperWidthMm, @IsDefault, @UserId);
SELECT LAST_INSERT_ID();", parameters, transaction);
                }

                transaction.Commit();
                return model.Id;
            }
            catch (Exception ex)
            {
                // Rolls back both the default-flag reset and the save; the exception is rewrapped
                // as a plain Exception keeping the message and InnerException.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task DeleteTemplateAsync(int id)
        {
            var affected = await ExecuteAsync("DELETE FROM `TblPosPrintTemplate` WHERE `Id` = @Id;", new { Id = id });
            if (affected == 0)
                throw new InvalidOperationException("Template not found.");
        }

        /// <summary>
        /// Renders an unsaved template against sample data, so edits can be checked before saving.
        /// </summary>
        public async Task<PosTemplatePreview> PreviewTemplateAsync(PosPrintTemplate template)
        {
            // A blank template previews the built-in default for its type, just as a job would
            // print it.
            var html = string.IsNullOrWhiteSpace(template.HtmlContent)
                ? PosPrintHtmlBuilder.DefaultTemplate(template.PrintType)
                : template.HtmlContent;
            // An empty or missing template logo falls back to the company logo.
            var logo = (template.LogoImage is { Length: > 0 } ? template.LogoImage : null)
                ?? await CompanyLogoAsync();
            // Any width other than 58 previews at 80 mm.
            var width = template.PaperWidthMm == 58 ? 58 : 80;
            var sample = PosPrintHtmlBuilder.Sample(template.PrintType, logo);
            // The HTML is merged with sample data and rendered at the printer's dot width, so the
            // preview has the same width as a real print.
            var png = await _renderer.GeneratePngFromHtmlAsync(PosPrintHtmlBuilder.Render(html, sample, width),
                EscPosImageEncoder.DotsForPaper(width));
            return new PosTemplatePreview
            {
                ImageBase64 = Convert.ToBase64String(png),
                WidthPx = EscPosImageEncoder.DotsForPaper(width),
            };
        }

        /// <summary>
        /// Reads the logo from the first TblTenantCompany row; it reuses the caller's connection
        /// when given, as during job rendering, and otherwise opens and disposes its own.
        /// </summary>
        private async Task<byte[]?> CompanyLogoAsync(IDbConnection? cn = null)
        {
            const string sql = "SELECT `LogoImage` FROM `TblTenantCompany` LIMIT 1;";
            if (cn != null)
                return await cn.ExecuteScalarAsync<byte[]?>(sql);
            using var own = DapperConnection();
            return await own.ExecuteScalarAsync<byte[]?>(sql);
        }

        // ==================================================================
        // Print Agents (branch computers bridging to the printers)
        // ==================================================================

        public async Task<IEnumerable<PosDevice>> GetAgentsAsync()
        {
            // TokenHash is left out of the column list. Ordering by RevokedAt IS NULL DESC lists
            // active agents first, then sorts by branch and newest pairing.
            SqlQuery = @"
SELECT d.`Id`, d.`DeviceKind`, d.`TerminalId`, d.`BranchId`, d.`DeviceName`, d.`PairedByUserId`, d.`PairedAt`, d.`LastSeenAt`,
       d.`AppVersion`, d.`RevokedAt`, d.`RevokedByUserId`, u.`Name` AS PairedByName, b.`Name` AS BranchName
FROM `TblPosDevice` d
INNER JOIN `TblBranch` b ON b.`Id` = d.`BranchId`
LEFT JOIN `TblAppUser` u ON u.`Id` = d.`PairedByUserId`
WHERE d.`DeviceKind` = @Kind
ORDER BY d.`RevokedAt` IS NULL DESC, b.`Name`, d.`PairedAt` DESC;";
            return await GetDataListAsync<PosDevice>(SqlQuery, new { Kind = (int)PosDeviceKind.PrintAgent });
        }

        public async Task<PosAgentPairResult> PairAgentAsync(PosAgentPairRequest request, int userId)
        {
            // A blank name becomes "Print Agent", and a longer one is cut to its first 100
            // characters.
            var name = (request.DeviceName ?? "").Trim();
            if (name.Length == 0)
                name = "Print Agent";
            if (name.Length > 100)
                name = name[..100];

            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // An unknown BranchId yields null and aborts the pairing before any row is
                // written.
                var branch = await cn.ExecuteScalarAsync<string?>(
                    "SELECT `Name` FROM `TblBranch` WHERE `Id` = @Id;", new { Id = request.BranchId }, transaction)
                    ?? throw new InvalidOperationException("Choose the branch the Print Agent prints for.");

                // 32 random bytes become 44 base64 characters; dropping the one '=' and swapping
                // '+' and '/' gives a 43-character URL-safe token.
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');

                // Only PosSaleRepository.HashToken of the token is stored, and ResolveAgentAsync
                // looks agents up by the same hash. The plain token leaves this method only in the
                // result, for the agent to keep.
                var deviceId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosDevice` (`DeviceKind`, `TerminalId`, `BranchId`, `DeviceName`, `TokenHash`, `PairedByUserId`)
VALUES (@Kind, NULL, @BranchId, @DeviceName, @Hash, @UserId);
SELECT LAST_INSERT_ID();", new
                {
                    Kind = (int)PosDeviceKind.PrintAgent,
                    request.BranchId,
                    DeviceName = name,
                    Hash = PosSaleRepository.HashToken(token),
                    UserId = userId,
                }, transaction);

                // The activity log entry is written in the same transaction, so it exists only if
                // the device row is committed.
                await ActivityLogHelper.LogAsync(cn, transaction, "PosDevice", deviceId, "Paired",
                    $"Print Agent '{name}' paired for branch {branch}.", userId);

                transaction.Commit();
                // The only place the plain token is returned.
                return new PosAgentPairResult { DeviceId = deviceId, AgentToken = token };
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<IEnumerable<PosPrintJob>> GetJobsAsync(int? branchId, int take)
        {
            // RefText turns each job's RefType and RefId into a readable label, e.g. a 'PosOrder'
            // job reads 'Order #12 round 2'. A type not listed falls back to "RefType RefId".
            SqlQuery = @"
SELECT j.*, p.`Name` AS PrinterName, s.`Name` AS StationName, t.`Name` AS TerminalName,
       CASE j.`RefType`
           WHEN 'Invoice' THEN (SELECT m.`FullVchNo` FROM `TblInvoiceMaster` m WHERE m.`Id` = j.`RefId`)
           WHEN 'InvoiceReprint' THEN (SELECT CONCAT(m.`FullVchNo`, ' (reprint)') FROM `TblInvoiceMaster` m WHERE m.`Id` = j.`RefId`)
           WHEN 'PosOrder' THEN (SELECT CONCAT('Order #', o.`OrderNo`, ' round ', COALESCE(j.`KotRound`, 1)) FROM `TblPosOrder` o WHERE o.`Id` = j.`RefId`)
           WHEN 'PosShift' THEN CONCAT('Shift ', j.`RefId`)
           WHEN 'PosOrderBill' THEN (SELECT CONCAT('Bill, order #', o.`OrderNo`) FROM `TblPosOrder` o WHERE o.`Id` = j.`RefId`)
           WHEN 'PosOrderSlip' THEN (SELECT CONCAT('Delivery slip, order #', o.`OrderNo`) FROM `TblPosOrder` o WHERE o.`Id` = j.`RefId`)
           WHEN 'CreditNote' THEN (SELECT CONCAT(n.`FullVchNo`, ' (refund)') FROM `TblCreditNoteMaster` n WHERE n.`Id` = j.`RefId`)
           WHEN 'PosOrderLine' THEN (SELECT CONCAT('Void, order #', o.`OrderNo`) FROM `TblPosOrderLine` l INNER JOIN `TblPosOrder` o ON o.`Id` = l.`OrderId` WHERE l.`Id` = j.`RefId`)
           ELSE CONCAT(j.`RefType`, ' ', j.`RefId`)
       END AS RefText
FROM `TblPosPrintJob` j
INNER JOIN `TblPosPrinter` p ON p.`Id` = j.`PrinterId`
LEFT JOIN `TblPosKitchenStation` s ON s.`Id` = j.`StationId`
LEFT JOIN `TblPosTerminal` t ON t.`Id` = j.`TerminalId`
WHERE (@BranchId IS NULL OR j.`BranchId` = @BranchId)
ORDER BY j.`Id` DESC
LIMIT @Take;";
            // take is forced into 1..500, e.g. 0 gives 1 and 1000 gives 500; a null branchId lists
            // jobs of all branches.
            return await GetDataListAsync<PosPrintJob>(SqlQuery, new { BranchId = branchId, Take = Math.Clamp(take, 1, 500) });
        }

        /// <summary>
        /// CreatedAt is reset to now because PollAsync expires waiting jobs by CreatedAt; with the
        /// old time a job retried after 30 minutes would expire on the next poll.
        /// </summary>
        public async Task RetryJobAsync(long jobId)
        {
            // puts a failed (or finished) job back in the queue so an agent prints it again,
            // e.g. after the printer has been repaired.
            var affected = await ExecuteAsync(@"
UPDATE `TblPosPrintJob` SET `Status` = 1, `Attempts` = 0, `ErrorText` = NULL, `ClaimedAt` = NULL, `ClaimedByDeviceId` = NULL, `CreatedAt` = UTC_TIMESTAMP()
WHERE `Id` = @Id AND `Status` IN (3, 4);", new { Id = jobId });
            // No row is updated when the job does not exist or is still waiting (1) or claimed
            // (2).
            if (affected == 0)
                throw new InvalidOperationException("Only printed or failed jobs can be printed again.");
        }

        public async Task<(int DeviceId, int BranchId, string BranchName)> ResolveAgentAsync(string agentToken, PosAgentHello? hello)
        {
            // A blank token fails with UnauthorizedAccessException before the database is touched.
            if (string.IsNullOrWhiteSpace(agentToken))
                throw new UnauthorizedAccessException("This Print Agent is not paired.");
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();
            // The token is matched only by its hash, only for devices of the PrintAgent kind, and
            // only if not revoked. A revoked agent's token therefore stops working at once.
            var agent = (await cn.QueryAsync<(int Id, int BranchId, string BranchName)>(
                @"
SELECT d.`Id`, d.`BranchId`, b.`Name` FROM `TblPosDevice` d INNER JOIN `TblBranch` b ON b.`Id` = d.`BranchId`
WHERE d.`TokenHash` = @Hash AND d.`DeviceKind` = @Kind AND d.`RevokedAt` IS NULL;",
                new { Hash = PosSaleRepository.HashToken(agentToken), Kind = (int)PosDeviceKind.PrintAgent })).ToList();
            // No match covers a wrong token, a revoked device and a device of another kind alike.
            if (agent.Count == 0)
                throw new UnauthorizedAccessException("This Print Agent was unpaired. Pair it again from POS > Printing.");

            // store the last-seen time at most every 15 seconds, not on every poll
            await cn.ExecuteAsync(@"
UPDATE `TblPosDevice` SET `LastSeenAt` = UTC_TIMESTAMP(), `AppVersion` = COALESCE(@Version, `AppVersion`)
WHERE `Id` = @Id AND (`LastSeenAt` IS NULL OR `LastSeenAt` < UTC_TIMESTAMP() - INTERVAL 15 SECOND OR @Version IS NOT NULL);",
                new
                {
                    Id = agent[0].Id,
                    Version = hello?.AppVersion is { Length: > 0 } v ? v[..Math.Min(30, v.Length)] : null,
                });
            // Returns the first match's device Id, branch Id and branch name, which the caller
            // passes on to the poll, claim and report methods.
            return agent[0];
        }

        /// <summary>
        /// deviceId, branchId and branchName are the values returned by ResolveAgentAsync for this
        /// agent.
        /// </summary>
        public async Task<PosAgentPollResult> PollAsync(int deviceId, int branchId, string branchName)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();

            // maintenance: claims an agent abandoned go back to the queue, and jobs nobody printed
            // in time expire.
            await cn.ExecuteAsync(@"
UPDATE `TblPosPrintJob` SET `Status` = 1, `ClaimedAt` = NULL, `ClaimedByDeviceId` = NULL
WHERE `BranchId` = @BranchId AND `Status` = 2 AND `ClaimedAt` < UTC_TIMESTAMP() - INTERVAL @Timeout SECOND;
UPDATE `TblPosPrintJob` SET `Status` = 4, `ErrorText` = 'Expired: not printed within 30 minutes.'
WHERE `BranchId` = @BranchId AND `Status` = 1 AND `CreatedAt` < UTC_TIMESTAMP() - INTERVAL @Expiry MINUTE;",
                new { BranchId = branchId, Timeout = ClaimTimeoutSeconds, Expiry = JobExpiryMinutes });

            // The branch name goes back to the agent with the printer list and the job list.
            var result = new PosAgentPollResult { BranchName = branchName };
            // Only active printers of the agent's branch are sent, ordered by Id.
            result.Printers = (await cn.QueryAsync<PosAgentPrinter>(@"
SELECT `Id`, `Name`, `ConnectionType`, `Address` FROM `TblPosPrinter` WHERE `BranchId` = @BranchId AND `IsActive` = 1 ORDER BY `Id`;",
                new { BranchId = branchId })).ToList();
            // Up to 20 waiting jobs on active printers of the branch, oldest Id first. Title joins
            // a label for PrintType with the RefId, e.g. type 3 with RefId 57 gives "Kitchen
            // ticket 57".
            result.Jobs = (await cn.QueryAsync<PosAgentJob>(@"
SELECT j.`Id` AS JobId, j.`PrinterId`, j.`PrintType`,
       CONCAT(CASE j.`PrintType` WHEN 1 THEN 'Receipt' WHEN 2 THEN 'Bill' WHEN 3 THEN 'Kitchen ticket' WHEN 4 THEN 'Void ticket' WHEN 5 THEN 'Delivery slip' WHEN 6 THEN 'Shift report' ELSE 'Print' END, ' ', j.`RefId`) AS Title
FROM `TblPosPrintJob` j
INNER JOIN `TblPosPrinter` p ON p.`Id` = j.`PrinterId` AND p.`IsActive` = 1
WHERE j.`BranchId` = @BranchId AND j.`Status` = 1
ORDER BY j.`Id`
LIMIT 20;", new { BranchId = branchId })).ToList();
            // The maintenance updates above run before these reads, so released claims are listed
            // again and expired jobs are not.
            return result;
        }

        /// <summary>
        /// utcOffsetMinutes is passed through to the document builders to show local times.
        /// </summary>
        public async Task<PosAgentJobData> GetJobDataAsync(int deviceId, int branchId, long jobId, int utcOffsetMinutes)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();

            // claims the waiting job for this agent.
            var claimed = await cn.ExecuteAsync(@"
UPDATE `TblPosPrintJob` SET `Status` = 2, `ClaimedAt` = UTC_TIMESTAMP(), `ClaimedByDeviceId` = @DeviceId, `Attempts` = `Attempts` + 1
WHERE `Id` = @Id AND `BranchId` = @BranchId AND `Status` = 1;",
                new { Id = jobId, BranchId = branchId, DeviceId = deviceId });
            // The Status = 1 condition lets only one caller claim a waiting job; a second agent,
            // or a job already expired or printed, gets 0 rows and is refused.
            if (claimed == 0)
                throw new InvalidOperationException("This job is no longer waiting to print.");

            // The job is read after the claim, so it carries the new status, claim time and
            // Attempts count.
            var job = await cn.QuerySingleAsync<PosPrintJob>(
                "SELECT * FROM `TblPosPrintJob` WHERE `Id` = @Id;", new { Id = jobId });
            try
            {
                // Paper width comes from the target printer at render time, so a printer changed
                // from 80 to 58 mm applies to jobs already queued.
                var paperWidth = await cn.ExecuteScalarAsync<int>(
                    "SELECT `PaperWidthMm` FROM `TblPosPrinter` WHERE `Id` = @Id;", new { Id = job.PrinterId });
                var html = await BuildJobHtmlAsync(cn, job, paperWidth, utcOffsetMinutes);
                var png = await _renderer.GeneratePngFromHtmlAsync(html, EscPosImageEncoder.DotsForPaper(paperWidth));
                // Copies and OpenDrawer come from the job row itself, not from the station or
                // printer settings.
                var escPos = EscPosImageEncoder.Build(png, job.Copies, job.OpenDrawer, true);
                // The ESC/POS bytes travel as base64 along with the printer Id the agent should
                // send them to.
                return new PosAgentJobData { JobId = job.Id, PrinterId = job.PrinterId, DataBase64 = Convert.ToBase64String(escPos) };
            }
            catch (Exception ex)
            {
                // a render error would not fix itself with a retry, so the job is failed right away
                await cn.ExecuteAsync(
                    "UPDATE `TblPosPrintJob` SET `Status` = 4, `ErrorText` = @Error WHERE `Id` = @Id;",
                    new { Id = jobId, Error = Truncate("Could not render: " + ex.Message, 500) });
                // The job is already marked failed (status 4) with the reason cut to 500
                // characters, so the agent gets an error and the job is not offered again.
                throw new InvalidOperationException($"Job {jobId} could not be rendered: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// branchId comes from the agent's own resolution, so an agent can only report jobs of its
        /// branch.
        /// </summary>
        public async Task ReportJobAsync(int branchId, PosAgentJobResult result)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();
            // Only a job that is claimed (status 2) in this branch is accepted. A late report,
            // e.g. after PollAsync released a claim older than 120 seconds, finds nothing and is
            // ignored.
            var printerId = await cn.ExecuteScalarAsync<int?>(
                "SELECT `PrinterId` FROM `TblPosPrintJob` WHERE `Id` = @Id AND `BranchId` = @BranchId AND `Status` = 2;",
                new { Id = result.JobId, BranchId = branchId });
            if (printerId == null)
                return;

            // Success marks the job printed (3) and records the printer as last working now.
            if (result.Success)
            {
                // Both statements run in one command with the same parameters, so the job and its
                // printer are updated together.
                await cn.ExecuteAsync(@"
UPDATE `TblPosPrintJob` SET `Status` = 3, `PrintedAt` = UTC_TIMESTAMP(), `ErrorText` = NULL WHERE `Id` = @Id;
UPDATE `TblPosPrinter` SET `LastOkAt` = UTC_TIMESTAMP() WHERE `Id` = @PrinterId;",
                    new { Id = result.JobId, PrinterId = printerId });
                // occasional cleanup so the table does not grow without bound.
                if (result.JobId % 100 == 0)
                    await cn.ExecuteAsync("DELETE FROM `TblPosPrintJob` WHERE `Status` = 3 AND `PrintedAt` < UTC_TIMESTAMP() - INTERVAL 7 DAY;");
            }
            else
            {
                // Failure puts the job back to waiting (1) with the agent's error cut to 300
                // characters. It is offered again on the next poll until PollAsync expires it 30
                // minutes after CreatedAt.
                var error = Truncate(string.IsNullOrWhiteSpace(result.Error) ? "Printing failed." : result.Error.Trim(), 300);
                await cn.ExecuteAsync(@"
UPDATE `TblPosPrintJob` SET `Status` = 1, `ClaimedAt` = NULL, `ClaimedByDeviceId` = NULL, `ErrorText` = @Error WHERE `Id` = @Id;
UPDATE `TblPosPrinter` SET `LastError` = @Error, `LastErrorAt` = UTC_TIMESTAMP() WHERE `Id` = @PrinterId;",
                    new { Id = result.JobId, PrinterId = printerId, Error = error });
            }
        }

        /// <summary>
        /// Records printer health reported by the agent without touching any job.
        /// </summary>
        public async Task ReportPrintersAsync(int branchId, List<PosAgentPrinterCheck> checks)
        {
            using var cn = DapperConnection();
            if (cn.State != ConnectionState.Open)
                cn.Open();
            // At most the first 50 checks are applied, and each update is limited to printers of
            // the agent's branch, so an Id from another branch changes nothing.
            foreach (var check in checks.Take(50))
            {
                // A reachable printer updates only LastOkAt; an earlier LastError stays stored
                // with its time.
                if (check.Ok)
                    await cn.ExecuteAsync(
                        "UPDATE `TblPosPrinter` SET `LastOkAt` = UTC_TIMESTAMP() WHERE `Id` = @Id AND `BranchId` = @BranchId;",
                        new { Id = check.PrinterId, BranchId = branchId });
                else
                    await cn.ExecuteAsync(
                        "UPDATE `TblPosPrinter` SET `LastError` = @Error, `LastErrorAt` = UTC_TIMESTAMP() WHERE `Id` = @Id AND `BranchId` = @BranchId;",
                        new { Id = check.PrinterId, BranchId = branchId, Error = Truncate(check.Error ?? "Printer not reachable.", 300) });
            }
        }

        private static string Truncate(string text, int max)
        {
            // Keeps the first max characters, e.g. a 600-character message with max 500 keeps 500;
            // shorter text is returned as is.
            return text.Length <= max ? text : text[..max];
        }

        /// <summary>Builds the HTML document of a print job: template + the live business document.</summary>
        private async Task<string> BuildJobHtmlAsync(IDbConnection cn, PosPrintJob job, int paperWidthMm, int utcOffsetMinutes)
        {
            // The job's own template is used first; if it is unset or has been deleted, the
            // lowest-Id default template of the print type follows, and the built-in HTML comes
            // last.
            var template = job.TemplateId is { } templateId
                ? await cn.QuerySingleOrDefaultAsync<PosPrintTemplate>(
                    "SELECT * FROM `TblPosPrintTemplate` WHERE `Id` = @Id;", new { Id = templateId })
                : null;
            template ??= await cn.QuerySingleOrDefaultAsync<PosPrintTemplate>(
                "SELECT * FROM `TblPosPrintTemplate` WHERE `PrintType` = @Type AND `IsDefault` = 1 ORDER BY `Id` LIMIT 1;",
                new { Type = (int)job.PrintType });
            // A found template with empty HTML also falls back to the built-in default.
            var html = string.IsNullOrEmpty(template?.HtmlContent)
                ? PosPrintHtmlBuilder.DefaultTemplate(job.PrintType)
                : template!.HtmlContent;

            // Each branch of the switch fills document with the model the template is merged with.
            object document;
            switch (job.RefType)
            {
                case "Invoice":
                case "InvoiceReprint":
                {
                    // Invoice and reprint use the same receipt model; the last argument of
                    // FromReceipt is true only for 'InvoiceReprint'.
                    var receipt = await PosSaleRepository.LoadReceiptAsync(cn, job.RefId, job.BranchId)
                        ?? throw new InvalidOperationException("The invoice no longer exists.");
                    // Same logo rule as the preview: template logo if non-empty, else the company
                    // logo, read on this connection.
                    var logo = (template?.LogoImage is { Length: > 0 } ? template.LogoImage : null)
                        ?? await CompanyLogoAsync(cn);
                    document = PosPrintHtmlBuilder.FromReceipt(receipt, logo, job.RefType == "InvoiceReprint");
                    break;
                }
                case "PosOrder":
                case "PosOrderLine":
                {
                    // Kitchen tickets and void tickets share one builder, which tells them apart
                    // by RefType.
                    document = await BuildKotModelAsync(cn, job, utcOffsetMinutes);
                    break;
                }
                case "CreditNote":
                {
                    // A refund prints through the same receipt builder as a sale, never with the
                    // reprint flag.
                    var credit = await PosSaleRepository.LoadRefundReceiptAsync(cn, job.RefId, job.BranchId)
                        ?? throw new InvalidOperationException("The refund no longer exists.");
                    var logo = (template?.LogoImage is { Length: > 0 } ? template.LogoImage : null)
                        ?? await CompanyLogoAsync(cn);
                    document = PosPrintHtmlBuilder.FromReceipt(credit, logo, false);
                    break;
                }
                case "PosOrderSlip":
                {
                    // Delivery slips and bills are loaded through the injected sales repository,
                    // scoped to the job's branch.
                    var slip = await _sales.GetDeliverySlipForPrintAsync(job.BranchId, job.RefId)
                        ?? throw new InvalidOperationException("The delivery no longer exists.");
                    document = PosPrintHtmlBuilder.FromDeliverySlip(slip, utcOffsetMinutes);
                    break;
                }
                case "PosOrderBill":
                {
                    var order = await _sales.GetBillForPrintAsync(job.BranchId, job.RefId)
                        ?? throw new InvalidOperationException("The order no longer exists.");
                    document = PosPrintHtmlBuilder.FromBill(order, utcOffsetMinutes);
                    break;
                }
                case "PosShift":
                {
                    // The shift must belong to the job's branch; a missing shift fails the job
                    // through the caller's catch.
                    var shift = await cn.QuerySingleOrDefaultAsync<PosShift>(@"
SELECT s.*, u.`Name` AS UserName, b.`Name` AS BranchName
FROM `TblPosShift` s INNER JOIN `TblAppUser` u ON u.`Id` = s.`UserId` INNER JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
WHERE s.`Id` = @Id AND s.`BranchId` = @BranchId;", new { Id = job.RefId, BranchId = job.BranchId })
                        ?? throw new InvalidOperationException("The shift no longer exists.");
                    var report = await PosSaleRepository.BuildShiftReportAsync(cn, null, shift);
                    // The report's GeneratedAt is set to the current UTC time, i.e. when the job
                    // is rendered, which can be later than when it was queued.
                    report.GeneratedAt = DateTime.UtcNow;
                    // The registered company name is preferred; if the company row is missing, an
                    // empty string is used.
                    var company = await cn.ExecuteScalarAsync<string?>(
                        "SELECT COALESCE(`CompanyRegName`, `Name`) FROM `TblTenantCompany` LIMIT 1;") ?? "";
                    // A job without a terminal prints the report with a null terminal name.
                    var terminalName = job.TerminalId == null ? null : await cn.ExecuteScalarAsync<string?>(
                        "SELECT `Name` FROM `TblPosTerminal` WHERE `Id` = @Id;", new { Id = job.TerminalId });
                    document = PosPrintHtmlBuilder.FromShiftReport(report, company, terminalName, utcOffsetMinutes);
                    break;
                }
                default:
                    // An unknown RefType throws, and GetJobDataAsync then marks the job failed.
                    throw new InvalidOperationException($"Unknown print '{job.RefType}'.");
            }

            // The merge gets the printer's paper width, matching the PNG width used by the caller.
            return PosPrintHtmlBuilder.Render(html, document, paperWidthMm);
        }

        /// <summary>
        /// Builds the ticket model for one kitchen station, from the lines of one order round or
        /// from a single voided line.
        /// </summary>
        private static async Task<PosKotPrint> BuildKotModelAsync(IDbConnection cn, PosPrintJob job, int utcOffsetMinutes)
        {
            // a void ticket names the voided line; the order is resolved from it.
            var isVoid = job.RefType == "PosOrderLine";
            // For a void ticket RefId is the line Id, so the order Id is read from that line; for
            // a normal ticket RefId is already the order Id.
            var orderId = isVoid
                ? await cn.ExecuteScalarAsync<int?>("SELECT `OrderId` FROM `TblPosOrderLine` WHERE `Id` = @Id;", new { Id = job.RefId })
                    ?? throw new InvalidOperationException("The voided item no longer exists.")
                : job.RefId;

            // The order must belong to the job's branch; the waiter and table are LEFT JOINed so a
            // missing one gives null names.
            var order = await cn.QuerySingleOrDefaultAsync<PosOrder>(@"
SELECT o.*, u.`Name` AS WaiterName, t.`Name` AS TableName FROM `TblPosOrder` o
LEFT JOIN `TblAppUser` u ON u.`Id` = o.`WaiterUserId`
LEFT JOIN `TblPosTable` t ON t.`Id` = o.`TableId`
WHERE o.`Id` = @Id AND o.`BranchId` = @BranchId;", new { Id = orderId, BranchId = job.BranchId })
                ?? throw new InvalidOperationException("The order no longer exists.");

            // Void tickets use round 0, and a normal ticket without KotRound counts as round 1.
            var round = isVoid ? 0 : job.KotRound ?? 1;
            // Lines of the round, or only the voided line, are grouped by station, and the job
            // keeps only its own station's group.
            var linesByStation = PosPrintQueue.SplitByStation(await PosPrintQueue.LoadKotLinesAsync(cn, null, job.BranchId, order.Id,
                round, isVoid ? job.RefId : null));
            // A job without a station, or whose station has no lines, yields an empty ticket
            // instead of an error.
            var lines = job.StationId is { } stationId && linesByStation.TryGetValue(stationId, out var stationLines)
                ? stationLines
                : new List<PosPrintQueue.KotTicketLine>();

            var station = job.StationId == null ? null : await cn.ExecuteScalarAsync<string?>(
                "SELECT `Name` FROM `TblPosKitchenStation` WHERE `Id` = @Id;", new { Id = job.StationId });
            // The terminal comes from the job, or from the order when the job has none.
            var terminalName = await cn.ExecuteScalarAsync<string?>(
                "SELECT `Name` FROM `TblPosTerminal` WHERE `Id` = @Id;", new { Id = job.TerminalId ?? order.TerminalId });

            // Text values are HTML-encoded before merging. The *Class fields hold "hide" to hide a
            // template block, e.g. VoidClass is "" only on void tickets.
            return new PosKotPrint
            {
                StationName = HtmlText((station ?? "Kitchen").ToUpperInvariant()),
                VoidClass = isVoid ? "" : "hide",
                RoundText = round > 1 ? $"Round {round}" : "",
                OrderNo = order.OrderNo.ToString(),
                ServiceType = order.ServiceType == PosServiceType.DineIn ? "Dine-in" : "Take away",
                TableName = HtmlText(order.TableName),
                TableClass = string.IsNullOrEmpty(order.TableName) ? "hide" : "",
                Guests = order.Guests > 0 ? $"{order.Guests} guest(s)" : "",
                DateTime = job.CreatedAt.AddMinutes(utcOffsetMinutes).ToString("dd/MM/yyyy HH:mm"),
                TerminalName = HtmlText(terminalName),
                WaiterName = HtmlText(order.WaiterName),
                Note = HtmlText(order.Note),
                NoteClass = string.IsNullOrWhiteSpace(order.Note) ? "hide" : "",
                Details = lines.Select(x => new PosKotPrintLine
                {
                    Qty = x.Qty,
                    Text = HtmlText(x.Text),
                    RegionalText = HtmlText(x.RegionalText),
                    RegionalClass = string.IsNullOrWhiteSpace(x.RegionalText) ? "hide" : "",
                    RowClass = x.IsChild ? "child" : "main",
                }).ToList(),
            };
        }

        /// <summary>
        /// Null becomes an empty string, and characters such as &lt; and &amp; are encoded so names
        /// and notes cannot change the template's markup.
        /// </summary>
        internal static string HtmlText(string? s) => WebUtility.HtmlEncode(s ?? "");
    }
}
