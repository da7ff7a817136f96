/*
 * Describes a project with code, names, an optional client, contact details, a note and audit user
 * ids. StartDate, EndDate and ClientId are nullable, so a project can lack dates or a client.
 */
namespace FiscalApp.Models.MasterModels
{
    public class Project
    {
        public DateTime? EndDate { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime? StartDate { get; set; }
        public string Code { get; set; }
        public string RegionalName { get; set; }
        public int? ClientId { get; set; }
        public string ContactPerson { get; set; }
        public string ContactNumber { get; set; }
        public bool IsActive { get; set; }
        public string Note { get; set; }
        public int? UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
    }
}
