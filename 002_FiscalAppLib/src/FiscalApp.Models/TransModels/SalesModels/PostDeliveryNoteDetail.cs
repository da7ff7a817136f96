namespace FiscalApp.Models.TransModels.SalesModels
{
    public class PostDeliveryNoteDetail
    {
        public int Id { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public int PostDeliveryNoteId { get; set; }
        public int Qty { get; set; }
        public int SourceInvoiceDetailId { get; set; }
    }
}
