namespace FiscalMigrationTool.Infrastructure;

/// <summary>
/// Accumulated outcome of one migration stage.
/// Errors are collected rather than fail-fast so one run reports every problem at once.
/// </summary>
public class StageResult
{
    /// <summary>The most recently created stage result.</summary>
    public static volatile StageResult? Current;

    /// <summary>
    /// Every construction replaces Current, so it refers to the result created last, not
    /// necessarily the stage still running.
    /// </summary>
    public StageResult() => Current = this;
    public string StageName { get; init; } = "";
    /// <summary>
    /// Errors count toward Done; Removed and Renamed are not counted.
    /// </summary>
    public int Done => Inserted + Skipped + Reused + Errors.Count;
    public int Reused { get; set; }
    public int Removed { get; set; }
    /// <summary>Records found in the old database.</summary>
    public int Read { get; set; }
    public int Renamed { get; set; }
    public List<string> KeptInUse { get; set; } = new();
    public int Inserted { get; set; }
    public int Skipped { get; set; }
    public List<string> Errors { get; } = new();
    public bool Success => Errors.Count == 0;
}
