/*
 * A starting data field: key, label and whether it is required.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class StartingDataField
    {
        public bool IsRequired { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
    }
}
