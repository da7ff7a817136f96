using MySqlConnector;
using Dapper;
using System;
using System.Data;
using System.Linq;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MasterModels;
using BCrypt.Net;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Buffers.Text;
using System.Text.Json.Serialization;
using FiscalApp.Models;
using FiscalApp.Models.AdminModels;
using Microsoft.Extensions.Logging;


namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database
    {
        #region Set Up Local Table Data
        // ISO → Default chart-of-accounts template code
        internal static string? CountryFromCode(string? code, int? id) => code?.Trim().ToUpperInvariant() switch
        {
            "SA" or "SAU" or "KSA" => "SA",
            "AE" or "ARE" or "UAE" => "AE",
            _ => id switch { 682 => "SA", 784 => "AE", _ => null }
        };
        /// <summary>
        /// Non-digits are stripped first, so "300 1234 5678 9003" becomes 300123456789003 and maps
        /// to SA; null, or any digit count other than 15, gives null.
        /// </summary>
        internal static string? CountryFromVatNumber(string? vat)
        {
            // Saudi TRN is 15 digits; UAE TRN is also 15 digits with different patterns:
            // SA: starts/ends with "3", e.g. 300123456789003
            // AE: starts with "100", e.g. 100123456789000
            var n = new string((vat ?? "").Where(char.IsDigit).ToArray());
            if (n.Length != 15) return null;
            if (n[0] == '3' && n[14] == '3') return "SA";
            // Ordinal comparison, so the current culture never affects the match.
            if (n.StartsWith("100", StringComparison.Ordinal)) return "AE";
            return null;
        }
        // Standard VAT rate (percent) of the countries above.
        internal static readonly IReadOnlyDictionary<string, decimal> StandardVatRates = new Dictionary<string, decimal>
        {
            ["SA"] = 15m,
            ["AE"] = 5m
        };
        // SQL block that queues a cost recalculation for an item when later stock movements exist.
        internal static string DirtyTables(string itemId, string fromDate) =>
            $"\r\n        IF EXISTS (SELECT 1 FROM `TblStockLedger` s WHERE s.`ItemId` = {itemId} AND s.`TranDate` > {fromDate}) THEN\r\n" +
            $"            INSERT INTO `TblCostAdjustmentQueue` (`ItemId`, `FromDate`) VALUES ({itemId}, DATE({fromDate}))\r\n" +
            "            ON DUPLICATE KEY UPDATE `FromDate` = LEAST(`FromDate`, VALUES(`FromDate`)), `QueuedAt` = UTC_TIMESTAMP();\r\n" +
            "        END IF;";
        /// <summary>
        /// Locked and Description default to false and null when an entry leaves them out.
        /// </summary>
        private sealed record DefaultAccount(string No, string? Group, int Type, string Name, string Arabic,
                                     bool Locked = false, string? Description = null)
        {
            /// <summary>
            /// A null Group is the only thing that marks a group account.
            /// </summary>
            public bool IsGroup => Group is null;
        }

        #endregion Set Up Local Table Data
    }
}
