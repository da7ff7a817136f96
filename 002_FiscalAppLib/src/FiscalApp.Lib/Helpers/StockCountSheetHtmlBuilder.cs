/*
 * Turns a StockCountSheet into one self-contained HTML page for printing: a header with company
 * and count details, a table of the sheet's lines followed by numbered blank rows, and signature
 * boxes. Build appends everything to a single StringBuilder in page order and calls BatchText for
 * each row's batch cell. The sheet's options decide whether a system-quantity column appears and
 * whether rows are grouped under category divider rows. A batch column appears when at least one
 * line is a batch item. Text taken from the sheet and the company is HTML-encoded before it is
 * inserted.
 */
using FiscalApp.Models.InventoryModels;
using System.Net;
using System.Text;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Builds the print-ready HTML for a physical stock-count (ورقة جرد) sheet. Bilingual.
/// One row per (item, batch) line. Blank rows are appended for counting items that are
/// on the shelf but not in the system.
/// </summary>
public static class StockCountSheetHtmlBuilder
{
    // Blank lines appended so staff can count items that appear on the shelf
    // but are missing from the system.
    private const int BlankRows = 8;

    /// <summary>
    /// Null company name or address prints as empty. A null CountNo drops the Count No. field and
    /// relabels the stock time as Printed.
    /// </summary>
    public static string Build(StockCountSheet sheet, string companyName, string companyAddress)
    {
        var options = sheet.Options;
        // The batch column applies to the whole table, so once any line tracks batches, every row
        // gets a batch cell, left empty by BatchText for non-batch lines.
        var tracksBatches = sheet.Lines.Any(l => l.IsBatchItem);
        // Grouping only inserts a divider whenever the category changes, so lines that are not
        // already ordered by category would repeat a category heading.
        var byCategory = options.SortBy == StockCountSheetSort.RackThenCode;

        // Columns after the # column; the category divider row spans these plus #.
        var columns = 6            // Code, Item, Unit, Rack, Counted Qty, Remarks
            + (tracksBatches ? 1 : 0)
            + (options.ShowSystemQty ? 1 : 0);

        var sb = new StringBuilder();

        // thead as table-header-group repeats the column headings on every printed page, and rows
        // avoid splitting across pages.
        sb.Append(@"<!DOCTYPE html>
<html><head><meta charset='utf-8'><title>Stock Count Sheet</title>
<style>
    @page { size: A4 portrait; margin: 12mm 10mm; }
    * { box-sizing: border-box; }
    body { font-family: Arial, sans-serif; font-size: 11px; color: #1e293b; margin: 0; }
    .head { display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 10px; }
    .company { font-size: 16px; font-weight: 700; }
    .muted { color: #64748b; font-size: 10px; }
    .title { font-size: 18px; font-weight: 700; text-align: right; letter-spacing: .5px; }
    .info { display: flex; flex-wrap: wrap; gap: 6px 24px; border: 1px solid #cbd5e1; border-radius: 6px; padding: 8px 10px; margin-bottom: 10px; }
    .info b { display: block; font-size: 9px; text-transform: uppercase; color: #64748b; font-weight: 600; }
    table.lines { width: 100%; border-collapse: collapse; }
    table.lines thead { display: table-header-group; }
    table.lines th { background: #e2e8f0; border: 1px solid #94a3b8; padding: 5px 4px; font-size: 9.5px; text-transform: uppercase; text-align: left; }
    table.lines td { border: 1px solid #cbd5e1; padding: 0 4px; height: 26px; vertical-align: middle; }
    table.lines tr { page-break-inside: avoid; }
    .num { text-align: right; white-space: nowrap; }
    .center { text-align: center; }
    .code { white-space: nowrap; font-family: Consolas, monospace; font-size: 10.5px; }
    .regional { color: #64748b; font-size: 10px; }
    .batch { font-size: 10px; white-space: nowrap; }
    .count { width: 90px; background: #fff; }
    .cat td { background: #f1f5f9; font-weight: 700; height: 22px; }
    .sign { display: flex; gap: 18px; margin-top: 28px; page-break-inside: avoid; }
    .sign div { flex: 1; border-top: 1px solid #475569; padding-top: 4px; font-size: 10px; color: #475569; }
    .note { margin-top: 8px; font-size: 9.5px; color: #64748b; }
</style></head><body>");

        // The header cells here must stay in the same order and count as the row cells built in
        // the loop and as the columns total above, or the blank rows and dividers will misalign.
        sb.Append($@"
<div class='head'>
    <div><div class='company'>{WebUtility.HtmlEncode(companyName ?? "")}</div><div class='muted'>{WebUtility.HtmlEncode(companyAddress ?? "")}</div></div>
    <div><div class='title'>STOCK COUNT SHEET / <span dir='rtl' lang='ar'>ورقة جرد المخزون</span></div><div class='muted' style='text-align:right;'>{(options.ShowSystemQty ? "With system quantity / مع الكمية في النظام" : "Blind count / جرد دون الكمية")}</div></div>
</div>
<div class='info'>
    {(sheet.CountNo != null ? "<div><b>Count No.</b>" + WebUtility.HtmlEncode(sheet.CountNo) + "</div>" : "")}
    <div><b>Warehouse / <span dir='rtl' lang='ar'>المستودع</span></b>{WebUtility.HtmlEncode(sheet.WarehouseName)}</div>
    <div><b>Branch / <span dir='rtl' lang='ar'>الفرع</span></b>{WebUtility.HtmlEncode(sheet.BranchName)}</div>
    <div><b>Categories / <span dir='rtl' lang='ar'>الفئات</span></b>{WebUtility.HtmlEncode(sheet.CategoryFilter ?? "All")}</div>
    <div><b>{(sheet.CountNo != null ? "Stock as of" : "Printed")}</b>{sheet.PrintedAt:dd-MMM-yyyy HH:mm}</div>
    <div><b>Printed by / <span dir='rtl' lang='ar'>طبعه</span></b>{WebUtility.HtmlEncode(sheet.PrintedBy)}</div>
    <div><b>Lines / <span dir='rtl' lang='ar'>السطور</span></b>{sheet.Lines.Count:N0}</div>
    <div><b>Count date / <span dir='rtl' lang='ar'>تاريخ الجرد</span></b>____ / ____ / ________</div>
</div>
<table class='lines'>
<thead><tr>
    <th class='center' style='width:28px;'>#</th>
    <th>Code / <span dir='rtl' lang='ar'>الرمز</span></th>
    <th>Item / <span dir='rtl' lang='ar'>الصنف</span></th>
    <th>Unit / <span dir='rtl' lang='ar'>الوحدة</span></th>
    <th>Rack / <span dir='rtl' lang='ar'>الرف</span></th>
    {(tracksBatches ? "<th>Batch / Expiry<br/><span dir='rtl' lang='ar'>الدفعة / الانتهاء</span></th>" : "")}
    {(options.ShowSystemQty ? "<th class='num'>System Qty<br/><span dir='rtl' lang='ar'>كمية النظام</span></th>" : "")}
    <th class='count'>Counted Qty<br/><span dir='rtl' lang='ar'>الكمية المعدودة</span></th>
    <th style='width:110px;'>Remarks / <span dir='rtl' lang='ar'>ملاحظات</span></th>
</tr></thead>
<tbody>");

        // shelfRow is 0 only before the first line. The check below uses this to force a divider
        // on the first line even when its category is null and so equals currentCategory.
        string? currentCategory = null;
        var shelfRow = 0;

        foreach (var line in sheet.Lines)
        {
            if (byCategory && (shelfRow == 0 || line.CategoryName != currentCategory))
            {
                currentCategory = line.CategoryName;
                sb.Append($"<tr class='cat'><td colspan='{columns + 1}'>{WebUtility.HtmlEncode(currentCategory ?? "No category")}</td></tr>");
            }

            // A positive LineNo is printed as given. Otherwise numbering continues from the
            // previous row, so LineNo values 0, 0, 5, 0 print as 1, 2, 5, 6.
            shelfRow = line.LineNo > 0 ? line.LineNo : shelfRow + 1;

            // The optional regional name sits under the item name with dir='auto', so the browser
            // picks its text direction.
            var regional = string.IsNullOrWhiteSpace(line.RegionalName)
                ? ""
                : "<div class='regional' dir='auto'>" + WebUtility.HtmlEncode(line.RegionalName) + "</div>";

            // The Counted Qty and Remarks cells stay empty for handwriting. The #,0.#### format
            // drops trailing zeros, so 1234.5 prints as 1,234.5 and 3 prints as 3.
            sb.Append($@"
<tr>
    <td class='center'>{shelfRow}</td>
    <td class='code'>{WebUtility.HtmlEncode(line.ItemCode)}</td>
    <td>{WebUtility.HtmlEncode(line.ItemName)}{regional}</td>
    <td>{WebUtility.HtmlEncode(line.UnitCode)}</td>
    <td>{WebUtility.HtmlEncode(line.RackPosition ?? "")}</td>
    {(tracksBatches ? "<td class='batch'>" + BatchText(line) + "</td>" : "")}
    {(options.ShowSystemQty ? $"<td class='num'>{line.SystemQty:#,0.####}</td>" : "")}
    <td class='count'></td>
    <td></td>
</tr>");
        }

        // Blank rows continue the numbering, so a sheet ending at row 40 adds rows 41 to 48. Each
        // has the # cell plus one empty cell per column, so it lines up with the header.
        for (var i = 0; i < BlankRows; i++)
        {
            shelfRow++;
            sb.Append($"<tr><td class='center'>{shelfRow}</td>{string.Concat(Enumerable.Repeat("<td></td>", columns))}</tr>");
        }

        // The extra batch instruction is printed only when the batch column exists.
        sb.Append($@"
</tbody></table>
<div class='note'>Count in the unit shown (base unit). Leave a line blank if the item was not counted; write 0 only if none was found.
{(tracksBatches ? " For batch items, count each batch on its own line; write any other batch found in the blank rows with its batch number." : "")}</div>
<div class='sign'>
    <div>Counted by (name &amp; signature) / <span dir='rtl' lang='ar'>عدّه (الاسم والتوقيع)</span></div>
    <div>Checked by (name &amp; signature) / <span dir='rtl' lang='ar'>راجعه (الاسم والتوقيع)</span></div>
    <div>Approved by (name &amp; signature)</div>
</div>
</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Returns markup that is already encoded, because Build inserts it without further encoding.
    /// </summary>
    private static string BatchText(StockCountSheetLine line)
    {
        if (!line.IsBatchItem) return "";
        // A batch item with no batch number gets a prompt for the counter to write it in.
        if (string.IsNullOrEmpty(line.BatchNumber)) return "<span class='muted'>Write batch no.</span>";

        var text = WebUtility.HtmlEncode(line.BatchNumber);
        // The manufacturer's batch number is shown too when it differs.
        if (!string.IsNullOrWhiteSpace(line.ManBatchNumber) && line.ManBatchNumber != line.BatchNumber)
            text += " <span class='muted'>(" + WebUtility.HtmlEncode(line.ManBatchNumber) + ")</span>";
        // The expiry date goes on its own line beneath the batch number.
        if (line.ExpiryDate.HasValue)
            text += $"<div class='muted'>Exp {line.ExpiryDate.Value:dd-MMM-yyyy}</div>";

        return text;
    }
}
