namespace FiscalApp.Lib.Services;

/// <summary>
/// The PINT AE invoice transaction type: eight 0/1 flags (free trade zone, deemed supply, margin scheme,
/// summary invoice, continuous supply, disclosed agent billing, e-commerce supply, exports), stored on
/// TblInvoiceMaster.UaeTransactionType where NULL means none of them.
/// </summary>
public static class UaeTransactionTypes
{
    public static string Normalize(string? flags)
    {
        var value = flags?.Trim() ?? "";
        return value.Length == 8 && value.All(c => c is '0' or '1') ? value : "00000000";
    }
}
