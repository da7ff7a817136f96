namespace FiscalApp.Models.MasterModels
{
    public class Project
    {
        public DateTime? EndDate { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime? StartDate { get; set; }
    }
}
