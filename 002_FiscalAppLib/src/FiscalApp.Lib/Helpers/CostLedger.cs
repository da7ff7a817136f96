/*
 * A plain row for one cost-ledger movement: an item's base quantity and optional unit cost at a
 * warehouse and batch, with its source document's type, ids, number and date.
 */
using System;
using Dapper;

namespace FiscalApp.Lib.Helpers;

public sealed class CostLedgerRow
{
    public long Id { get; set; }
    public int ItemId { get; set; }
    public int WarehouseId { get; set; }
    public string? BatchNumber { get; set; }
    public int Flow { get; set; }
    public string RefType { get; set; } = "";
    public int RefTrId { get; set; }
    public int? RefDtlId { get; set; }
    public string? DocumentNo { get; set; }
    public decimal BaseQty { get; set; }
    public decimal? UnitCost { get; set; }
    public DateTime TranDate { get; set; }
}
