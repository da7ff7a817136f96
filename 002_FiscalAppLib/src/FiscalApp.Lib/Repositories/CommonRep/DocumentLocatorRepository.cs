/*
 * Resolves a document type name and id to that document's voucher date and full number, but only
 * when the user can reach one of the document's branches. The static map turns a type name into a
 * table and its branch columns, and the injected repository supplies the user's branch ids. The
 * query combines the two into one filtered lookup. An unknown type, a non-positive id or user, no
 * accessible branch, or a missing or out-of-scope row all yield null, so callers cannot tell these
 * cases apart.
 */
using Dapper;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.CommonRep;

/// <summary>Dapper implementation of <see cref="IDocumentLocatorRepository"/>.</summary>
public class DocumentLocatorRepository : RepoBase, IDocumentLocatorRepository
{
    private readonly IUserBranchAccessRepository _branchAccess;

    public DocumentLocatorRepository(ITenantContext tenantContext, IUserBranchAccessRepository branchAccess) : base(tenantContext)
    {
        _branchAccess = branchAccess;
    }

    // Document type → its table and the columns holding branch ids (two for a stock transfer or
    // an inventory request, which involve two branches; every other document has one). Names are
    // fixed strings from this map, never user input.
    private static readonly Dictionary<string, (string Table, string[] BranchColumns)> Documents =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Invoice"] = ("TblInvoiceMaster", ["BranchId"]),
            ["CustomerPayment"] = ("TblCustomerPaymentMaster", ["BranchId"]),
            ["GroupReceipt"] = ("TblGroupReceiptMaster", ["BranchId"]),
            ["CreditNote"] = ("TblCreditNoteMaster", ["BranchId"]),
            ["CustomerCreditRefund"] = ("TblCustomerCreditRefund", ["BranchId"]),
            ["PDCReceipt"] = ("TblPDCReceipt", ["BranchId"]),
            ["JournalVoucher"] = ("TblJournalVoucherMaster", ["BranchId"]),
            ["Bill"] = ("TblBillMaster", ["BranchId"]),
            ["VendorPayment"] = ("TblVendorPaymentMaster", ["BranchId"]),
            ["VendorCredit"] = ("TblVendorCreditMaster", ["BranchId"]),
            ["VendorCreditRefund"] = ("TblVendorCreditRefund", ["BranchId"]),
            ["PDCPayment"] = ("TblPDCPayment", ["BranchId"]),
            ["DeliveryNote"] = ("TblDeliveryNoteMaster", ["BranchId"]),
            ["Estimate"] = ("TblEstimateMaster", ["BranchId"]),
            ["GoodsReceipt"] = ("TblGoodsReceiptMaster", ["BranchId"]),
            ["PurchaseOrder"] = ("TblPurchaseOrderMaster", ["BranchId"]),
            ["SalesOrder"] = ("TblSalesOrderMaster", ["BranchId"]),
            ["StockTransfer"] = ("TblStockTransfer", ["SourceBranchId", "DestBranchId"]),
            ["InventoryAdjustment"] = ("TblInventoryAdjustment", ["BranchId"]),
            ["InventoryRequest"] = ("TblInventoryRequest", ["RequestingBranchId", "TargetBranchId"]),
            ["InventoryUsage"] = ("TblInventoryUsage", ["BranchId"]),
            ["BankDeposit"] = ("TblBankDeposit", ["BranchId"]),
            ["Expense"] = ("TblExpense", ["BranchId"]),
            ["FundTransfer"] = ("TblFundTransfer", ["BranchId"]),
            ["AssemblyRequest"] = ("TblAssemblyRequest", ["BranchId"]),
            ["BuildAssembly"] = ("TblBuildAssembly", ["BranchId"]),
        };

    /// <inheritdoc />
    public async Task<DocumentLocation?> LocateAsync(string docType, int id, int userId)
    {
        // The type lookup ignores case, so "invoice" finds the Invoice entry. A null docType
        // becomes empty and finds nothing.
        if (id <= 0 || userId <= 0 || !Documents.TryGetValue(docType ?? "", out var doc))
            return null;

        var accessible = await _branchAccess.GetAccessibleBranchIdsAsync(userId);
        // Returns null before opening a connection when the user can reach no branch.
        if (accessible.Count == 0)
            return null;

        // Each branch column becomes its own IN test, joined by OR, so a stock transfer is found
        // when either its source or its destination branch is accessible. Dapper expands
        // @BranchIds into one parameter per list item.
        var branchScope = string.Join(" OR ", doc.BranchColumns.Select(c => $"`{c}` IN @BranchIds"));

        using var cn = DapperConnection();
        // Table and column names come only from the map, while the id and branch ids go in as
        // parameters. When no row matches, the result is null.
        return await cn.QueryFirstOrDefaultAsync<DocumentLocation>(
            $"SELECT `VchDateTime`, `FullVchNo` FROM `{doc.Table}` WHERE `Id` = @Id AND ({branchScope});",
            new { Id = id, BranchIds = accessible });
    }
}
