using System;
using System.Collections.Generic;
using System.Linq;

namespace FiscalApp.Lib.Helpers;

/// <summary>Layered stock value for FIFO replay: a base layer (opening balance) followed by receipt
/// layers each consumed oldest-first. The ordered layers ARE the replayed cost ledger.</summary>
public sealed class FifoLayerBook
{
    private sealed class Layer
    {
        public decimal Qty;
        public decimal Cost;   // cost per base unit
        public string Key;     // ledger identity (see LayerKey) — what returns close against
        public CostLedgerRow Source; // the receipt CostLedgerRow this layer was created from (null for opening)
    }

    private readonly List<Layer> _layers = new List<Layer>();
    private decimal _shortQty;

    public decimal LayerQty => _layers.Sum(l => l.Qty);

    /// <summary>Quantity issued beyond the layers (oversell) — repaid by the next receipts.</summary>
    public decimal ShortQty => _shortQty;

    /// <summary>Remaining receipt layers oldest-first: (qty, per-base-unit cost, source row).</summary>
    public IReadOnlyList<(decimal Qty, decimal Cost, CostLedgerRow Source)> RemainingLayers =>
        _layers.Select(l => (l.Qty, l.Cost, l.Source)).ToList();

    public static FifoLayerBook Opening(decimal qty, decimal value)
    {
        var b = new FifoLayerBook();
        if (qty > 0) b.Add(qty, value > 0 ? value / qty : 0m);
        else if (qty < 0) b._shortQty = -qty;
        return b;
    }

    /// <summary>A stock-in entry (receipt, return-in, adjustment gain):
    /// first repays any shortage from a prior oversell, the remainder becomes a new cost layer.</summary>
    public void Add(decimal qty, decimal cost, string key = null, CostLedgerRow source = null)
    {
        if (qty <= 0) return;
        var repay = Math.Min(_shortQty, qty);
        _shortQty -= repay;
        qty -= repay;
        if (qty > 0) _layers.Add(new Layer { Qty = qty, Cost = cost, Key = key, Source = source });
    }

    /// <summary>A stock-out entry (sale, issue, purchase return, adjustment loss): an entry with a
    /// source key first closes against the layers carrying that key;
    /// anything left over is consumed from the remaining layers FIFO;
    /// any remainder beyond stock is issued at the shortfall cost WITHOUT creating a false layer.</summary>
    public decimal Issue(decimal qty, decimal shortfallCost, string sourceKey = null)
    {
        if (qty <= 0) return 0m;
        decimal val = 0m;
        if (sourceKey != null)
            foreach (var l in _layers.Where(l => l.Key == sourceKey))
                val += Take(l, ref qty);
        foreach (var l in _layers)
        {
            if (qty <= 0) break;
            val += Take(l, ref qty);
        }
        _layers.RemoveAll(l => l.Qty <= 0);
        if (qty > 0) { _shortQty += qty; val += qty * shortfallCost; }
        return val;
    }

    private static decimal Take(Layer layer, ref decimal qty)
    {
        if (qty <= 0 || layer.Qty <= 0) return 0m;
        decimal take = Math.Min(layer.Qty, qty);
        layer.Qty -= take;
        qty -= take;
        return take * layer.Cost;
    }

    /// <summary>Ledger identity of a movement: <c>{refType}|d{refDtlId}</c> for a detail row,
    /// else <c>{refType}|t{refTrId}</c>.</summary>
    public static string LayerKey(string refType, int refTrId, int? refDtlId)
        => refDtlId == null ? $"{refType}|t{refTrId}" : $"{refType}|d{refDtlId}";
}
