using FiscalApp.Models.CounterModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.CounterRepo
{
    /// <summary>
    /// Counter data access. Reads are keyed by warehouse, branch, user or invoice id as each method
    /// takes, and stock across warehouses needs the caller's list of warehouse ids.
    /// </summary>
    public interface ICounterRepository
    {
        /// <summary>
        /// Items open to counter sale.
        /// </summary>
        Task<List<Item>> GetSellableItemsAsync();

        /// <summary>Customers for the counter's customer picker.</summary>
        Task<List<Client>> GetCustomersAsync();

        /// <summary>Salesmen for the receipt strip.</summary>
        Task<List<Employee>> GetSalesmenAsync();

        /// <summary>Stock on hand in one warehouse.</summary>
        Task<List<CounterStock>> GetStockAsync(int warehouseId);

        /// <summary>
        /// Per-warehouse stock of one item across the given warehouse ids.
        /// </summary>
        Task<List<CounterWarehouseStock>> GetItemStockAsync(int itemId, List<int> warehouseIds);

        /// <summary>
        /// The signed-in user's own sales and returns for a date.
        /// </summary>
        Task<List<CounterInvoiceRow>> GetUserInvoicesAsync(int userId, DateTime date);

        /// <summary>
        /// The branch's invoices for a date regardless of cashier. Same row shape as
        /// GetUserInvoicesAsync.
        /// </summary>
        /// <param name="onlyUserId">One cashier's rows only; null for every cashier.</param>
        Task<List<CounterInvoiceRow>> GetBranchInvoicesAsync(int branchId, DateTime date, int? onlyUserId);

        /// <summary>
        /// Pairs a device for the user and returns the pairing result.
        /// </summary>
        Task<CounterPairResult> PairDeviceAsync(int userId, CounterPairRequest request);

        /// <summary>Unpair this account/device.</summary>
        Task UnpairDeviceAsync(int userId, string deviceToken);

        /// <summary>
        /// True when the user already has a PIN stored through SetPinAsync.
        /// </summary>
        Task<bool> HasPinAsync(int userId);

        /// <summary>Stores the user's PIN — the salesman menu's Set/Update PIN.</summary>
        Task SetPinAsync(int userId, string pin);

        /// <summary>
        /// The branch's invoice by slip number or partial match for the return form.
        /// Null when nothing matches.
        /// </summary>
        Task<CounterReturnSource?> FindReturnSourceAsync(int branchId, string search);

        /// <summary>
        /// The still-returnable source behind an invoice id the caller already holds.
        /// </summary>
        Task<CounterReturnSource?> GetReturnSourceAsync(int invoiceId);

        /// <summary>
        /// Ready-to-save credit note body for a counter return.
        /// </summary>
        Task<CreditNoteMaster> BuildCreditNoteAsync(CounterReturnRequest request, int userId);

        /// <summary>
        /// Linked AccountId of a pay mode. Null when the mode has no account link.
        /// </summary>
        Task<int?> GetPayModeAccountAsync(int payModeId);
    }
}
