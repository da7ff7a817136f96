/*
 * Holds a named client group and a flag for whether it is active.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ClientGroup
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public bool IsActive { get; set; }
    }
}
