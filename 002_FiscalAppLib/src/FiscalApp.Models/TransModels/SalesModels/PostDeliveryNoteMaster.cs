/*
 * Header of a post-delivery note raised against one source invoice, holding customer, currency,
 * salesman and project ids with its lines in Details. It carries no discount or total fields, only
 * line quantities. Details has no initializer.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class PostDeliveryNoteMaster
    {
        public int BranchId { get; set; }
        public int CurrencyId { get; set; }
        public string CustomFieldData { get; set; }
        public int CustomerId { get; set; }
        public List<PostDeliveryNoteDetail> Details { get; set; }
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int ProjectId { get; set; }
        public string RefNumber { get; set; }
        public int SalesManId { get; set; }
        public int SourceInvoiceId { get; set; }
        public PostDeliveryNoteStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
