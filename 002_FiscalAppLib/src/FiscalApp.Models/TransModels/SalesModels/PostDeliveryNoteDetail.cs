/*
 * One line of a post-delivery note: item, unit and quantity, linked by SourceInvoiceDetailId to an
 * invoice line id.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class PostDeliveryNoteDetail
    {
        public string Description { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public int PostDeliveryNoteId { get; set; }
        public decimal Qty { get; set; }
        public int SourceInvoiceDetailId { get; set; }
        public int UnitId { get; set; }
    }
}
