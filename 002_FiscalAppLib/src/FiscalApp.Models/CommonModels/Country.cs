/*
 * A country with id, code, names and an active flag.
 */
namespace FiscalApp.Models.CommonModels
{
    public class Country
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public string Code { get; set; }
        public string RegionalName { get; set; }
        public bool IsActive { get; set; }
    }
}
