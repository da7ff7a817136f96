namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum PostDeliveryNoteStatus
    {
        Active = 1,
        Cancelled,
        Draft,
    }
}
