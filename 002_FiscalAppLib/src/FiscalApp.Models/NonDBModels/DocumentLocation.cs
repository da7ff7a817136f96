/*
 * Pairs a document's full voucher number, which may be null, with its date and time.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class DocumentLocation
    {
        public string? FullVchNo { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
