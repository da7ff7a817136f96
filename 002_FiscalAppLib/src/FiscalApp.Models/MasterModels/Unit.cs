/*
 * Describes a unit of measure with its code, name, UneceCode and an active flag.
 */
namespace FiscalApp.Models.MasterModels
{
    public class Unit
    {
        public string? Code { get; set; }
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? UneceCode { get; set; }
        public bool IsActive { get; set; }
    }
}
