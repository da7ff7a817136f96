/*
 * One movement in a custody history: type, date, person, reason and an optional expected return
 * date.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentCustodyMovement
    {
        public DateTime? ExpectedReturnDate { get; set; }
        public int Id { get; set; }
        public DateTime MovementDate { get; set; }
        public DocumentCustodyMovementType MovementType { get; set; }
        public string? PersonName { get; set; }
        public string? Reason { get; set; }
    }
}
