using FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>Store access for books-closing date, request and approve.</summary>
    public interface IBooksClosingRepository
    {
        /// <summary>
        /// Pass the BooksUnlockId returned by OpenUnlockAsync as CloseUnlockAsync's id. The closing
        /// date itself is changed only through SetClosingDateAsync.
        /// </summary>
        Task<BooksClosingInfo> GetInfoAsync();

        /// <summary>The closing status the Request/Approve tabs put in front of the rep.</summary>
        Task<BooksClosingStatus> GetStatusAsync();

        /// <summary>upd_Preference — set or clear the closing date.</summary>
        Task<bool> SetClosingDateAsync(SetBooksClosingRequest request);

        /// <summary>uspUI_BooksUnlockSet (Request) — returns the new BooksUnlockId.</summary>
        Task<int> OpenUnlockAsync(OpenBooksUnlockRequest request);

        /// <summary>uspUI_BooksUnlockSet (Approve).</summary>
        Task<bool> CloseUnlockAsync(int id, CloseBooksUnlockRequest request);
    }
}
