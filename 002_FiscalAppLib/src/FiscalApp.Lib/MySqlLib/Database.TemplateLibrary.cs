/*
 * Builds the application's built-in print and email templates as HTML strings that hold {{Field}}
 * placeholders and {{#Details}} row blocks, and writes them into TblLibPrintTemplate and
 * TblLibEmailTemplate. BuiltInPrintTemplates yields one record per print template. Each record's
 * HTML is either a ready-made template string or the output of ItemDocument, which joins
 * DocumentHeader, a party block, an item table, a summary and signature lines.
 * BuiltInEmailTemplates wraps each message in EmailBody. SeedTemplateLibraryAsync walks both
 * lists, finds each built-in row by VchTypeId and Name, and either inserts the row or rewrites its
 * content when it differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.MySqlLib
{
    /// <summary>
    /// Database access layer for the fiscal application.
    /// </summary>
    public partial class Database : MySqlDb
    {
        // ------------------------------------------------------------------
        // Built-in print templates
        //
        // The document templates below are seeded into TblLibPrintTemplate (and the
        // email templates into TblLibEmailTemplate), so a fresh database has a working
        // template for Tax Invoice, Credit Note, both receipt kinds, Group Receipt,
        // Payment Voucher, Quotation, Sales Order, Delivery Note and Purchase Order.
        //
        // Placeholders use the {{Field}} form; {{#Details}}...{{/Details}} repeats its
        // block once per detail row.
        // ------------------------------------------------------------------

        /// <summary>A print template shipped with the application.</summary>
        private sealed record BuiltInPrintTemplate(
            int VchTypeId,
            string Name,
            string? Description,
            string Html,
            string PageSize);

        /// <summary>
        /// This is a lazy iterator, so ItemDocument runs only when the seeder reaches that entry,
        /// and again on every enumeration. SeedTemplateLibraryAsync finds rows by the pair
        /// (VchTypeId, Name), so that pair must be unique across these entries. Renaming an entry
        /// does not rename its row. The seeder inserts a new row beside the old one, and the old
        /// row is no longer refreshed.
        /// </summary>
        private static IEnumerable<BuiltInPrintTemplate> BuiltInPrintTemplates()
        {
            // ================================================================
            // Tax invoice
            // ================================================================

            yield return new BuiltInPrintTemplate(12, "Tax Invoice (bilingual)",
                "English / Arabic tax invoice in the ZATCA layout: title by the invoice's type, seller and buyer with VAT, CR and national address, VAT per line and the QR code.",
                DefaultTaxInvoiceTemplate, "A4");

            // Several entries share VchTypeId 12, and only Name tells their rows apart. The "A5"
            // value is stored in PageSize. Like the HTML, it is pushed to an existing row whenever
            // it differs.
            yield return new BuiltInPrintTemplate(12, "Simplified Tax Invoice (A5, bilingual)",
                "Compact A5 invoice for walk-in and retail customers, with the seller's and buyer's national address and the ZATCA QR code.",
                SimplifiedInvoiceTemplate, "A5");

            // The HTML comes from ModernInvoiceTemplate. An edit to that string reaches existing
            // databases on the next seed run without any change to this entry.
            yield return new BuiltInPrintTemplate(12, "Invoice (English, modern)",
                "English-only invoice with a coloured header and the seller's and buyer's national address; for customers outside the region.",
                ModernInvoiceTemplate, "A4");

            // The description is refreshed on existing rows as well, through the null-safe
            // comparison in the seeder. Rewording it here takes effect on the next run.
            yield return new BuiltInPrintTemplate(12, "ZATCA Tax Invoice (national address)",
                "KSA tax / simplified tax invoice with everything ZATCA asks for: seller and buyer names in English and Arabic, VAT and CR numbers, the full national address of both, supply date, VAT per line and the QR code.",
                ZatcaTaxInvoiceTemplate, "A4");

            // Adding another VchTypeId 12 entry with a new Name appends a separate row and leaves
            // the rows of these entries as they are.
            yield return new BuiltInPrintTemplate(12, "ZATCA Phase 2 Tax Invoice (bilingual)",
                "KSA Phase 2 e-invoice print: English / Arabic letterhead, title by the invoice's type next to the QR code, seller and buyer side by side with name, building no., street, district, city, country, postal code, additional no. and VAT number, VAT per line and a company footer.",
                ZatcaPhase2InvoiceTemplate, "A4");

            // The name "zatca-template2" is stored exactly as written and is part of the lookup
            // key. It must stay unchanged for this row to keep being refreshed.
            yield return new BuiltInPrintTemplate(12, "zatca-template2",
                "KSA tax / simplified tax invoice with a letterhead (logo between the English and Arabic company names), seller and buyer national address side by side, tax per line, amount in words in both languages, signatures, and a company footer at the bottom of every printed page. Fits at least 5 lines on one A4 page.",
                ZatcaTemplate2, "A4");

            // ================================================================
            // Sales return (credit note)
            // ================================================================

            yield return new BuiltInPrintTemplate(29, "Tax Credit Note (bilingual)",
                "English / Arabic credit note in the ZATCA layout: the original invoice and its date, the reason, the seller and buyer with VAT, CR and national address, and the QR code.",
                ItemDocument(
                    titleEn: "{{ZatcaTitle}}",
                    titleAr: "{{ZatcaTitleAr}}",
                    partyEn: "Customer",
                    partyAr: "العميل",
                    partyName: "{{CustomerName}}",
                    partyCode: "{{CustomerCode}}",
                    info: new[]
                    {
                            ("Credit note no.", "رقم الإشعار", "{{FullVchNo}}"),
                            ("Issue date", "تاريخ الإصدار", "{{IssueDateTime}}"),
                            ("Against invoice", "مقابل الفاتورة", "{{SourceInvoiceFullVchNo}}"),
                            ("Invoice date", "تاريخ الفاتورة", "{{SourceInvoiceDateText}}"),
                            ("Reason", "السبب", "{{Reason}}"),
                            ("Reference", "المرجع", "{{RefNumber}}"),
                    },
                    prices: true, qr: true,
                    signLeft: ("Received by", "المستلم"),
                    signRight: ("Authorised signature", "التوقيع"),
                    zatca: true),
                "A4");

            // The entry above is assembled by ItemDocument with zatca set. This one instead uses
            // the ready-made ZatcaCreditNoteTemplate string. Both are stored under VchTypeId 29
            // and are kept apart only by Name.
            yield return new BuiltInPrintTemplate(29, "ZATCA Credit Note (national address)",
                "KSA credit note / simplified credit note with the original invoice and its date, the reason, the seller's and buyer's VAT and CR numbers and full national address, VAT per line and the QR code.",
                ZatcaCreditNoteTemplate, "A4");

            // This is the third credit note entry under VchTypeId 29. Its HTML is the fixed
            // ZatcaPhase2CreditNoteTemplate string rather than an ItemDocument build.
            yield return new BuiltInPrintTemplate(29, "ZATCA Phase 2 Credit Note (bilingual)",
                "KSA Phase 2 credit note print in the same layout as the Phase 2 invoice, with the original invoice, its date and the reason for issuing.",
                ZatcaPhase2CreditNoteTemplate, "A4");

            // ================================================================
            // Quotation (11) · Sales order (35) · Delivery note (36) · Purchase order (3)
            // ================================================================

            yield return new BuiltInPrintTemplate(11, "Quotation (bilingual)",
                "English / Arabic quotation with prices, VAT and the validity date, and a space for the customer's acceptance.",
                ItemDocument(
                    titleEn: "QUOTATION",
                    titleAr: "عرض سعر",
                    partyEn: "Quotation for",
                    partyAr: "مقدم إلى",
                    partyName: "{{CustomerName}}",
                    partyCode: "{{CustomerCode}}",
                    info: new[]
                    {
                            ("Quotation no.", "رقم العرض", "<b>{{FullVchNo}}</b>"),
                            ("Date", "التاريخ", "{{VchDateTime}}"),
                            ("Valid until", "صالح حتى", "{{ExpiryDate}}"),
                            ("Reference", "المرجع", "{{RefNumber}}"),
                            ("Salesman", "المندوب", "{{SalesmanName}}"),
                    },
                    prices: true, qr: false,
                    signLeft: ("Accepted by the customer", "موافقة العميل"),
                    signRight: ("For the company", "عن الشركة")),
                "A4");

            // The ItemDocument shape is the same as the quotation's, with prices on and no QR
            // code. Only the titles, the third info row ({{ExpectedDeliveryDate}} instead of
            // {{ExpiryDate}}) and the signature captions differ.
            yield return new BuiltInPrintTemplate(35, "Sales Order (bilingual)",
                "English / Arabic order confirmation with prices, VAT and the expected delivery date.",
                ItemDocument(
                    titleEn: "SALES ORDER",
                    titleAr: "أمر بيع",
                    partyEn: "Customer",
                    partyAr: "العميل",
                    partyName: "{{CustomerName}}",
                    partyCode: "{{CustomerCode}}",
                    info: new[]
                    {
                            ("Order no.", "رقم الأمر", "<b>{{FullVchNo}}</b>"),
                            ("Date", "التاريخ", "{{VchDateTime}}"),
                            ("Expected delivery", "التسليم المتوقع", "{{ExpectedDeliveryDate}}"),
                            ("Reference", "المرجع", "{{RefNumber}}"),
                            ("Salesman", "المندوب", "{{SalesmanName}}"),
                    },
                    prices: true, qr: false,
                    signLeft: ("Confirmed by the customer", "تأكيد العميل"),
                    signRight: ("For the company", "عن الشركة")),
                "A4");

            // Setting prices to false switches ItemDocument to the five-column table with a
            // Description column. It also replaces the totals and amount-in-words block with just
            // the note, so no amount placeholder appears in this template.
            yield return new BuiltInPrintTemplate(36, "Delivery Note (bilingual)",
                "English / Arabic delivery note without prices, with the receiver's name, signature and date.",
                ItemDocument(
                    titleEn: "DELIVERY NOTE",
                    titleAr: "إذن تسليم",
                    partyEn: "Deliver to",
                    partyAr: "التسليم إلى",
                    partyName: "{{CustomerName}}",
                    partyCode: "{{CustomerCode}}",
                    info: new[]
                    {
                            ("Delivery note no.", "رقم الإذن", "<b>{{FullVchNo}}</b>"),
                            ("Date", "التاريخ", "{{VchDateTime}}"),
                            ("Warehouse", "المستودع", "{{WarehouseName}}"),
                            ("Reference", "المرجع", "{{RefNumber}}"),
                            ("Salesman", "المندوب", "{{SalesmanName}}"),
                    },
                    prices: false, qr: false,
                    signLeft: ("Received by (name, signature, date)", "المستلم (الاسم والتوقيع والتاريخ)"),
                    signRight: ("Delivered by", "المسلّم")),
                "A4");

            // For this supplier document, the party slot gets {{VendorName}} and {{VendorCode}}
            // instead of the customer placeholders. The last info row shows {{BranchName}} where
            // the sales documents show the salesman.
            yield return new BuiltInPrintTemplate(3, "Purchase Order (bilingual)",
                "English / Arabic purchase order with prices, VAT and the expected delivery date.",
                ItemDocument(
                    titleEn: "PURCHASE ORDER",
                    titleAr: "أمر شراء",
                    partyEn: "Supplier",
                    partyAr: "المورد",
                    partyName: "{{VendorName}}",
                    partyCode: "{{VendorCode}}",
                    info: new[]
                    {
                            ("PO no.", "رقم الأمر", "<b>{{FullVchNo}}</b>"),
                            ("Date", "التاريخ", "{{VchDateTime}}"),
                            ("Expected delivery", "التسليم المتوقع", "{{ExpectedDeliveryDate}}"),
                            ("Reference", "المرجع", "{{RefNumber}}"),
                            ("Branch", "الفرع", "{{BranchName}}"),
                    },
                    prices: true, qr: false,
                    signLeft: ("Prepared by", "أعده"),
                    signRight: ("Approved by", "اعتمده")),
                "A4");

            // ================================================================
            // Receipts
            // ================================================================

            yield return new BuiltInPrintTemplate(14, "Customer Payment Receipt",
                "English receipt listing the invoices the payment settles.",
                DefaultCustomerPaymentTemplate, "A4");

            // This is the second template for VchTypeId 14. Both receipt entries are seeded, and
            // each keeps its own row because the names differ.
            yield return new BuiltInPrintTemplate(14, "Payment Receipt (bilingual)",
                "English / Arabic receipt with the amount in words in both languages and the invoices it settles.",
                BilingualReceiptTemplate, "A4");

            // This is the only entry under VchTypeId 50. Its whole layout comes from
            // DefaultGroupReceiptTemplate.
            yield return new BuiltInPrintTemplate(50, "Group Receipt",
                "One receipt for several customers of a client group, with each customer's invoices and subtotal.",
                DefaultGroupReceiptTemplate, "A4");

            // ================================================================
            // Supplier payment voucher
            // ================================================================

            yield return new BuiltInPrintTemplate(7, "Payment Voucher (bilingual)",
                "English / Arabic payment voucher for supplier payments, with the amount in words.",
                PaymentVoucherTemplate, "A4");
        }

        /// <summary>Bilingual English/Arabic document header: company logo and details on the left,
        /// the titles in the middle, the Arabic company name and the optional QR code on the right.</summary>
        /// <param name="titleEn">The English document title, possibly an expression (e.g. <c>{{ZatcaTitle}}</c>).</param>
        /// <param name="titleAr">The Arabic document title, possibly an expression (e.g. <c>{{ZatcaTitleAr}}</c>).</param>
        private static string DocumentHeader(string titleEn, string titleAr, bool qr) => $$$"""
    <table style="width:100%; border-collapse:collapse;">
        <tr>
            <td style="width:42%; vertical-align:top;">
                <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:60px; max-width:180px;" />
                <div style="font-size:15px; font-weight:bold; margin-top:6px;">{{CompanyRegName}}</div>
                <div>{{NationalAddress}}</div>
                <div>VAT No. / الرقم الضريبي: <b>{{CompanyTaxNumber}}</b></div>
                <div>CR No. / السجل التجاري: {{CompanyRegNumber}}</div>
            </td>
            <td style="width:28%; text-align:center; vertical-align:top;">
                <div style="font-size:19px; font-weight:bold; color:#0f172a;">{{{titleEn}}}</div>
                <div style="font-size:17px; font-weight:bold; color:#0f172a;">{{{titleAr}}}</div>
            </td>
            <td style="width:30%; text-align:right; vertical-align:top; direction:rtl;">
                <div style="font-size:15px; font-weight:bold;">{{CompanyRegRegionalName}}</div>
                {{{(qr ? QrImage : "")}}}
            </td>
        </tr>
    </table>
""";

        /// <summary>
        /// Shared bilingual item-document layout (credit note, quotation, sales order, delivery note,
        /// purchase order): header, party and reference details (or the ZATCA info row and parties when
        /// <paramref name="zatca"/> is set), item lines, a summary block (without prices when
        /// <paramref name="prices"/> is false) and two signature lines.
        /// </summary>
        private static string ItemDocument(
            string titleEn, string titleAr,
            string partyEn, string partyAr, string partyName, string partyCode,
            (string En, string Ar, string Value)[] info,
            bool prices, bool qr,
            (string En, string Ar) signLeft, (string En, string Ar) signRight,
            bool zatca = false)
        {
            // Each info tuple becomes one two-cell row, with the label on the left as "English /
            // Arabic" and the value right-aligned. Values may contain markup such as <b>, which is
            // inserted as is. This single-brace interpolated string substitutes the tuple text, so
            // any {{Field}} inside a value stays a placeholder. An empty info array gives an empty
            // string. The result is placed only in the non-zatca party block.
            var infoRows = string.Join("\n", info.Select(i =>
                $"                    <tr><td style=\"padding:2px 0;\">{i.En} / {i.Ar}</td><td style=\"padding:2px 0; text-align:right;\">{i.Value}</td></tr>"));

            // ---- Line item table: header cells ----
            var headerCells = prices
                ? """
                <th style="padding:6px; text-align:left;">#</th>
                <th style="padding:6px; text-align:left;">Item / الصنف</th>
                <th style="padding:6px; text-align:right;">Qty / الكمية</th>
                <th style="padding:6px; text-align:left;">Unit / الوحدة</th>
                <th style="padding:6px; text-align:right;">Rate / السعر</th>
                <th style="padding:6px; text-align:right;">Discount / الخصم</th>
                <th style="padding:6px; text-align:right;">VAT / الضريبة</th>
                <th style="padding:6px; text-align:right;">Total / الإجمالي</th>
"""
                : """
                <th style="padding:6px; text-align:left;">#</th>
                <th style="padding:6px; text-align:left;">Item / الصنف</th>
                <th style="padding:6px; text-align:left;">Description / الوصف</th>
                <th style="padding:6px; text-align:right;">Qty / الكمية</th>
                <th style="padding:6px; text-align:left;">Unit / الوحدة</th>
""";

            // This is one row of the line table. It is emitted inside {{#Details}}, so it repeats
            // once per detail row. Its cell count must match headerCells: eight cells with prices,
            // five without. A column added to one branch needs the matching header in the same
            // branch. These plain raw literals are not interpolated, so the {{Field}} text passes
            // through unchanged.
            var rowCells = prices
                ? """
                <td style="padding:6px;">{{SlNo}}</td>
                <td style="padding:6px;">{{ItemName}}<div dir="rtl" style="text-align:left; color:#475569;">{{ItemRegionalName}}</div><div style="color:#64748b; font-size:10px;">{{ItemCode}} · {{TaxName}}</div></td>
                <td style="padding:6px; text-align:right;">{{Qty}}</td>
                <td style="padding:6px;">{{UnitCode}}</td>
                <td style="padding:6px; text-align:right;">{{Rate}}</td>
                <td style="padding:6px; text-align:right;">{{TotalDiscount}}</td>
                <td style="padding:6px; text-align:right;">{{LineTaxAmount}}</td>
                <td style="padding:6px; text-align:right;">{{LineAmountWithTax}}</td>
"""
                : """
                <td style="padding:6px;">{{SlNo}}</td>
                <td style="padding:6px;">{{ItemName}}<div style="color:#64748b; font-size:10px;">{{ItemCode}}</div></td>
                <td style="padding:6px;">{{Description}}</td>
                <td style="padding:6px; text-align:right;">{{Qty}}</td>
                <td style="padding:6px;">{{UnitCode}}</td>
""";

            // ---- Summary block (amount in words and note on the left, totals on the right) ----
            var amounts = prices ? """

    <table style="width:100%; border-collapse:collapse; margin-top:12px;">
        <tr>
            <td style="width:55%; vertical-align:top; padding-right:16px;">
                <div style="font-size:10px; text-transform:uppercase; color:#64748b;">Amount in words</div>
                <div style="font-weight:bold;">{{AmountInWords}}</div>
                <div style="font-weight:bold; direction:rtl; text-align:right; margin-top:4px;">{{AmountInWordsAr}}</div>
                <div style="font-size:10px; text-transform:uppercase; color:#64748b; margin-top:10px;">Note / ملاحظات</div>
                <div>{{Note}}</div>
            </td>
            <td style="vertical-align:top;">
                <table style="width:100%; border-collapse:collapse;">
                    <tr><td style="padding:4px;">Subtotal / المجموع</td><td style="padding:4px; text-align:right;">{{TotalAmount}}</td></tr>
                    <tr><td style="padding:4px;">Discount / الخصم</td><td style="padding:4px; text-align:right;">{{TotalDiscountAmount}}</td></tr>
                    <tr><td style="padding:4px;">Taxable amount / المبلغ الخاضع للضريبة</td><td style="padding:4px; text-align:right;">{{TotalTaxableAmount}}</td></tr>
                    <tr><td style="padding:4px;">VAT / ضريبة القيمة المضافة</td><td style="padding:4px; text-align:right;">{{TotalTaxAmount}}</td></tr>
                    <tr><td style="padding:4px;">Round off / التقريب</td><td style="padding:4px; text-align:right;">{{RoundOffAmount}}</td></tr>
                    <tr style="background:#0f172a; color:#ffffff; font-weight:bold;"><td style="padding:6px;">Total ({{CurrencyCode}}) / الإجمالي</td><td style="padding:6px; text-align:right;">{{TotalAmountWithTax}}</td></tr>
                </table>
            </td>
        </tr>
    </table>
""" : """

    <div style="margin-top:12px;">
        <div style="font-size:10px; text-transform:uppercase; color:#64748b;">Note / ملاحظات</div>
        <div>{{Note}}</div>
    </div>
""";

            // When zatca is set, each info tuple becomes a cell of one shared row through
            // ZatcaInfoCell, followed by the string ZatcaParties() returns. That branch does not
            // use partyEn, partyAr, partyName, partyCode or infoRows. Otherwise the party name and
            // code fill the left box and infoRows fill the right box. Both branches are single-$
            // raw strings, so {expr} is interpolated.
            var partyBlock = zatca ? $"""
    <table style="width:100%; border-collapse:collapse; margin-top:12px; border:1px solid #cbd5e1; background:#f8fafc;">
        <tr>
{string.Join("\n", info.Select(i => "            " + ZatcaInfoCell(i.En, i.Ar, i.Value)))}
        </tr>
    </table>
{ZatcaParties()}
"""
                : $"""
    <table style="width:100%; border-collapse:collapse; margin-top:16px;">
        <tr>
            <td style="width:50%; vertical-align:top; border:1px solid #cbd5e1; padding:8px;">
                <div style="font-size:10px; text-transform:uppercase; color:#64748b;">{partyEn} / {partyAr}</div>
                <div style="font-size:14px; font-weight:bold;">{partyName}</div>
                <div>Code / الرمز: {partyCode}</div>
            </td>
            <td style="width:50%; vertical-align:top; border:1px solid #cbd5e1; padding:8px;">
                <table style="width:100%; border-collapse:collapse;">
{infoRows}
                </table>
            </td>
        </tr>
    </table>
""";

            // The $$$ raw string makes {{{expr}}} the interpolation syntax. Two-brace text such as
            // {{#Details}}, {{/Details}} and {{SlNo}} therefore stays in the output for the
            // template engine. The order is fixed: header (with the QR code only when qr is true),
            // party block, item table, summary, signatures. For example, the delivery note call
            // (prices false, qr false) gives a header without QR, a five-column table and a
            // note-only summary.
            return $$$"""
<div style="font-family:Arial, Tahoma, sans-serif; font-size:12px; color:#1f2937; padding:24px;">
{{{DocumentHeader(titleEn, titleAr, qr)}}}
{{{partyBlock}}}

    <table style="width:100%; border-collapse:collapse; margin-top:16px;">
        <thead>
            <tr style="background:#0f172a; color:#ffffff;">
{{{headerCells}}}
            </tr>
        </thead>
        <tbody>
            {{#Details}}
            <tr style="border-bottom:1px solid #e2e8f0;">
{{{rowCells}}}
            </tr>
            {{/Details}}
        </tbody>
    </table>
{{{amounts}}}
    <table style="width:100%; margin-top:50px;">
        <tr>
            <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:220px; text-align:center; color:#64748b;">{{{signLeft.En}}} / {{{signLeft.Ar}}}</div></td>
            <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:220px; text-align:center; color:#64748b; margin-left:auto;">{{{signRight.En}}} / {{{signRight.Ar}}}</div></td>
        </tr>
    </table>
</div>
""";
        }

        /// <summary>An email template shipped with the application.</summary>
        private sealed record BuiltInEmailTemplate(int VchTypeId, string Name, string Subject, string Body);

        /// <summary>
        /// This list follows the same lazy pattern as the print list, and (VchTypeId, Name) is
        /// again the seeder's lookup key. Subject is stored as given, with its placeholders left in
        /// the text.
        /// </summary>
        private static IEnumerable<BuiltInEmailTemplate> BuiltInEmailTemplates()
        {
            // Customer documents
            yield return new BuiltInEmailTemplate(12, "Invoice (bilingual)",
                "Invoice {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{CustomerName}}",
                    "Please find attached invoice <b>{{FullVchNo}}</b> dated {{VchDateTime}} for <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b>, due on {{DueDate}}.",
                    "تجدون مرفقًا الفاتورة رقم <b>{{FullVchNo}}</b> بتاريخ {{VchDateTime}} بمبلغ <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b>، وتاريخ استحقاقها {{DueDate}}."));

            // EmailBody puts the party name into both greetings and places {{AdditionalMessage}}
            // between the greeting and the English paragraph. The English and Arabic texts go into
            // separate sections, so both should carry the same placeholders to say the same thing.
            yield return new BuiltInEmailTemplate(29, "Credit note (bilingual)",
                "Credit note {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{CustomerName}}",
                    "Please find attached credit note <b>{{FullVchNo}}</b> dated {{VchDateTime}} for <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b> against invoice {{SourceInvoiceFullVchNo}}.",
                    "تجدون مرفقًا الإشعار الدائن رقم <b>{{FullVchNo}}</b> بتاريخ {{VchDateTime}} بمبلغ <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b> مقابل الفاتورة {{SourceInvoiceFullVchNo}}."));

            // {{ExpiryDate}} is the same field that the quotation print template shows in its
            // "Valid until" row.
            yield return new BuiltInEmailTemplate(11, "Quotation (bilingual)",
                "Quotation {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{CustomerName}}",
                    "Thank you for your enquiry. Please find attached our quotation <b>{{FullVchNo}}</b> for <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b>, valid until {{ExpiryDate}}.",
                    "شكرًا لاستفساركم. تجدون مرفقًا عرض السعر رقم <b>{{FullVchNo}}</b> بمبلغ <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b>، وهو صالح حتى {{ExpiryDate}}."));

            // Unlike the invoice email, this one names no due date. It states only the order
            // number, its date and the total with tax.
            yield return new BuiltInEmailTemplate(35, "Sales order (bilingual)",
                "Order confirmation {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{CustomerName}}",
                    "Thank you for your order. Please find attached sales order <b>{{FullVchNo}}</b> dated {{VchDateTime}} for <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b>.",
                    "شكرًا لطلبكم. تجدون مرفقًا أمر البيع رقم <b>{{FullVchNo}}</b> بتاريخ {{VchDateTime}} بمبلغ <b>{{TotalAmountWithTax}} {{CurrencyCode}}</b>."));

            // The receipt email shows {{AmountReceived}} rather than {{TotalAmountWithTax}},
            // because a payment is reported by the amount received and not by a document total.
            yield return new BuiltInEmailTemplate(14, "Payment receipt (bilingual)",
                "Payment receipt {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{CustomerName}}",
                    "Thank you for your payment of <b>{{AmountReceived}} {{CurrencyCode}}</b> received on {{VchDateTime}}. Receipt <b>{{FullVchNo}}</b> is attached.",
                    "شكرًا لسدادكم مبلغ <b>{{AmountReceived}} {{CurrencyCode}}</b> المستلم بتاريخ {{VchDateTime}}. مرفق السند رقم <b>{{FullVchNo}}</b>."));

            // This refund email under VchTypeId 42 addresses the customer. The sum comes from
            // {{RefundAmount}}, and no {{CurrencyCode}} follows it.
            yield return new BuiltInEmailTemplate(42, "Credit refund (bilingual)",
                "Refund {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{CustomerName}}",
                    "We have refunded <b>{{RefundAmount}}</b> to you on {{VchDateTime}} (refund <b>{{FullVchNo}}</b>).",
                    "تم رد مبلغ <b>{{RefundAmount}}</b> إليكم بتاريخ {{VchDateTime}} (سند الرد رقم <b>{{FullVchNo}}</b>)."));

            // Supplier documents
            yield return new BuiltInEmailTemplate(3, "Purchase order (bilingual)",
                "Purchase order {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{VendorName}}",
                    "Please find attached purchase order <b>{{FullVchNo}}</b> dated {{VchDateTime}}. Please confirm the order and the delivery date ({{ExpectedDeliveryDate}}).",
                    "تجدون مرفقًا أمر الشراء رقم <b>{{FullVchNo}}</b> بتاريخ {{VchDateTime}}. نرجو تأكيد الطلب وموعد التسليم ({{ExpectedDeliveryDate}})."));

            // This supplier-side email passes {{VendorName}} as the party. The amount comes from
            // {{AmountPaid}}.
            yield return new BuiltInEmailTemplate(7, "Payment advice (bilingual)",
                "Payment advice {{FullVchNo}} from {{CompanyRegName}}",
                EmailBody("{{VendorName}}",
                    "We have made a payment of <b>{{AmountPaid}} {{CurrencyCode}}</b> on {{VchDateTime}}. The payment advice <b>{{FullVchNo}}</b> is attached.",
                    "قمنا بسداد مبلغ <b>{{AmountPaid}} {{CurrencyCode}}</b> بتاريخ {{VchDateTime}}. مرفق إشعار الدفع رقم <b>{{FullVchNo}}</b>."));

            // The subject has no "from {{CompanyRegName}}" part, unlike the other subjects in this
            // list. The body still ends with the company names through EmailBody.
            yield return new BuiltInEmailTemplate(41, "Refund received (bilingual)",
                "Refund received {{FullVchNo}}",
                EmailBody("{{VendorName}}",
                    "This confirms the refund of <b>{{RefundAmount}}</b> we received from you on {{VchDateTime}} (reference <b>{{FullVchNo}}</b>).",
                    "نؤكد استلام مبلغ الرد <b>{{RefundAmount}}</b> منكم بتاريخ {{VchDateTime}} (المرجع <b>{{FullVchNo}}</b>)."));
        }

        /// <summary>The standard email layout, one English and one Arabic paragraph.</summary>
        private static string EmailBody(string party, string english, string arabic) => $$$"""
<div style="font-family:Arial, Tahoma, sans-serif; font-size:14px; color:#1f2937; line-height:1.6;">
    <p>Dear {{{party}}},</p>
    {{AdditionalMessage}}
    <p>{{{english}}}</p>
    <p>If you have any questions, just reply to this email.</p>
    <p>Kind regards,<br />{{CompanyRegName}}</p>
    <hr style="border:0; border-top:1px solid #e5e7eb; margin:20px 0;" />
    <div dir="rtl" style="text-align:right;">
        <p>السادة {{{party}}} المحترمين،</p>
        <p>{{{arabic}}}</p>
        <p>لأي استفسار يرجى الرد على هذا البريد.</p>
        <p>مع خالص التحية،<br />{{CompanyRegRegionalName}}</p>
    </div>
</div>
""";

        /// <summary>
        /// Adds any missing built-in print and email templates. A built-in template that already exists
        /// has its description, HTML and page size (or its email subject and body) refreshed when they
        /// differ, so an update is picked up without deleting rows; custom templates are never touched.
        /// </summary>
        private async Task SeedTemplateLibraryAsync()
        {
            // Print templates: add missing ones and refresh existing built-in ones.
            foreach (var t in BuiltInPrintTemplates())
            {
                // The lookup is limited to IsBuiltIn = 1, so a custom template with the same
                // VchTypeId and Name is never matched or changed. Because of LIMIT 1, if duplicate
                // built-in rows exist, only the first one returned is refreshed. The anonymous
                // object supplies @VchTypeId and @Name.
                var id = await ExecuteScalarAsync<int?>(
                    "SELECT Id FROM TblLibPrintTemplate WHERE IsBuiltIn = 1 AND VchTypeId = @VchTypeId AND Name = @Name LIMIT 1;",
                    new { t.VchTypeId, t.Name });

                // A null id means no built-in row has this key yet. This happens on a fresh
                // database or after a new entry is added to the list.
                if (!id.HasValue)
                {
                    // The record itself supplies the parameters, so its Html property fills the
                    // HtmlContent column. Orientation is always written as 'Portrait', and
                    // IsBuiltIn is set to 1, which lets the lookup above find the row on later
                    // runs.
                    await ExecuteAsync(@"
INSERT INTO TblLibPrintTemplate (VchTypeId, Name, Description, HtmlContent, PageSize, Orientation, IsBuiltIn)
VALUES (@VchTypeId, @Name, @Description, @Html, @PageSize, 'Portrait', 1);", t);
                }
                else
                {
                    // The row is rewritten only when something differs, so a repeated run leaves
                    // unchanged rows alone. Description is a nullable string and is compared with
                    // MySQL's null-safe <=>. With a stored NULL and a new value 'x', NULL <> 'x'
                    // yields NULL and would not match, while NOT (NULL <=> 'x') is true. Name,
                    // VchTypeId and Orientation are never changed here.
                    await ExecuteAsync(@"
UPDATE TblLibPrintTemplate SET Description = @Description, HtmlContent = @Html, PageSize = @PageSize
WHERE Id = @Id AND (HtmlContent <> @Html OR PageSize <> @PageSize OR NOT (Description <=> @Description));",
                        new { Id = id, t.Description, t.Html, t.PageSize });
                }
            }

            // Email templates: add missing ones and refresh subject and body of existing built-in ones.
            foreach (var t in BuiltInEmailTemplates())
            {
                // This uses the same key and IsBuiltIn filter as the print lookup, against the
                // email table, so custom email templates are left untouched.
                var id = await ExecuteScalarAsync<int?>(
                    "SELECT Id FROM TblLibEmailTemplate WHERE IsBuiltIn = 1 AND VchTypeId = @VchTypeId AND Name = @Name LIMIT 1;",
                    new { t.VchTypeId, t.Name });

                // A null id means this (VchTypeId, Name) has no built-in email row yet, so one is
                // inserted.
                if (!id.HasValue)
                {
                    // The record supplies the parameters, so its Body property fills the BodyHtml
                    // column. IsBuiltIn is fixed at 1 so the lookup finds the row on later runs.
                    await ExecuteAsync(@"
INSERT INTO TblLibEmailTemplate (VchTypeId, Name, Subject, BodyHtml, IsBuiltIn) VALUES (@VchTypeId, @Name, @Subject, @Body, 1);", t);
                }
                else
                {
                    // Subject and Body are compared with plain <>, since the record declares both
                    // as non-nullable strings. The update runs only when either one differs from
                    // the stored text.
                    await ExecuteAsync(@"
UPDATE TblLibEmailTemplate SET Subject = @Subject, BodyHtml = @Body
WHERE Id = @Id AND (Subject <> @Subject OR BodyHtml <> @Body);", new { Id = id, t.Subject, t.Body });
                }
            }
        }
    }
}
