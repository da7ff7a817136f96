using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Services;

/// <summary>
/// Fills a print or email template with a document. {{Field}} takes the document's property of that
/// name, else what the document holds for it under another name (DocumentValue), then the company's;
/// {{#Details}}...{{/Details}} repeats its block once per row of the list, with {{SlNo}} the row's
/// number; {{AmountInWords}} / {{AmountInWordsAr}} spell out the total in the document's currency
/// ({{AmountInWords:NetPay}} another amount). A placeholder with no value is left
/// empty. Values go in as they are: builders that pass typed text encode it first. An attachment is a
/// file of its own, so it comes back as a whole HTML page.
/// </summary>
public static class TemplateRenderer
{
    private static readonly Regex Section = new(@"\{\{#(\w+)\}\}(.*?)\{\{/\1\}\}", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Field = new(@"\{\{\s*([\w.]+)(?:\s*:\s*([\w.]+))?\s*\}\}", RegexOptions.Compiled);

    public static string Render(string template, object model, object? company, bool isAttachment)
    {
        if (string.IsNullOrEmpty(template))
            return template ?? "";

        var html = Section.Replace(template, s =>
        {
            if ((Value(model, s.Groups[1].Value) ?? DocumentValue(model, s.Groups[1].Value)) is not IEnumerable rows || rows is string)
                return "";
            var sb = new StringBuilder();
            int slNo = 0;
            foreach (var row in rows)
                sb.Append(Fill(s.Groups[2].Value, row, ++slNo, model, company));
            return sb.ToString();
        });
        html = Fill(html, null, 0, model, company);

        return isAttachment && !html.Contains("<html", StringComparison.OrdinalIgnoreCase)
            ? $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head>\n<body>{html}</body></html>"
            : html;
    }

    private static string Fill(string text, object? row, int slNo, object model, object? company) =>
        Field.Replace(text, f =>
        {
            string name = f.Groups[1].Value;
            string? argument = f.Groups[2].Success ? f.Groups[2].Value : null;
            if (row != null && name == "SlNo")
                return slNo.ToString(CultureInfo.InvariantCulture);
            if (argument == null && (row != null && TryValue(row, name, out var value) || TryValue(model, name, out value)))
                return Format(value);
            if (name is "AmountInWords" or "AmountInWordsAr")
                return InWords(model, argument, name == "AmountInWordsAr");
            return Format((row != null ? DocumentValue(row, name) : null) ?? DocumentValue(model, name) ?? CompanyValue(company, name));
        });

    // The fields the default templates read that a document holds under another name, or builds from its own:
    // the title by its type, the issue date and time, the credit note's source invoice date, the receipt's payer and lines.
    private static object? DocumentValue(object source, string name) => name switch
    {
        "ZatcaTitle" => source switch
        {
            CreditNoteMaster => "CREDIT NOTE",
            InvoiceMaster { EInvoiceType: eInvoiceType.Simplified } => "SIMPLIFIED TAX INVOICE",
            InvoiceMaster => "TAX INVOICE",
            _ => null
        },
        "ZatcaTitleAr" => source switch
        {
            CreditNoteMaster => "إشعار دائن",
            InvoiceMaster { EInvoiceType: eInvoiceType.Simplified } => "فاتورة ضريبية مبسطة",
            InvoiceMaster => "فاتورة ضريبية",
            _ => null
        },
        "IssueDateTime" => Value(source, "VchDateTime") is DateTime issued ? issued.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : null,
        "SourceInvoiceDateText" => (source as CreditNoteMaster)?.SourceInvoiceDate,
        "ReceivedFrom" => (source as CustomerPaymentMaster)?.CustomerName,
        "Details" => (source as CustomerPaymentMaster)?.Allocations,
        "PaidAmount" => (source as CustomerPaymentDetail)?.PayAmount,
        _ => null
    };

    // Spells out the named amount (by default the document's total) in the document's currency.
    private static string InWords(object model, string? amountField, bool arabic)
    {
        var amount = amountField != null
            ? Value(model, amountField)
            : Value(model, "TotalAmountWithTax") ?? Value(model, "AmountReceived") ?? Value(model, "AmountPaid") ?? Value(model, "RefundAmount");
        if (amount == null)
            return "";
        var currency = Value(model, "CurrencyCode") as string ?? "";
        var total = Convert.ToDecimal(amount, CultureInfo.InvariantCulture);
        return arabic ? AmountInWords.ToArabic(total, currency) : AmountInWords.ToEnglish(total, currency);
    }

    // The company's own fields, plus the ones the templates build from them.
    private static object? CompanyValue(object? company, string name)
    {
        if (company is not TenantCompany c)
            return Value(company, name);
        return name switch
        {
            "CompanyName" => c.Name,
            "CompanyTaxNumber" => c.CompanyVatRegNumber,
            "CompanyLogoBase64" => c.LogoImage is { Length: > 0 } ? Convert.ToBase64String(c.LogoImage) : "",
            "CountryName" => c.country?.Name,
            "CompanyAddress" => string.Join(", ", new[] { c.BuildingNo, c.StreetName, c.District, c.CityName, c.PostalCode }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())),
            "NationalAddress" => NationalAddressText.Join(c.BuildingNo, c.StreetName, c.District, c.CityName,
                c.PostalCode, c.AdditionalNo, c.country?.Name),
            _ => Value(c, name)
        };
    }

    private static object? Value(object? source, string path) => TryValue(source, path, out var value) ? value : null;

    // A property by name (dotted for a nested one), or a dictionary entry; false when there is no such field.
    private static bool TryValue(object? source, string path, out object? value)
    {
        value = source;
        foreach (var part in path.Split('.'))
        {
            if (value == null)
                return false;
            if (value is IDictionary<string, object?> dictionary)
            {
                if (!dictionary.TryGetValue(part, out value))
                    return false;
                continue;
            }
            var property = value.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || property.GetIndexParameters().Length > 0)
            {
                value = null;
                return false;
            }
            value = property.GetValue(value);
        }
        return true;
    }

    private static string Format(object? value) => value switch
    {
        null => "",
        string s => s,
        DateTime d => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
        decimal m => m.ToString("N2", CultureInfo.InvariantCulture),
        double n => n.ToString("N2", CultureInfo.InvariantCulture),
        float n => n.ToString("N2", CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToBase64String(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
}
