/*
 * Maps voucher type ids to display names for document numbering, with a fallback name for ids not
 * in the list.
 */
namespace FiscalApp.Models.CompanyModels
{
    // The documents whose numbering (TblVoucherType prefix and digits) the setup wizard offers, by voucher type id.
    public static class NumberedDocumentTypes
    {
        public sealed record NumberedDocumentType(int Id, string Name);

        /// <summary>
        /// A fixed list of thirteen types, kept in this order rather than sorted by id.
        /// </summary>
        public static readonly IReadOnlyList<NumberedDocumentType> All =
        [
            new(12, "Invoice"),
            new(29, "Credit Note"),
            new(11, "Quotation"),
            new(35, "Sales Order"),
            new(36, "Delivery Note"),
            new(14, "Customer Payment"),
            new(3, "Purchase Order"),
            new(5, "Goods Receipt"),
            new(6, "Bill"),
            new(7, "Bill Payment"),
            new(8, "Vendor Credit"),
            new(16, "Expense"),
            new(2, "Journal Voucher"),
        ];

        /// <summary>
        /// A linear search by id; an unknown id such as 99 yields "Document type 99".
        /// </summary>
        public static string NameOf(int vchTypeId) =>
            All.FirstOrDefault(t => t.Id == vchTypeId)?.Name ?? $"Document type {vchTypeId}";
    }
}
