namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum DeliveryNoteStatus
    {
        Cancelled = 1,
        Draft,
    }
}
