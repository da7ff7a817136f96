namespace FiscalApp.Lib.Repositories.CommonRep
{
    /// <summary>
    /// The document types that have print templates (TblVoucherTemplate / TblLibPrintTemplate), by voucher
    /// type id, and whether Fiscal can email them (TblEmailTemplate / TblLibEmailTemplate).
    /// </summary>
    public static class TemplateDocumentTypes
    {
        public sealed record TemplateDocumentType(int Id, string Name, bool IsEmail);

        public static readonly IReadOnlyList<TemplateDocumentType> All =
        [
            new(3, "Purchase Order", true),
            new(7, "Payment Voucher", true),
            new(11, "Quotation", true),
            new(12, "Invoice", true),
            new(14, "Payment Receipt", true),
            new(29, "Credit Note", true),
            new(35, "Sales Order", true),
            new(36, "Delivery Note", false),
            new(41, "Vendor Refund", true),
            new(42, "Customer Refund", true),
            new(50, "Group Receipt", false),
        ];

        public static string NameOf(int vchTypeId) =>
            All.FirstOrDefault(t => t.Id == vchTypeId)?.Name ?? $"Document type {vchTypeId}";
    }
}
