/*
 * Holds sales figures for a period or group and derives net sales, gross profit and margin from
 * them; Value picks one figure by measure name, so reports can choose what to rank or total by.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisFigures
    {
        public decimal Cancelled { get; set; }
        public int CancelledInvoices { get; set; }
        public decimal Cost { get; set; }
        public int Customers { get; set; }
        /// <summary>
        /// Gross profit is net sales less cost, so gross 1000, returns 100 and cost 600 give 900 -
        /// 600 = 300.
        /// </summary>
        public decimal GrossProfit => NetSales - Cost;
        public decimal GrossSales { get; set; }
        public int Invoices { get; set; }
        /// <summary>
        /// Returns zero when net sales are zero, which avoids a division by zero; otherwise it is
        /// rounded to two places, e.g. 300 / 900 * 100 = 33.33.
        /// </summary>
        public decimal MarginPercent => NetSales != 0 ? Math.Round(GrossProfit / NetSales * 100, 2) : 0;
        public decimal NetSales => GrossSales - Returns;
        public decimal Quantity { get; set; }
        public decimal Returns { get; set; }

        // The figure a report measures by (its property name); net sales unless another is asked for.
        public decimal Value(string measure) => (measure ?? "").ToLowerInvariant() switch
        {
            "grosssales" => GrossSales,
            "returns" => Returns,
            "cost" => Cost,
            "grossprofit" => GrossProfit,
            "marginpercent" => MarginPercent,
            "quantity" => Quantity,
            "invoices" => Invoices,
            "customers" => Customers,
            "cancelled" => Cancelled,
            "cancelledinvoices" => CancelledInvoices,
            _ => NetSales
        };
    }
}
