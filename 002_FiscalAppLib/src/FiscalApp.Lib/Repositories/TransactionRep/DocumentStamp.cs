using System.Net;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    // Stamps a rendered document: a banner with a title and the reason at the top, and a large
    // diagonal badge across the page. The marker is the stamp's class name, so a document is
    // stamped once however often it passes through.
    public static class DocumentStamp
    {
        public static string Apply(string html, string marker, string title, string reason, string badge)
        {
            html ??= "";
            if (html.Contains(marker, StringComparison.Ordinal))
                return html;

            string stamp = $@"<style>
.{marker}-banner {{ border: 2px solid #dc2626; color: #dc2626; background: #fef2f2; padding: 8px 12px; margin: 0 0 12px 0; font-family: Arial, Tahoma, sans-serif; }}
.{marker}-banner b {{ display: block; font-size: 15px; }}
.{marker}-badge {{ position: fixed; top: 40%; left: 0; right: 0; text-align: center; transform: rotate(-30deg); font-size: 72px; font-weight: bold; color: rgba(220, 38, 38, 0.18); pointer-events: none; z-index: 1000; font-family: Arial, Tahoma, sans-serif; }}
</style>
<div class=""{marker} {marker}-banner""><b>{WebUtility.HtmlEncode(title)}</b>{WebUtility.HtmlEncode(reason)}</div>
<div class=""{marker}-badge"">{WebUtility.HtmlEncode(badge)}</div>";

            // Right after the opening body tag when the document has one, otherwise in front.
            var body = Regex.Match(html, @"<body[^>]*>", RegexOptions.IgnoreCase);
            return body.Success ? html.Insert(body.Index + body.Length, stamp) : stamp + html;
        }
    }
}
