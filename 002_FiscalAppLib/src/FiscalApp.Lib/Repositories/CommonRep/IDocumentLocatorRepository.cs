using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// Resolves a loose (DocType, Id) pair — from an audit trail row — into a
    /// concrete app route, and records which document is open for the user.
    /// </summary>
    public interface IDocumentLocatorRepository
    {
        /// <summary>
        /// userId is needed because locating a document also records it as open for that user, so
        /// this call is not a pure read.
        /// </summary>
        Task<DocumentLocation> LocateAsync(string docType, int id, int userId);
    }
}
