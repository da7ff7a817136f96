/*
 * Records the outcome of importing one opening balance. Aliases share values: Updated equals
 * Overwritten, and NoChange and Skipped equal Unchanged.
 */
namespace FiscalApp.Models
{
    public enum OpeningBalanceImportAction
    {
        Created = 1,
        Overwritten = 2,
        Updated = Overwritten,
        Unchanged = 3,
        NoChange = Unchanged,
        Skipped = Unchanged,
    }
}
