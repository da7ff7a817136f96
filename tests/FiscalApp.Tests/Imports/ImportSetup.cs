using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.CustomerRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.VendorRepo;

namespace FiscalApp.Tests.Imports
{
    // Workbooks made in memory, as a user's upload arrives, and the client import as a host builds it.
    public static class ImportSetup
    {
        // One sheet: the headings in row 1, then one row per array (null leaves a cell empty).
        public static MemoryStream Workbook(string[] headings, params object?[][] rows)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Sheet1");
            for (int c = 0; c < headings.Length; c++)
                sheet.Cell(1, c + 1).Value = headings[c];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 2, c + 1).Value = rows[r][c] switch
                    {
                        null => Blank.Value,
                        decimal d => d,
                        int i => i,
                        DateTime dt => dt,
                        var v => v.ToString(),
                    };
            var stream = new MemoryStream();
            workbook.SaveAs(stream);
            // SaveAs leaves the position at the end; without the rewind a reader would get no
            // bytes.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// All four repositories share one context, so they use the same connection and signed-in
        /// user.
        /// </summary>
        public static ClientImportRepository Clients(TenantContext ctx) =>
            new(ctx, new CustomerOpeningBalanceRepository(ctx), new VendorOpeningBalanceRepository(ctx), new UserBranchAccessRepository(ctx));
    }
}
