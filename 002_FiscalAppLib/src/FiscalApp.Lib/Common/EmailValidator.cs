using System;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Common
{
    /// <summary>
    /// Shared email-address check.
    /// </summary>
    public static class EmailValidator
    {
        // Compiled once and reused; the timeout bounds slow matches.
        private static readonly Regex EmailRegex = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Null, empty or whitespace-only input is rejected before the regex runs, so IsMatch never
        /// receives null.
        /// </summary>
        public static bool IsValidEmail(string? email) => 
            !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email);
    }
}
