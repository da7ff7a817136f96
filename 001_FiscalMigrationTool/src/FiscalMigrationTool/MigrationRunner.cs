namespace FiscalMigrationTool;

/// <summary>What happened to a run's transaction.</summary>
public enum MigrationOutcome
{
    /// <summary>
    /// First member, so default(MigrationOutcome) is NotStarted.
    /// </summary>
    NotStarted,
    Committed,           // the transaction was committed
    TestRunRolledBack,   // test run — the transaction was rolled back, nothing persisted
    StoppedOnErrors      // errors were reported and the run stopped
}
