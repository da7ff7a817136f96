namespace FiscalApp.Models.DocumentModels
{
    public class DocumentCustodyMovement
    {
        public DateTime? ExpectedReturnDate { get; set; }
        public int Id { get; set; }
        public DocumentCustodyMovementType MovementType { get; set; }
    }
}
