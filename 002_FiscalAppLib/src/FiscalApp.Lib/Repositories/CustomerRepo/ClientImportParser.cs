/*
 * Reads an uploaded client workbook with ClosedXML and turns the used rows of the "Customers" and
 * "Vendors" sheets into ClientImportRow objects. Parse opens the workbook once and calls
 * ParseSheet for each sheet name. ParseSheet walks from the fourth row to the last used row and
 * reads fixed column positions through three helpers. Each helper returns null for an empty or
 * unreadable cell. A missing sheet gives an empty list, and rows without a client name are
 * dropped.
 */
using ClosedXML.Excel;
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Lib.Repositories.CustomerRepo;

/// <summary>
/// Parses an uploaded client Excel workbook and extracts rows from the
/// "Customers" and "Vendors" sheets. Data is read from row 4 onward.
/// </summary>
public static class ClientImportParser
{
    // Column indices (1-based)
    private const int C_CLIENT_CODE = 1;
    /// <summary>
    /// Columns are matched by position only, so inserting a column in the template shifts every
    /// field after it.
    /// </summary>
    private const int C_CLIENT_NAME = 2;
    private const int C_COMPANY_NAME = 3;
    private const int C_CONTACT_PERSON = 4;
    private const int C_PHONE_NO = 5;
    private const int C_EMAIL = 6;
    private const int C_COUNTRY_NAME = 7;
    private const int C_CITY_NAME = 8;
    private const int C_BILL_ADDRESS = 9;
    private const int C_SHIP_ADDRESS = 10;
    private const int C_VAT_REG_NO = 11;
    private const int C_CURRENCY_CODE = 12;
    private const int C_CREDIT_LIMIT = 13;
    private const int C_PAY_TERM_NAME = 14;
    private const int C_PAY_MODE_NAME = 15;
    private const int C_OB_BRANCH_NAME = 16;
    private const int C_OB_DATE = 17;
    private const int C_OB_AMOUNT = 18;
    private const int C_NOTE = 19;

    // First data row (1-based)
    private const int DATA_START_ROW = 4;

    /// <summary>
    /// Opens the stream as an Excel workbook, looks for "Customers" and "Vendors"
    /// sheets, and returns the parsed rows for each. Empty rows are skipped.
    /// </summary>
    public static (List<ClientImportRow> Customers, List<ClientImportRow> Vendors) Parse(Stream fileStream)
    {
        // The returned lists hold strings, numbers and dates rather than cells, so disposing the
        // workbook here leaves them usable.
        using var workbook = new XLWorkbook(fileStream);

        var customers = ParseSheet(workbook, "Customers");
        // Each sheet is parsed on its own, and either one may be absent.
        var vendors = ParseSheet(workbook, "Vendors");

        return (customers, vendors);
    }

    private static List<ClientImportRow> ParseSheet(XLWorkbook workbook, string sheetName)
    {
        var rows = new List<ClientImportRow>();

        if (!workbook.Worksheets.Contains(sheetName))
            return rows;

        var sheet = workbook.Worksheet(sheetName);
        // A sheet with no used cells gives lastRow 3, so the loop never runs. A last used row of
        // 10 reads rows 4 through 10.
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? (DATA_START_ROW - 1);

        for (int r = DATA_START_ROW; r <= lastRow; r++)
        {
            var row = sheet.Row(r);

            if (row.IsEmpty()) continue;

            // Skip rows without a client name
            var clientName = GetString(row, C_CLIENT_NAME);
            // A row with data in other columns but a blank or whitespace name is skipped without
            // any report.
            if (string.IsNullOrWhiteSpace(clientName)) continue;

            // RowNumber keeps the sheet row, for example 4 for the first data row, so a later
            // message can point at the source row.
            rows.Add(new ClientImportRow
            {
                RowNumber = r,
                ClientCode = GetString(row, C_CLIENT_CODE),
                ClientName = clientName,
                CompanyName = GetString(row, C_COMPANY_NAME),
                ContactPerson = GetString(row, C_CONTACT_PERSON),
                PhoneNo = GetString(row, C_PHONE_NO),
                Email = GetString(row, C_EMAIL),
                CountryName = GetString(row, C_COUNTRY_NAME),
                CityName = GetString(row, C_CITY_NAME),
                BillAddress = GetString(row, C_BILL_ADDRESS),
                ShipAddress = GetString(row, C_SHIP_ADDRESS),
                VatRegNo = GetString(row, C_VAT_REG_NO),
                CurrencyCode = GetString(row, C_CURRENCY_CODE),
                CreditLimit = GetDecimal(row, C_CREDIT_LIMIT),
                PayTermName = GetString(row, C_PAY_TERM_NAME),
                PayModeName = GetString(row, C_PAY_MODE_NAME),
                OpeningBalanceBranchName = GetString(row, C_OB_BRANCH_NAME),
                OpeningBalanceDate = GetDate(row, C_OB_DATE),
                OpeningBalanceAmount = GetDecimal(row, C_OB_AMOUNT),
                Note = GetString(row, C_NOTE),
            });
        }

        return rows;
    }

    // Low-level cell access helpers

    private static string? GetString(IXLRow row, int col)
    {
        var cell = row.Cell(col);
        // An empty cell gives null rather than an empty string. Other cells are read as text and
        // trimmed.
        return cell.IsEmpty() ? null : cell.GetString().Trim();
    }

    private static decimal? GetDecimal(IXLRow row, int col)
    {
        var cell = row.Cell(col);
        if (cell.IsEmpty()) return null;
        // Text that cannot convert to a double also gives null, so a bad amount looks the same as
        // a missing one.
        if (!cell.TryGetValue<double>(out var d)) return null;
        // A double outside decimal's range makes this cast throw OverflowException.
        return (decimal)d;
    }

    private static DateTime? GetDate(IXLRow row, int col)
    {
        var cell = row.Cell(col);
        if (cell.IsEmpty()) return null;
        // A native date cell is used first, and text is parsed only if that fails.
        if (cell.TryGetValue<DateTime>(out var dt)) return dt;
        // Fall back to parsing the cell text
        if (DateTime.TryParse(cell.GetString(), out var parsed)) return parsed;
        // The fallback uses DateTime.TryParse with the current culture, so whether day or month
        // comes first depends on the machine's settings.
        return null;
    }
}
