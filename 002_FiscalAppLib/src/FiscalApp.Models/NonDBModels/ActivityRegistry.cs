/*
 * Provides fixed lookups that tie document handling to AppActivity values. Cancellable and
 * CancelledWithModifyRight are static read-only sets built once, when the class is first used, and
 * IsCancellable is a membership test on the first. FromRefType maps a document type string to the
 * activity that governs it, or to null for an unknown string. The two lookups are independent, so
 * an activity can appear in one without the other.
 */
namespace FiscalApp.Models.NonDBModels
{
    // What the role rights know about each activity: which documents can be cancelled (and so carry a
    // cancel right), and which activity governs a document type (RefType) for its attachments.
    public static class ActivityRegistry
    {
        /// <summary>
        /// Holds 30 activities. Four of them, CustomerOpeningBalanceOpening, VendorOpeningBalance,
        /// Payroll and SalaryPayment, are never returned by FromRefType. Five activities that
        /// FromRefType does return, estimates, SalesOrder, FixedAsset, EmpDocuments and
        /// DocumentExpiryAlert, are absent here, so they test as not cancellable.
        /// </summary>
        public static readonly IReadOnlySet<AppActivity> Cancellable = new HashSet<AppActivity>
        {
            AppActivity.Invoice, AppActivity.CreditNote, AppActivity.InvoiceReceipt, AppActivity.Payments,
            AppActivity.CustomerCreditRefund, AppActivity.CustomerOpeningBalanceOpening, AppActivity.DeliveryNote,
            AppActivity.PostDeliveryNotes, AppActivity.PurchaseOrder, AppActivity.PURCHASE_RECEIPT, AppActivity.Bills,
            AppActivity.VendorPayment, AppActivity.VendorCredit, AppActivity.VendorCreditRefundCreate,
            AppActivity.VendorOpeningBalance, AppActivity.Expense, AppActivity.JournalVoucher, AppActivity.Banking,
            AppActivity.BankDepositManagement, AppActivity.PDCReceipts, AppActivity.PDCPayments,
            AppActivity.LandedCostAllocation, AppActivity.StockTransfer, AppActivity.StockCount, AppActivity.InventoryUsage,
            AppActivity.BuildAssembly, AppActivity.AssemblyRequest, AppActivity.Packing, AppActivity.Payroll,
            AppActivity.SalaryPayment,
        };

        // Cancellable activities whose cancelling went with the modify right before the cancel right existed
        // (the others went with the delete right).
        public static readonly IReadOnlySet<AppActivity> CancelledWithModifyRight = new HashSet<AppActivity>
        {
            AppActivity.PDCPayments,
        };

        /// <summary>
        /// A hash lookup, so IsCancellable(AppActivity.Invoice) is true and
        /// IsCancellable(AppActivity.SalesOrder) is false; PDCPayments is in both sets.
        /// </summary>
        public static bool IsCancellable(AppActivity activity) => Cancellable.Contains(activity);

        /// <summary>
        /// Matches the exact string case-sensitively, so "GoodsReceipt" gives PURCHASE_RECEIPT
        /// while "goodsreceipt" gives null. A null refType matches no constant and also reaches the
        /// discard arm, which returns null. Several strings share one activity: EmployeeDocument
        /// and DocumentCustody give EmpDocuments, FixedAsset and AssetDocument give FixedAsset, and
        /// CompanyDocument and OtherDocument give DocumentExpiryAlert. "Estimate" maps to the
        /// lower-case member estimates.
        /// </summary>
        public static AppActivity? FromRefType(string refType) => refType switch
        {
            "Invoice" => AppActivity.Invoice,
            "CreditNote" => AppActivity.CreditNote,
            "Estimate" => AppActivity.estimates,
            "SalesOrder" => AppActivity.SalesOrder,
            "DeliveryNote" => AppActivity.DeliveryNote,
            "PostDeliveryNote" => AppActivity.PostDeliveryNotes,
            "CustomerPayment" => AppActivity.InvoiceReceipt,
            "GroupReceipt" => AppActivity.Payments,
            "CustomerCreditRefund" => AppActivity.CustomerCreditRefund,
            "PurchaseOrder" => AppActivity.PurchaseOrder,
            "GoodsReceipt" => AppActivity.PURCHASE_RECEIPT,
            "Bill" => AppActivity.Bills,
            "VendorPayment" => AppActivity.VendorPayment,
            "VendorCredit" => AppActivity.VendorCredit,
            "VendorCreditRefund" => AppActivity.VendorCreditRefundCreate,
            "Expense" => AppActivity.Expense,
            "JournalVoucher" => AppActivity.JournalVoucher,
            "FundTransfer" => AppActivity.Banking,
            "BankDeposit" => AppActivity.BankDepositManagement,
            "PDCReceipt" => AppActivity.PDCReceipts,
            "PDCPayment" => AppActivity.PDCPayments,
            "LandedCostAllocation" => AppActivity.LandedCostAllocation,
            "StockTransfer" => AppActivity.StockTransfer,
            "InventoryAdjustment" => AppActivity.StockCount,
            "InventoryUsage" => AppActivity.InventoryUsage,
            "BuildAssembly" => AppActivity.BuildAssembly,
            "AssemblyRequest" => AppActivity.AssemblyRequest,
            "PackingRecord" => AppActivity.Packing,
            "FixedAsset" => AppActivity.FixedAsset,
            "EmployeeDocument" or "DocumentCustody" => AppActivity.EmpDocuments,
            "AssetDocument" => AppActivity.FixedAsset,
            "CompanyDocument" or "OtherDocument" => AppActivity.DocumentExpiryAlert,
            _ => null
        };
    }
}
