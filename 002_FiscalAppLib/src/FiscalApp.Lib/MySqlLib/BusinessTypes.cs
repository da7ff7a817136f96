using System;
using System.Collections.Generic;

namespace FiscalApp.Lib.MySqlLib
{
    /// <summary>The business types a company starts from; each has its own built-in chart of accounts.</summary>
    internal static class BusinessTypes
    {
        private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["trading"] = "Trading",
            ["restaurant"] = "Restaurant",
            ["services"] = "Services",
            ["contracting"] = "Contracting",
            ["manufacturing"] = "Manufacturing"
        };

        /// <summary>The display name of a business type key; an unknown key is shown as it is.</summary>
        internal static string NameOf(string key) => Names.TryGetValue(key ?? "", out string name) ? name : key;
    }
}
