/*
 * Request to close books up to ClosedUpTo, with reason and user id.
 */
namespace FiscalApp.Models.CommonModels
{
    public class SetBooksClosingRequest
    {
        public DateTime? ClosedUpTo { get; set; }
        public string Reason { get; set; }
        public int UserId { get; set; }
    }
}
