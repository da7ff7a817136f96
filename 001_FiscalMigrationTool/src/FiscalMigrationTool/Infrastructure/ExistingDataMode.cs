namespace FiscalMigrationTool.Infrastructure;

/// <summary>How rows that already exist in the target are treated.</summary>
public enum ExistingDataMode
{
    /// <summary>
    /// Zero, so default(ExistingDataMode) is Keep.
    /// </summary>
    Keep = 0,
    Replace = 1
}
