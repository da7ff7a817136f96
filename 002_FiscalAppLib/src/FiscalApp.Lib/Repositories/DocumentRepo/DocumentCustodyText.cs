using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.HrModels;

namespace FiscalApp.Lib.Repositories.DocumentRepo
{
    // How a document in HR custody moves: received into custody, issued temporarily and returned,
    // released for good, and received again after a release.
    public static class DocumentCustodyText
    {
        // whether the hand-over can follow the document's current status
        public static bool Allowed(DocumentCustodyStatus status, DocumentCustodyMovementType movement) => movement switch
        {
            DocumentCustodyMovementType.Received => status == DocumentCustodyStatus.Released,
            DocumentCustodyMovementType.TemporarilyWithdrawn => status == DocumentCustodyStatus.InCustody,
            DocumentCustodyMovementType.Returned => status == DocumentCustodyStatus.TemporarilyOut,
            DocumentCustodyMovementType.Released => status != DocumentCustodyStatus.Released,
            _ => false
        };

        // where the document stands after the hand-over
        public static DocumentCustodyStatus StatusAfter(DocumentCustodyMovementType movement) => movement switch
        {
            DocumentCustodyMovementType.TemporarilyWithdrawn => DocumentCustodyStatus.TemporarilyOut,
            DocumentCustodyMovementType.Released => DocumentCustodyStatus.Released,
            _ => DocumentCustodyStatus.InCustody
        };

        /// <summary>
        /// Labels shown for each custody status. A status not listed falls back to its enum member
        /// name, or to its number when the value has no name. Adding a status therefore never fails
        /// here, but it shows raw text until it gets a label.
        /// </summary>
        public static string StatusText(DocumentCustodyStatus status) => status switch
        {
            DocumentCustodyStatus.InCustody => "In HR custody",
            DocumentCustodyStatus.TemporarilyOut => "Temporarily out",
            DocumentCustodyStatus.Released => "Released",
            _ => status.ToString()
        };

        // the names the document register uses for the HR file's own documents
        public static string HrFileItemText(HrFileDocument item) => item switch
        {
            HrFileDocument.Passport => "Passport",
            HrFileDocument.IdCard => "ID / Iqama",
            HrFileDocument.LabourCard => "Labour card / work permit",
            HrFileDocument.Contract => "Contract",
            _ => item.ToString()
        };
    }
}
