/*
 * Stores data-protection key XML in a MySQL table: each stored element becomes a string row, and
 * reading parses every row back into XML. Each call opens its own connection using the string
 * secured once in the constructor.
 */
using Dapper;
using FiscalApp.Lib.MySqlLib;
using Microsoft.AspNetCore.DataProtection.Repositories;
using MySqlConnector;
using System.Xml.Linq;

namespace FiscalApp.Lib.Repositories.CompanyRep;

/// <summary>
/// Stores data-protection keys in the `TblDataProtectionKeys` table.
/// </summary>
public class MySqlXmlRepository : IXmlRepository
{
    private readonly string _connectionString;

    public MySqlXmlRepository(string connectionString)
    {
        _connectionString = DbConnectionSecurity.Secure(connectionString);
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        using var connection = new MySqlConnection(_connectionString);
        // No ORDER BY, so rows come back in no set order; one malformed row makes XElement.Parse
        // throw and fails the whole read.
        return connection.Query<string>("SELECT XmlData FROM TblDataProtectionKeys;")
            .Select(XElement.Parse)
            .ToList();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        using var connection = new MySqlConnection(_connectionString);
        // Each call inserts a new row; FriendlyName is written but never read back.
        connection.Execute(
            "INSERT INTO TblDataProtectionKeys (FriendlyName, XmlData) VALUES (@FriendlyName, @XmlData);",
            new { FriendlyName = friendlyName, XmlData = element.ToString() });
    }
}
