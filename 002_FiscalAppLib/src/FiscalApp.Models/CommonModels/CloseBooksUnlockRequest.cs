/*
 * Closing an unlock carries the user and a reason.
 */
namespace FiscalApp.Models.CommonModels
{
    public class CloseBooksUnlockRequest
    {
        public string Reason { get; set; }
        public int UserId { get; set; }
    }
}
