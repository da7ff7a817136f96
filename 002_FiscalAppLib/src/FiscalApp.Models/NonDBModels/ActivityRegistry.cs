namespace FiscalApp.Models.NonDBModels
{
    public static class ActivityRegistry
    {
        public static string Cancellable { get; set; }
        public static string CancelledWithModifyRight { get; set; }
        // TODO method FromRefType:  | string
        // TODO method IsCancellable: boolx2 | global::FiscalApp.Models.AppActivity | ?
    }
}
