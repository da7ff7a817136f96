/*
 * Describes a client type by code and name, with SortOrder for ordering the list.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ClientType
    {
        public int Id { get; set; }
        public string TypeCode { get; set; }
        public string TypeName { get; set; }
        public int SortOrder { get; set; }
    }
}
