/*
 * Checks that a client group keeps a single currency once a set of clients is saved. Stored group
 * members outside the set are combined with the incoming values, and a mix of currencies produces
 * a readable message. EnsureAsync turns that message into an exception.
 */
using System.Data;
using Dapper;

namespace FiscalApp.Lib.Helpers;

// All clients within one client group must share one currency.
public static class ClientGroupCurrencyRule
{
    // The violation message, or null when the set is fine.
    public static async Task<string?> CheckAsync(
        IDbConnection cn, int groupId, IReadOnlyCollection<(int ClientId, string? Name, int CurrencyId)> incoming,
        IDbTransaction? transaction = null)
    {
        if (groupId <= 0 || incoming.Count == 0)
            return null; // no group, nothing to compare

        // New clients (Id 0 or less) have no stored row to exclude. DefaultIfEmpty keeps the NOT
        // IN list non-empty when every incoming client is new.
        var incomingIds = incoming.Select(c => c.ClientId).Where(id => id > 0).DefaultIfEmpty(0).ToList();

        // Existing group members that aren't part of this set.
        var siblings = (await cn.QueryAsync<(int ClientId, string? ClientName, int CurrencyId)>(@"
SELECT c.`Id` AS ClientId, c.`ClientName`, c.`CurrencyId`
FROM `TblClient` c
WHERE c.`ClientGroupId` = @GroupId AND c.`Id` NOT IN @Ids;",
            new { GroupId = groupId, Ids = incomingIds }, transaction)).ToList();

        // Incoming values replace the stored rows for the same clients, so a currency change that
        // is being saved is what gets checked.
        var all = siblings.Concat(incoming).ToList();
        var distinctCurrencies = all.Select(c => c.CurrencyId).Distinct().ToList();
        if (distinctCurrencies.Count <= 1)
            return null;

        var codes = (await cn.QueryAsync<(int Id, string Code)>(
            "SELECT `Id`, `Code` FROM `TblCurrency` WHERE `Id` IN @Ids;", new { Ids = distinctCurrencies }, transaction))
            .ToDictionary(c => c.Id, c => c.Code);
        var groupName = await cn.ExecuteScalarAsync<string>(
            "SELECT `Name` FROM `TblClientGroup` WHERE `Id` = @Id;", new { Id = groupId }, transaction);

        // Lists clients grouped by currency, e.g. 'USD: A, B; EUR: C'. A currency missing from
        // TblCurrency shows as '#' plus its Id.
        var breakdown = string.Join("; ", all
            .GroupBy(c => c.CurrencyId)
            .Select(g => (codes.TryGetValue(g.Key, out var code) ? code : $"#{g.Key}") + ": " + Names(g)));

        return $"All clients in client group '{groupName}' must use the same currency. This would mix {breakdown}.";
    }

    // Throws when the set would mix currencies.
    public static async Task EnsureAsync(
        IDbConnection cn, int groupId, IReadOnlyCollection<(int ClientId, string? Name, int CurrencyId)> incoming,
        IDbTransaction? transaction = null)
    {
        var violation = await CheckAsync(cn, groupId, incoming, transaction);
        if (violation != null)
            throw new InvalidOperationException(violation);
    }

    internal static string Names(IEnumerable<(int ClientId, string? ClientName, int CurrencyId)> clients)
    {
        // Unnamed clients show as '#' plus their Id and duplicate names collapse. Past three names
        // the rest are only counted, e.g. five names give 'A, B, C and 2 more'.
        var names = clients.Select(c => c.ClientName ?? $"#{c.ClientId}").Distinct().ToList();
        return string.Join(", ", names.Take(3)) + (names.Count > 3 ? $" and {names.Count - 3} more" : "");
    }
}
