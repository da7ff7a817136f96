using System.Data;
using Dapper;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>
/// Queues POS print jobs. Every <c>Queue*</c> call runs inside the caller's DB transaction and only inserts
/// rows into <c>TblPosPrintJob</c>; printing itself happens elsewhere.
/// </summary>
internal static class PosPrintQueue
{
    /// <summary>
    /// These values are written to TblPosPrintJob.RefType, so renaming one leaves existing rows
    /// with the old text.
    /// </summary>
    public const string RefInvoice = "Invoice";
    public const string RefInvoiceReprint = "InvoiceReprint";
    public const string RefOrder = "PosOrder";
    public const string RefShift = "PosShift";
    public const string RefOrderLine = "PosOrderLine";
    public const string RefOrderBill = "PosOrderBill";
    public const string RefOrderSlip = "PosOrderSlip";
    public const string RefCreditNote = "CreditNote";

    /// <summary>
    /// TemplateId and Copies are null when the terminal has no TblPosTerminalPrint row for the
    /// requested print type.
    /// </summary>
    private sealed class TerminalPrintRow
    {
        public int BranchId { get; set; }
        public int? ReceiptPrinterId { get; set; }
        public bool PrinterActive { get; set; }
        public int? TemplateId { get; set; }
        public int? Copies { get; set; }
    }

    /// <summary>
    /// Returns the terminal's receipt printer (id + active flag + template/copies override for the type) or null
    /// when the terminal row does not exist.
    /// </summary>
    private static async Task<TerminalPrintRow?> TerminalPrintAsync(IDbConnection cn, IDbTransaction? transaction, int terminalId, PosPrintType type) =>
        await cn.QuerySingleOrDefaultAsync<TerminalPrintRow>(@"
SELECT t.`BranchId`, t.`ReceiptPrinterId`, COALESCE(p.`IsActive`, 0) AS PrinterActive, tp.`TemplateId`, tp.`Copies`
FROM `TblPosTerminal` t
LEFT JOIN `TblPosPrinter` p ON p.`Id` = t.`ReceiptPrinterId`
LEFT JOIN `TblPosTerminalPrint` tp ON tp.`TerminalId` = t.`Id` AND tp.`PrintType` = @Type
WHERE t.`Id` = @Id;",
            new { Id = terminalId, Type = (int)type }, transaction);

    public static async Task<bool> HasReceiptPrinterAsync(IDbConnection cn, IDbTransaction? transaction, int terminalId)
    {
        var t = await TerminalPrintAsync(cn, transaction, terminalId, PosPrintType.Receipt);
        // A missing terminal, no assigned printer, or a printer row that is missing or inactive
        // all give false.
        return t?.ReceiptPrinterId != null && t.PrinterActive;
    }

    private static Task InsertAsync(IDbConnection cn, IDbTransaction transaction, int branchId,
        int printerId, int? terminalId, int? stationId, PosPrintType type, int? templateId,
        string refType, int refId, int? kotRound, int copies, bool openDrawer, int userId)
    {
        // Copies is always stored between 1 and 5, so a caller that wants no print must return
        // before calling this.
        return cn.ExecuteAsync(@"
INSERT INTO `TblPosPrintJob` (`BranchId`, `PrinterId`, `TerminalId`, `StationId`, `PrintType`, `TemplateId`, `RefType`, `RefId`, `KotRound`,
    `Copies`, `OpenDrawer`, `CreatedByUserId`)
VALUES (@BranchId, @PrinterId, @TerminalId, @StationId, @Type, @TemplateId, @RefType, @RefId, @KotRound, @Copies, @OpenDrawer, @UserId);",
            new
            {
                BranchId = branchId,
                PrinterId = printerId,
                TerminalId = terminalId,
                StationId = stationId,
                Type = (int)type,
                TemplateId = templateId,
                RefType = refType,
                RefId = refId,
                KotRound = kotRound,
                Copies = Math.Clamp(copies, 1, 5),
                OpenDrawer = openDrawer,
                UserId = userId
            }, transaction);
    }

    /// <summary>
    /// Normal sale / Receipt button / re-print. Re-prints never open the drawer (no sale, no cash movement).
    /// The receipt copies column is the normal-sale setting; re-prints always print a single copy.
    /// </summary>
    public static async Task<bool> QueueReceiptAsync(IDbConnection cn, IDbTransaction transaction,
        int terminalId, int invoiceId, bool openDrawer, bool isReprint, int userId)
    {
        var terminal = await TerminalPrintAsync(cn, transaction, terminalId, PosPrintType.Receipt);
        // False covers a missing terminal, no receipt printer and an inactive printer; callers
        // cannot tell these apart.
        if (terminal?.ReceiptPrinterId is not int printerId || !terminal.PrinterActive) return false;
        // A null copies override means one copy. A reprint ignores the override entirely.
        int copies = isReprint ? 1 : terminal.Copies ?? 1;
        // With copies 0 and the drawer to open, the job is still queued, stored as one copy, so
        // the drawer can open.
        if (copies <= 0 && !openDrawer)
        {
            return true; // copies 0 and no drawer to open: nothing to queue
        }
        await InsertAsync(cn, transaction, terminal.BranchId, printerId, terminalId, null,
            PosPrintType.Receipt, terminal.TemplateId, isReprint ? RefInvoiceReprint : RefInvoice, invoiceId, null, Math.Max(1, copies),
            openDrawer && !isReprint, userId);
        return true;
    }

    /// <summary>
    /// Shift report (X or Z) to the terminal's receipt printer. Returns false when the terminal has no active
    /// receipt printer.
    /// </summary>
    public static async Task<bool> QueueShiftReportAsync(IDbConnection cn, IDbTransaction? transaction,
        int terminalId, int shiftId, int userId)
    {
        var terminal = await TerminalPrintAsync(cn, transaction, terminalId, PosPrintType.XZReport);
        if (terminal?.ReceiptPrinterId is not int printerId || !terminal.PrinterActive) return false;
        await InsertAsync(cn, transaction!, terminal.BranchId, printerId, terminalId, null,
            PosPrintType.XZReport, terminal.TemplateId, RefShift, shiftId, null, Math.Max(1, terminal.Copies ?? 1), false, userId);
        return true;
    }

    // ------------------------------------------------------------------ KOT tickets
    // A KOT ticket is one per kitchen station (TblPosGroupStation.StationId via TblItem.PosGroupId) per
    // kot_send round, or per voided line. Printed by the station's own printer; warns when a station has no
    // active printer instead of failing silently.

    /// <summary>One order line with its item, portion, unit and kitchen station.</summary>
    internal sealed class KotLineRow
    {
        public int Id { get; set; }
        public int? ParentLineId { get; set; }
        public PosLineKind LineKind { get; set; }
        public decimal Qty { get; set; }
        public string? NoteText { get; set; }
        public int? ItemId { get; set; }
        public int ItemTypeId { get; set; }
        public string ItemName { get; set; } = "";
        public string? RegionalName { get; set; }
        public string? PortionName { get; set; }
        public string? PortionRegional { get; set; }
        public string? UnitName { get; set; }
        public bool NonBaseUnit { get; set; }
        public int? StationId { get; set; }
    }

    /// <summary>All live lines of <paramref name="orderId"/> with their kitchen station.</summary>
    internal static async Task<List<KotLineRow>> LoadOrderLinesForPrintAsync(IDbConnection cn, IDbTransaction? transaction,
        int branchId, int orderId) => await LoadKotLinesAsync(cn, transaction, branchId, orderId, -1);

    /// <summary>Turns order lines into slip lines: main lines with qty and name, children with +/-/* markers.</summary>
    internal static List<PosReceiptLine> SplitForSlip(List<KotLineRow> rows)
    {
        // A portion name takes precedence over the unit; the unit appears only when the line is
        // not in the item's base unit.
        string Name(KotLineRow r) => r.ItemName + (!string.IsNullOrEmpty(r.PortionName)
            ? " - " + r.PortionName : r.NonBaseUnit && !string.IsNullOrEmpty(r.UnitName) ? " (" + r.UnitName + ")" : "");
        var result = new List<PosReceiptLine>();
        // Only direct children of top-level lines are listed; deeper descendants are left out.
        foreach (var main in rows.Where(r => r.ParentLineId == null))
        {
            // Child quantities go into Qty only; unlike kitchen tickets, the text gets no "xN"
            // suffix.
            result.Add(new PosReceiptLine { Qty = main.Qty, Text = Name(main), RegionalText = main.RegionalName });
            foreach (var c in rows.Where(r => r.ParentLineId == main.Id))
                result.Add(new PosReceiptLine
                {
                    Qty = c.Qty,
                    Text = (c.LineKind == PosLineKind.Added ? "+ " + Name(c)
                           : c.LineKind == PosLineKind.Note ? "* " + c.NoteText
                           : "- " + Name(c)),
                    IsChild = true
                });
        }
        return result;
    }

    /// <summary>
    /// A round of -1 loads live lines of every round. A non-null voidedLineId loads that line and
    /// its direct children whatever their status or round, and the round is then ignored. StationId
    /// is null unless the item's POS group is mapped for this branch to an active station.
    /// </summary>
    internal static async Task<List<KotLineRow>> LoadKotLinesAsync(IDbConnection cn, IDbTransaction? transaction,
        int branchId, int orderId, int round, int? voidedLineId = null) =>
        (await cn.QueryAsync<KotLineRow>(@"
SELECT l.`Id`, l.`ParentLineId`, l.`LineKind`, l.`Qty`, l.`NoteText`, l.`ItemId`, COALESCE(i.`TypeId`, 0) AS ItemTypeId,
       COALESCE(NULLIF(i.`PosDisplayName`, ''), i.`ItemName`) AS ItemName,
       COALESCE(NULLIF(i.`PosDisplayNameRegional`, ''), i.`RegionalName`) AS RegionalName,
       p.`Name` AS PortionName, p.`RegionalName` AS PortionRegional, u.`Name` AS UnitName,
       (l.`UnitId` IS NOT NULL AND l.`UnitId` <> i.`BaseUnitId`) AS NonBaseUnit,
       ks.`Id` AS StationId
FROM `TblPosOrderLine` l
LEFT JOIN `TblItem` i ON i.`ItemId` = l.`ItemId`
LEFT JOIN `TblMenuItemPortion` p ON p.`Id` = l.`PortionId`
LEFT JOIN `TblUnits` u ON u.`Id` = l.`UnitId`
LEFT JOIN `TblPosGroupStation` gs ON gs.`BranchId` = @BranchId AND gs.`PosGroupId` = i.`PosGroupId`
LEFT JOIN `TblPosKitchenStation` ks ON ks.`Id` = gs.`StationId` AND ks.`IsActive` = 1
WHERE l.`OrderId` = @OrderId
  AND ((@LineId IS NULL AND (l.`KotRound` = @Round OR @Round = -1) AND l.`Status` = 1) OR l.`Id` = @LineId OR l.`ParentLineId` = @LineId)
ORDER BY l.`LineNo`;",
            new { OrderId = orderId, Round = round, BranchId = branchId, LineId = voidedLineId }, transaction)).ToList();

    /// <summary>One printed line of a kitchen ticket.</summary>
    internal sealed class KotTicketLine
    {
        public string Qty = "";
        public string Text = "";
        public string? RegionalText;
        public bool IsChild;
    }

    /// <summary>Split round lines into one ticket per station (combos split by their children's stations).</summary>
    internal static Dictionary<int, List<KotTicketLine>> SplitByStation(List<KotLineRow> rows)
    {
        static string Name(KotLineRow r) => r.ItemName + (!string.IsNullOrEmpty(r.PortionName) ? " - " + r.PortionName
            : r.NonBaseUnit && !string.IsNullOrEmpty(r.UnitName) ? " (" + r.UnitName + ")" : "");
        // Whole quantities drop decimals and others keep up to three: 2.000 gives "2", 1.5 gives
        // "1.5", 0.3333 gives "0.333".
        static string QtyText(decimal q) => q == Math.Round(q) ? q.ToString("0") : q.ToString("0.###");
        static string ChildText(KotLineRow c) => (c.LineKind == PosLineKind.Added ? "+ " + Name(c)
            : c.LineKind == PosLineKind.Note ? "* " + c.NoteText
            : "- " + Name(c)) + (c.Qty > 1 ? " x" + QtyText(c.Qty) : "");
        var result = new Dictionary<int, List<KotTicketLine>>();
        // Creates a station's ticket list the first time that station is used.
        List<KotTicketLine> For(int stationId) => result.TryGetValue(stationId, out var l) ? l : (result[stationId] = new List<KotTicketLine>());
        foreach (var main in rows.Where(r => r.ParentLineId == null))
        {
            var kids = rows.Where(r => r.ParentLineId == main.Id).ToList();
            // A combo may map its children to different kitchens: the main station ticket shows the children of its
            // own kitchen, and a child for another kitchen is printed there with its combo's name.
            bool isCombo = main.ItemTypeId == 6;
            // Only Combo-kind children of a combo can move to another kitchen; added, removed and
            // note children always stay with the main line.
            var portions = isCombo ? kids.Where(c => c.LineKind == PosLineKind.Combo).ToList() : new List<KotLineRow>();
            var others = kids.Except(portions).ToList();
            // A combo without its own station uses the first of its combo children that has one.
            // When no station is found, the main line and its other children appear on no ticket.
            int? mainStation = main.StationId ?? (isCombo ? portions.FirstOrDefault(c => c.StationId != null)?.StationId : null);
            if (mainStation is int ms)
            {
                var l = For(ms);
                l.Add(new KotTicketLine { Qty = QtyText(main.Qty), Text = Name(main), RegionalText = RegionalLabel(main) });
                // Combo children with no station print on the main ticket.
                foreach (var c in portions.Where(c => (c.StationId ?? ms) == ms))
                    l.Add(new KotTicketLine { Text = ChildText(c), IsChild = true });
                foreach (var c in others)
                    l.Add(new KotTicketLine { Text = ChildText(c), IsChild = true });
            }
            // When mainStation is null, every stationed combo child is printed here, on its own
            // kitchen's ticket.
            foreach (var c in portions.Where(c => c.StationId != null && c.StationId != mainStation)) // child belongs to another kitchen
                For(c.StationId!.Value).Add(new KotTicketLine { Qty = QtyText(c.Qty * main.Qty), Text = Name(c) + " (" + Name(main) + ")", RegionalText = RegionalLabel(c) });
        }
        return result;
    }

    /// <summary>
    /// Start the next KOT round for <paramref name="orderId"/>: the round number is MAX(KotRound)+1 and all pending
    /// live lines are stamped with it and their send time. Returns warnings for stations without an active printer.
    /// </summary>
    public static async Task<List<string>> QueueKitchenTicketsAsync(IDbConnection cn, IDbTransaction transaction,
        int branchId, int terminalId, int orderId, int userId)
    {
        var warnings = new List<string>();
        // Round numbers continue from the highest round already used on the order; the first send
        // becomes round 1.
        int maxRound = await cn.ExecuteScalarAsync<int>(
            "SELECT COALESCE(MAX(`KotRound`), 0) FROM `TblPosOrderLine` WHERE `OrderId` = @OrderId;", new { OrderId = orderId }, transaction);
        int round = maxRound + 1;
        // Only pending live lines (KotRound 0, Status 1) are stamped. This must happen before
        // loading, because lines are then loaded by the new round number.
        int updated = await cn.ExecuteAsync(
            "UPDATE `TblPosOrderLine` SET `KotRound` = @Round, `SentAt` = UTC_TIMESTAMP() WHERE `OrderId` = @OrderId AND `KotRound` = 0 AND `Status` = 1;",
            new { Round = round, OrderId = orderId }, transaction);
        // With nothing pending, no round is used and no jobs are queued.
        if (updated == 0) return warnings;   // nothing pending
        var tickets = SplitByStation(await LoadKotLinesAsync(cn, transaction, branchId, orderId, round));
        // Only station ids are stored here; each job records the order, round and station, so
        // ticket content is rebuilt from those.
        await QueueStationTicketsAsync(cn, transaction, branchId, terminalId, tickets.Keys, PosPrintType.Kitchen, RefOrder, orderId, round, userId, warnings);
        return warnings;
    }

    /// <summary>Void of a sent line: one ticket per affected kitchen.</summary>
    public static async Task<List<string>> QueueVoidTicketAsync(IDbConnection cn, IDbTransaction transaction,
        int branchId, int terminalId, int orderId, int voidedLineId, int userId)
    {
        var warnings = new List<string>();
        // The round argument is ignored when a voided line id is given.
        var tickets = SplitByStation(await LoadKotLinesAsync(cn, transaction, branchId, orderId, 0, voidedLineId));
        // RefId is the voided line, and KotRound stays null for void tickets.
        await QueueStationTicketsAsync(cn, transaction, branchId, terminalId, tickets.Keys, PosPrintType.KitchenVoid, RefOrderLine, voidedLineId, null, userId, warnings);
        return warnings;
    }

    private static async Task QueueStationTicketsAsync(IDbConnection cn, IDbTransaction? transaction, int branchId,
        int terminalId, IEnumerable<int> stationIds, PosPrintType type, string refType, int refId, int? round, int userId, List<string> warnings)
    {
        int[] ids = stationIds.ToArray();
        // With no stations, both queries are skipped.
        if (ids.Length == 0) return;
        var stations = (await cn.QueryAsync<(int Id, string Name, int? PrinterId, int Copies, bool Active)>(@"
SELECT s.`Id`, s.`Name`, s.`PrinterId`, s.`Copies`, COALESCE(p.`IsActive`, 0)
FROM `TblPosKitchenStation` s LEFT JOIN `TblPosPrinter` p ON p.`Id` = s.`PrinterId`
WHERE s.`Id` IN @Ids;", new { Ids = ids }, transaction)).ToList();
        // One default template per print type, the lowest Id when several exist; null when none is
        // marked default.
        int? templateId = await cn.ExecuteScalarAsync<int?>(
            "SELECT `Id` FROM `TblPosPrintTemplate` WHERE `PrintType` = @Type AND `IsDefault` = 1 ORDER BY `Id` LIMIT 1;", new { Type = (int)type }, transaction);
        foreach (var s in stations)
        {
            // A station without an active printer adds a warning instead of a job, and the other
            // stations still get their tickets.
            if (s.PrinterId is not int pid || !s.Active) { warnings.Add(s.Name + " has no active printer; its ticket was not printed."); continue; }
            // Unlike the missing-printer case, zero copies skips the ticket without a warning.
            if (s.Copies <= 0) continue; // 0 copies: no physical print for this ticket
            // Terminal and station are both recorded, so a kitchen job can be traced to the
            // terminal that sent it.
            await InsertAsync(cn, transaction!, branchId, pid, terminalId, s.Id, type, templateId, refType, refId, round, s.Copies, false, userId);
        }
    }

    /// <summary>
    /// Queues the delivery slip to the terminal's printer. Returns false when the terminal has no active printer;
    /// a copies override of 0 disables the slip but still counts as handled.
    /// </summary>
    public static async Task<bool> QueueDeliverySlipAsync(IDbConnection cn, IDbTransaction transaction,
        int terminalId, int orderId, int userId)
    {
        var t = await TerminalPrintAsync(cn, transaction, terminalId, PosPrintType.DeliverySlip);
        if (t?.ReceiptPrinterId is not int printerId || !t.PrinterActive) return false;
        // Only an explicit 0 disables the slip. A null override gives one copy, and negative
        // values are raised to one copy.
        if (t.Copies is { } c && c == 0) return true; // explicitly disabled terminal print
        await InsertAsync(cn, transaction, t.BranchId, printerId, terminalId, null,
            PosPrintType.DeliverySlip, t.TemplateId, RefOrderSlip, orderId, null, Math.Max(1, t.Copies ?? 1), false, userId);
        return true;
    }

    /// <summary>
    /// A refund receipt (credit note) to the terminal's receipt printer. Opens the drawer when
    /// <paramref name="openDrawer"/> is set.
    /// </summary>
    public static async Task<bool> QueueRefundReceiptAsync(IDbConnection cn, IDbTransaction transaction,
        int terminalId, int creditNoteId, bool openDrawer, int userId)
    {
        var t = await TerminalPrintAsync(cn, transaction, terminalId, PosPrintType.Receipt);
        // Unlike a receipt reprint, a refund opens the drawer whenever the caller asks for it.
        if (t?.ReceiptPrinterId is not int printerId || !t.PrinterActive) return false;
        await InsertAsync(cn, transaction, t.BranchId, printerId, terminalId, null,
            PosPrintType.Receipt, t.TemplateId, RefCreditNote, creditNoteId, null, Math.Max(1, t.Copies ?? 1), openDrawer, userId);
        return true;
    }

    /// <summary>
    /// Queues an order bill to the terminal's receipt printer with the terminal's bill template and copies override.
    /// Never opens the drawer. Returns whether a job was queued.
    /// </summary>
    public static async Task<bool> QueueBillAsync(IDbConnection cn, IDbTransaction transaction,
        int terminalId, int orderId, int userId)
    {
        var t = await TerminalPrintAsync(cn, transaction, terminalId, PosPrintType.Bill);
        if (t?.ReceiptPrinterId is not int printerId || !t.PrinterActive) return false;
        await InsertAsync(cn, transaction, t.BranchId, printerId, terminalId, null,
            PosPrintType.Bill, t.TemplateId, RefOrderBill, orderId, null, Math.Max(1, t.Copies ?? 1), false, userId);
        return true;
    }

    /// <summary>The line's regional name with its portion's regional name (when any) appended after " - "; null when the line has no regional name.</summary>
    internal static string? RegionalLabel(KotLineRow r)
    {
        // A whitespace-only regional name counts as missing. The portion check only skips empty
        // text.
        if (string.IsNullOrWhiteSpace(r.RegionalName)) return null;
        return r.RegionalName + (!string.IsNullOrEmpty(r.PortionRegional) ? " - " + r.PortionRegional : "");
    }
}
