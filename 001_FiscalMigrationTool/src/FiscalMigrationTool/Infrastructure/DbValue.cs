using System;

namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// Values read from the old database can arrive in different shapes depending on
/// the column type: a tinyint(1) CLR bit, a boolean, a number, "YES"/"Yes"/"1",
/// or NULL. This converts whatever it gets into a proper bool — the stages were
/// only written for the boolean shape and broke as soon as a column did not match.
/// </summary>
public static class DbValue
{
    /// <param name="defaultValue">value to use when the source value is NULL</param>
    public static bool ToBool(object? value, bool defaultValue = false) => value switch
    {
        null or DBNull => defaultValue,
        bool b => b,
        byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToInt64(value) != 0,
        decimal d => d != 0,
        double d => d != 0,
        float f => f != 0,
        string s => s.Trim().ToUpperInvariant() switch
        {
            "" => defaultValue,
            "YES" or "TRUE" or "1" or "T" or "Y" => true,
            "NO" or "FALSE" or "0" or "F" or "N" => false,
            _ => defaultValue,
        },
        _ => defaultValue,
    };
}
