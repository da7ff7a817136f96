namespace FiscalApp.Models.MasterModels
{
    public class ItemCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
