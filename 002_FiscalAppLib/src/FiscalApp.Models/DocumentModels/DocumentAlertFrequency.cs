/*
 * How often document alerts go out: daily (1) or weekly (2).
 */
namespace FiscalApp.Models.DocumentModels
{
    // TblDocumentAlertSetting.Frequency
    public enum DocumentAlertFrequency
    {
        Daily = 1,
        Weekly = 2,
    }
}
