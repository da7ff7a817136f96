using FiscalApp.Models;
using FiscalApp.Models.DocumentModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Who a registered document belongs to: the activity whose rights govern it and the name it is shown under.
    /// </summary>
    public static class DocumentExpiry
    {
        public static AppActivity ActivityOf(DocumentOwnerType owner) => owner switch
        {
            DocumentOwnerType.Employee => AppActivity.EmpDocuments,
            DocumentOwnerType.FixedAsset => AppActivity.FixedAsset,
            _ => AppActivity.DocumentExpiryAlert
        };

        public static string OwnerTypeText(DocumentOwnerType owner) => owner switch
        {
            DocumentOwnerType.Company => "Company",
            DocumentOwnerType.Employee => "Employee",
            DocumentOwnerType.FixedAsset => "Fixed Asset",
            _ => "Other"
        };
    }
}
