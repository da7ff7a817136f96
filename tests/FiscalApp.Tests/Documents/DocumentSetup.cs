using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;

namespace FiscalApp.Tests.Documents
{
    // The posted document the attachment, locator and audit tests start from, and the branches the owner works in.
    public static class DocumentSetup
    {
        /// <summary>
        /// One list shared by every test; adding to it would widen what each test may reach.
        /// </summary>
        public static readonly List<int> Branches = new() { 1 };

        public static async Task<InvoiceMaster> InvoiceAsync(TenantContext ctx, string code, int? customerId = null)
        {
            var item = await StockSetup.NewItemAsync(ctx, code);
            // 10 units received at 12 give the item stock for the invoice.
            await StockSetup.ReceiveAsync(ctx, item, 10, 12);
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId ?? await StockSetup.CustomerAsync(ctx), item);
            // Re-read so the stored voucher number and date come back.
            return (await StockSetup.Invoices(ctx).GetByIdAsync(invoice.Id))!;
        }
    }
}
