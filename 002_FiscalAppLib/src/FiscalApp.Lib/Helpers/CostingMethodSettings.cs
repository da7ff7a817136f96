using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Models;

namespace FiscalApp.Lib.Helpers;

/// <summary>Costing-method configuration resolved per item: the item, else the company
/// preference; each method may be gated by the date it applies from.</summary>
public sealed class CostingMethodSettings
{
    private CostingMethod _companyMethod = CostingMethod.MovingAverage;
    private DateTime? _companyFrom;
    private bool _companyLoaded;
    private readonly Dictionary<int, (int? Method, DateTime? From)> _items = new Dictionary<int, (int?, DateTime?)>();

    /// <summary>Loads the company preference and every item's own method up-front, so
    /// replay-time lookups never have to become an await inside a lazy query enumeration.</summary>
    public static async Task<CostingMethodSettings> LoadAllAsync(IDbConnection cn, IDbTransaction transaction)
    {
        var s = new CostingMethodSettings();
        await s.LoadCompanyAsync(cn, transaction);
        foreach (var it in await cn.QueryAsync<(int ItemId, int? Method, DateTime? From)>(
            "SELECT `ItemId`, `CostingMethod`, `CostingMethodFrom` FROM `TblItem`;", transaction: transaction))
            s._items[it.ItemId] = (it.Method, it.From);
        return s;
    }

    /// <summary>Folds one item's own method (if unknown) into the cache. One query per item;
    /// <see cref="LoadAllAsync"/> primes all.</summary>
    public async Task EnsureItemAsync(IDbConnection cn, IDbTransaction transaction, int itemId)
    {
        if (!_companyLoaded) await LoadCompanyAsync(cn, transaction);
        if (_items.ContainsKey(itemId)) return;
        var it = await cn.QuerySingleOrDefaultAsync<(int? Method, DateTime? From)>(
            "SELECT `CostingMethod`, `CostingMethodFrom` FROM `TblItem` WHERE `ItemId` = @ItemId;",
            new { ItemId = itemId }, transaction);
        _items[itemId] = it;
    }

    private async Task LoadCompanyAsync(IDbConnection cn, IDbTransaction transaction)
    {
        var pref = await cn.QuerySingleOrDefaultAsync<(int CostingMethod, DateTime? CostingMethodFrom)>(
            "SELECT `CostingMethod`, `CostingMethodFrom` FROM `TblPreference` WHERE `Id` = 1;", transaction: transaction);
        _companyMethod = Enum.IsDefined(typeof(CostingMethod), pref.CostingMethod)
            ? (CostingMethod)pref.CostingMethod : CostingMethod.MovingAverage;
        _companyFrom = pref.CostingMethodFrom;
        _companyLoaded = true;
    }

    /// <summary>Effective method for an item + its switch gate (null = no gate).</summary>
    public (CostingMethod Method, DateTime? From) For(int itemId)
    {
        _items.TryGetValue(itemId, out var it);
        if (it.Method != null && Enum.IsDefined(typeof(CostingMethod), it.Method.Value))
            return ((CostingMethod)it.Method.Value, it.From);                      // item: its own (+gate)
        return (_companyMethod, it.From != null && (_companyFrom == null || it.From > _companyFrom)
            ? it.From : _companyFrom);                                             // company method, later of the two gates
    }

    public bool IsFifo(int itemId, DateTime tranDate)
    {
        var (m, from) = For(itemId);
        return m == CostingMethod.Fifo && (from == null || tranDate.Date >= from.Value.Date);
    }
}
