namespace FiscalApp.Models.PosModels
{
    public class PosPrintJob
    {
        public int BranchId { get; set; }
        public int Copies { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Id { get; set; }
        public int KotRound { get; set; }
        public bool OpenDrawer { get; set; }
        public int PrintType { get; set; }
        public int PrinterId { get; set; }
        public int RefId { get; set; }
        public string RefType { get; set; }
        public int StationId { get; set; }
        public int TemplateId { get; set; }
        public int TerminalId { get; set; }
    }
}
