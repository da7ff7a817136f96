/*
 * Produces an .xlsx workbook in memory from a ReportExportRequest and returns its bytes. Export
 * writes one worksheet from the top down with a running row counter: company, title, an optional
 * subtitle, a blank row, the header, the data rows and an optional total row. It then freezes and
 * sizes the sheet before saving. WriteRow types each cell by its column kind, and IsNumeric is
 * shared by the header alignment and the value parsing, so the two stay consistent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Services
{
    // Turns a report snapshot (ReportExportRequest) into a real .xlsx workbook with ClosedXML: one bold
    // header row, a frozen header, numeric columns stored as numbers (right-aligned, number-formatted) and
    // an optional right-to-left sheet.
    public static class ReportExcelExporter
    {
        public static byte[] Export(ReportExportRequest request)
        {
            using var workbook = new XLWorkbook();
            // Sheet names can't contain []:*?/\ and are capped at 31 characters.
            var sheetName = new string((request.Title ?? "Report").Where(ch => !"[]:*?/\\".Contains(ch)).ToArray());
            var ws = workbook.Worksheets.Add(string.IsNullOrWhiteSpace(sheetName) ? "Report" : sheetName.Substring(0, Math.Min(31, sheetName.Length)));
            ws.RightToLeft = request.RightToLeft;

            // The count is at least 1 so the merges and the header range stay valid for a request
            // with no columns.
            int columnCount = Math.Max(1, request.Columns.Count);
            int r = 1;

            // Without a subtitle, row 1 holds the company, row 2 the title, row 3 is blank, row 4
            // is the header and data starts at row 5.
            ws.Cell(r, 1).Value = request.CompanyName;
            ws.Range(r, 1, r, columnCount).Merge().Style.Font.SetBold().Font.SetFontSize(14);
            r++;
            ws.Cell(r, 1).Value = request.Title;
            ws.Range(r, 1, r, columnCount).Merge().Style.Font.SetBold().Font.SetFontSize(12);
            r++;
            if (!string.IsNullOrWhiteSpace(request.Subtitle))
            {
                ws.Cell(r, 1).Value = request.Subtitle;
                ws.Range(r, 1, r, columnCount).Merge().Style.Font.SetFontColor(XLColor.Gray);
                r++;
            }
            r++; // breathing room before the table

            int headerRow = r;
            for (int c = 0; c < request.Columns.Count; c++)
            {
                var cell = ws.Cell(r, c + 1);
                cell.Value = request.Columns[c].Header;
                // Header cells of numeric columns are right-aligned to match the numbers below
                // them.
                if (IsNumeric(request.Columns[c].Kind)) cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }
            var headerRange = ws.Range(r, 1, r, columnCount);
            headerRange.Style.Font.SetBold();
            headerRange.Style.Fill.SetBackgroundColor(XLColor.FromHtml("#F2F4F7"));
            headerRange.Style.Border.SetBottomBorder(XLBorderStyleValues.Thin);
            r++;

            foreach (var dataRow in request.Rows)
            {
                WriteRow(ws, r, request.Columns, dataRow);
                r++;
            }

            // The total row goes directly after the last data row and r is not advanced. r
            // therefore ends on the total row, or one past the data when there is no total, and
            // that is the last row used for sizing.
            if (request.TotalRow != null)
            {
                WriteRow(ws, r, request.Columns, request.TotalRow);
                var totalRange = ws.Range(r, 1, r, columnCount);
                totalRange.Style.Font.SetBold();
                totalRange.Style.Border.SetTopBorder(XLBorderStyleValues.Thin);
                totalRange.Style.Border.SetBottomBorder(XLBorderStyleValues.Double);
            }

            // A usable grid: freeze the header and size the columns to the content.
            ws.SheetView.FreezeRows(headerRow);
            ws.Columns(1, columnCount).AdjustToContents(headerRow, r);

            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        // Writes one data row, typing each cell by its column's kind: numbers → numeric cell + number format,
        // ISO dates → real dates, everything else (names, codes) → text (so codes/barcodes keep leading zeros).
        private static void WriteRow(IXLWorksheet ws, int row, System.Collections.Generic.List<ReportExportColumn> columns, System.Collections.Generic.List<string> cells)
        {
            // The loop stops at the shorter list: extra cells are ignored, and columns without a
            // cell stay blank, as do empty strings.
            for (int c = 0; c < columns.Count && c < cells.Count; c++)
            {
                var text = cells[c];
                if (string.IsNullOrEmpty(text)) continue;
                var cell = ws.Cell(row, c + 1);
                var kind = columns[c].Kind;
                // Text is parsed with invariant rules, so "1,234.50" becomes 1234.50. Numeric text
                // that fails to parse is stored as text.
                if (IsNumeric(kind) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                {
                    cell.Value = number;
                    // The percent format appends a literal "%" without scaling, so 12.5 shows as
                    // "12.50%". FxRate shows up to four decimals.
                    cell.Style.NumberFormat.Format = kind switch
                    {
                        ReportColumnKind.Qty => "#,##0",
                        ReportColumnKind.Percent => "0.00\"%\"",
                        ReportColumnKind.FxRate => "#,##0.####",
                        _ => "#,##0.00",
                    };
                }
                else if (kind == ReportColumnKind.Date && DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    cell.Value = date;
                    cell.Style.NumberFormat.Format = "dd/MM/yyyy";
                }
                else
                {
                    // Stored as text, a code like "00123" keeps its leading zeros.
                    cell.Value = text;
                }
            }
        }

        private static bool IsNumeric(ReportColumnKind kind) =>
            kind == ReportColumnKind.Money || kind == ReportColumnKind.Qty || kind == ReportColumnKind.Percent || kind == ReportColumnKind.FxRate;
    }
}
