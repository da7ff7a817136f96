/*
 * Builds the fixed set of role templates, each a key, display name, description and a list of
 * activity and right-level pairs, and looks them up by key. Within a role, every activity gets the
 * same RoleRightLevel. The list is private, so callers reach a role only through Find.
 */
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Models.CompanyModels
{
    // The roles the setup wizard offers besides the administrator, by key. Entry lets a role see and
    // raise documents; Full also lets it change, cancel and delete them.
    public static class RoleTemplates
    {
        /// <summary>
        /// Six roles; accountant and hr get Full, the rest Entry. One activity may sit in several
        /// roles, such as InvoiceReceipt in accountant and sales, or PURCHASE_RECEIPT in purchasing
        /// and storekeeper.
        /// </summary>
        private static readonly List<RoleTemplate> All =
        [
            Role("accountant", "Accountant", "Books, banking, payables and receivables, expenses and fixed assets.",
                RoleRightLevel.Full,
                AppActivity.Account, AppActivity.JournalVoucher, AppActivity.Banking, AppActivity.BankDepositManagement,
                AppActivity.BankReconciliation, AppActivity.PDCReceipts, AppActivity.PDCPayments, AppActivity.Expense,
                AppActivity.Bills, AppActivity.VendorPayment, AppActivity.VendorCredit, AppActivity.InvoiceReceipt,
                AppActivity.Payments, AppActivity.CustomerOpeningBalanceOpening, AppActivity.VendorOpeningBalance,
                AppActivity.FixedAsset, AppActivity.PrepaidExpense, AppActivity.FinancialClosing),
            Role("sales", "Sales", "Customers, quotations, sales orders, invoices and customer receipts.",
                RoleRightLevel.Entry,
                AppActivity.Customer, AppActivity.estimates, AppActivity.SalesOrder, AppActivity.Invoice,
                AppActivity.DeliveryNote, AppActivity.CreditNote, AppActivity.InvoiceReceipt),
            Role("purchasing", "Purchasing", "Vendors, purchase orders, goods receipts and bills.",
                RoleRightLevel.Entry,
                AppActivity.Vendor, AppActivity.PurchaseOrder, AppActivity.PURCHASE_RECEIPT, AppActivity.Bills,
                AppActivity.VendorCredit, AppActivity.LandedCostAllocation),
            Role("storekeeper", "Storekeeper", "Items, stock transfers, stock counts, usage, assembly and packing.",
                RoleRightLevel.Entry,
                AppActivity.Items, AppActivity.StockTransfer, AppActivity.StockTransferAccept, AppActivity.StockCount,
                AppActivity.InventoryUsage, AppActivity.BuildAssembly, AppActivity.AssemblyRequest, AppActivity.Packing,
                AppActivity.DispatchCenter, AppActivity.PURCHASE_RECEIPT, AppActivity.DeliveryNote),
            Role("cashier", "Cashier", "Point of sale: selling and settling bills.",
                RoleRightLevel.Entry,
                AppActivity.PosSale, AppActivity.PosSettle, AppActivity.PosDelivery),
            Role("hr", "HR", "Employees' documents, payroll and salary payments.",
                RoleRightLevel.Full,
                AppActivity.EmpDocuments, AppActivity.Payroll, AppActivity.SalaryPayment),
        ];

        /// <summary>
        /// Trims the key and compares case-insensitively, so " Sales " finds the sales role; a null
        /// or unknown key returns null.
        /// </summary>
        public static RoleTemplate? Find(string key) =>
            All.FirstOrDefault(r => string.Equals(r.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Drops repeated activities before pairing each with the role's right, so a role never
        /// lists one activity twice; for example Items, Items with Entry gives a single (Items,
        /// Entry) pair.
        /// </summary>
        private static RoleTemplate Role(string key, string name, string description, RoleRightLevel right, params AppActivity[] activities) => new()
        {
            Key = key,
            Name = name,
            Description = description,
            Rights = activities.Distinct().Select(a => (a, right)).ToList(),
        };
    }
}
