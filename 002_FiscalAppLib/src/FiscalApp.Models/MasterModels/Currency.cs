/*
 * Describes a currency by its code, names and display symbol, with an active flag and the number
 * of decimal places its amounts use.
 */
namespace FiscalApp.Models.MasterModels
{
    public class Currency
    {
        public string? Code { get; set; }
        public int DecimalPlaces { get; set; }
        public int Id { get; set; }
        public string? Name { get; set; }
        public string Symbol { get; set; }
        public string RegionalName { get; set; }
        public bool IsActive { get; set; }
    }
}
