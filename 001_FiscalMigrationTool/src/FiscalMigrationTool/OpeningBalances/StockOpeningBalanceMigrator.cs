using System;
using System.Collections.Generic;
using System.Linq;
using FiscalApp.Models;

namespace FiscalMigrationTool.OpeningBalances
{
    /// <summary>One ItemBranchStock line from the old app (an item × branch quantity and cost).</summary>
    public class StockBalance
    {
        public int OldBranchId { get; set; }
        public string OldBranch { get; set; } = "";
        public int OldItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public decimal Qty { get; set; }
        /// <summary>Old IssueRate per base unit, net of the old VAT.</summary>
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Rounded to 2 places after multiplying: Qty 2.5 at UnitCost 10.123 gives 25.3075, shown
        /// as 25.31.
        /// </summary>
        public decimal Value => Math.Round(Qty * UnitCost, 2);

        public int? NewItemId { get; set; }
        public int NewBaseUnitId { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public string? Problem { get; set; }
    }

    /// <summary>Old branch → new warehouse.</summary>
    public class StockBranch
    {
        public int OldBranchId { get; set; }
        public string OldBranch { get; set; } = "";
        public int? WarehouseId { get; set; }
        public string? Warehouse { get; set; }
        /// <summary>The branch stock is posted against — the warehouse's own branch.</summary>
        public int WarehouseBranchId { get; set; }
    }

    /// <summary>The stock balances read from both sides, for the operator to review.</summary>
    public class StockSnapshot
    {
        public DateTime ClosingDate { get; init; }
        public int? EquityAccountId { get; set; }
        public string? EquityAccount { get; set; }
        public decimal? OldStockAccountBalance { get; set; }
        public string? OldStockAccount { get; set; }

        /// <summary>
        /// Worked out on each read, so a Problem set or cleared after loading changes which rows
        /// are ready.
        /// </summary>
        public IEnumerable<StockBalance> Ready => Rows.Where(r => r.Problem is null);

        /// <summary>
        /// Rows with a Problem stay here for review but are left out of Ready.
        /// </summary>
        public List<StockBalance> Rows { get; } = new List<StockBalance>();
        public List<StockBranch> Branches { get; } = new List<StockBranch>();
        public List<(int Id, string Number, DateTime Date, string Warehouse)> ExistingAdjustments { get; }
            = new List<(int Id, string Number, DateTime Date, string Warehouse)>();
    }
}
