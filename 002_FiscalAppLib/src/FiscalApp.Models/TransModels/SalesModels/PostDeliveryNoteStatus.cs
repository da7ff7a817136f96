/*
 * Three states, 1 to 3; a default zero matches none.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    // TblPostDeliveryNoteMaster.Status
    public enum PostDeliveryNoteStatus
    {
        Draft = 1,
        Active = 2,
        Cancelled = 3,
    }
}
