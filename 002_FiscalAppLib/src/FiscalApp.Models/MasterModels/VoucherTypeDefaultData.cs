/*
 * Holds default subject and terms text, either of which may be null.
 */
namespace FiscalApp.Models.MasterModels
{
    public class VoucherTypeDefaultData
    {
        public string? Subject { get; set; }
        public string? Terms { get; set; }
    }
}
