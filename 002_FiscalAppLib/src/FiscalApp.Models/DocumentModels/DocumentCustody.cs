/*
 * A document held in custody for an employee, with type, number, branch, storage location, receipt
 * details, consent, optional linked document record or HR file item, notes, and its movement
 * history with the last movement's person and reason. Status and ExpectedReturnDate feed the
 * computed DaysOverdue.
 */
using FiscalApp.Models.HrModels;

namespace FiscalApp.Models.DocumentModels
{
    public class DocumentCustody
    {
        public string? BranchName { get; set; }
        public DateTime? ConsentDate { get; set; }
        public bool ConsentGiven { get; set; }
        /// <summary>
        /// Recomputed on every read against the local DateTime.Today. It is null unless the
        /// document is TemporarilyOut with a return date before today; a null date compares false.
        /// Due on the 10th at 15:00 and read on the 13th gives 3, while a date of today at any time
        /// gives null.
        /// </summary>
        public int? DaysOverdue => Status == DocumentCustodyStatus.TemporarilyOut && ExpectedReturnDate < DateTime.Today
            ? (DateTime.Today - ExpectedReturnDate.Value.Date).Days : null;
        public string? Description { get; set; }
        public string? DocumentNo { get; set; }
        public int? DocumentRecordId { get; set; }
        public string DocumentTypeName { get; set; }
        public string? EmployeeCode { get; set; }
        public int EmployeeId { get; set; }
        public string? EmployeeName { get; set; }
        public DateTime? ExpectedReturnDate { get; set; }
        public HrFileDocument? HrFileItem { get; set; }
        public int Id { get; set; }
        public string? LastMovementPerson { get; set; }
        public string? LastMovementReason { get; set; }
        public List<DocumentCustodyMovement> Movements { get; set; }
        public string? Notes { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string? ReceivedFrom { get; set; }
        public DateTime? ReceivedOn { get; set; }
        public DocumentCustodyStatus Status { get; set; }
        public string? StorageLocation { get; set; }
    }
}
