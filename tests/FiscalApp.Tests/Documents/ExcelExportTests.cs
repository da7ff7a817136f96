/*
 * Exports a two-row report with a total row through ReportExcelExporter and opens the bytes with
 * ClosedXML to check the sheet name, layout, cell types and formats.
 */
using ClosedXML.Excel;
using FiscalApp.Lib.Services;
using FiscalApp.Models.ReportModels;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // A report snapshot exported as a real workbook.
    public class ExcelExportTests
    {
        [Fact]
        public void A_report_exports_with_typed_cells_a_frozen_header_a_total_row_and_right_to_left_when_asked()
        {
            var bytes = ReportExcelExporter.Export(new ReportExportRequest
            {
                CompanyName = "Gulf Trading LLC", Title = "Sales by item: [May]", Subtitle = "01/05/2026 - 31/05/2026", RightToLeft = true,
                Columns =
                {
                    new() { Header = "Code" }, new() { Header = "Qty", Kind = ReportColumnKind.Qty },
                    new() { Header = "Amount", Kind = ReportColumnKind.Money }, new() { Header = "Last sold", Kind = ReportColumnKind.Date }
                },
                Rows = { new() { "00123", "3", "1234.5", "2026-05-20" }, new() { "00124", "2", "", "not a date" } },
                TotalRow = new() { "Total", "5", "1234.5", "" }
            });

            using var workbook = new XLWorkbook(new MemoryStream(bytes));
            var sheet = workbook.Worksheet(1);
            // The colon and brackets, which sheet names may not hold, are dropped from the title;
            // the view is split at row 5, the header row, so it stays in view.
            Assert.Equal(("Sales by item May", true, 5), (sheet.Name, sheet.RightToLeft, sheet.SheetView.SplitRow));
            Assert.Equal(("Gulf Trading LLC", "Code", "Last sold"), (sheet.Cell(1, 1).GetString(), sheet.Cell(5, 1).GetString(), sheet.Cell(5, 4).GetString()));
            var row = sheet.Row(6);
            // A Text column keeps 00123 as text, leading zeros intact.
            Assert.Equal((XLDataType.Text, "00123"), (row.Cell(1).DataType, row.Cell(1).GetString()));
            Assert.Equal((1234.5, "#,##0.00"), (row.Cell(3).GetDouble(), row.Cell(3).Style.NumberFormat.Format));
            Assert.Equal(new DateTime(2026, 5, 20), row.Cell(4).GetDateTime());
            // An empty money value leaves the cell blank, and a date that does not parse is kept
            // as text.
            Assert.Equal((true, "not a date"), (sheet.Cell(7, 3).IsEmpty(), sheet.Cell(7, 4).GetString()));
            // The total row comes right after the data, at row 8, typed like the data and bold.
            Assert.Equal((5.0, true), (sheet.Cell(8, 2).GetDouble(), sheet.Cell(8, 1).Style.Font.Bold));
        }
    }
}
