namespace FiscalApp.Models.CommonModels
{
    public class Country
    {
        public string Name { get; set; }
    }
}
