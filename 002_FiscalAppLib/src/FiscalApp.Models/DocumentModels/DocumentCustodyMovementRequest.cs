/*
 * Asks to record a custody movement; MovementDate and ExpectedReturnDate are optional, while
 * person name and reason are plain strings.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentCustodyMovementRequest
    {
        public DateTime? ExpectedReturnDate { get; set; }
        public DateTime? MovementDate { get; set; }
        public DocumentCustodyMovementType MovementType { get; set; }
        public string PersonName { get; set; }
        public string Reason { get; set; }
    }
}
