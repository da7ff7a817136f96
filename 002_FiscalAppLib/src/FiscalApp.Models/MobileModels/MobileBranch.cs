/*
 * Identifies a branch by id, an optional code and its name.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileBranch
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; }
    }
}
