/*
 * Holds the HTML print layouts for customer and group receipts, a payslip, payment vouchers,
 * simplified and modern invoices, and bilingual English/Arabic ZATCA tax invoices and credit
 * notes. Each layout is a string of {{Name}} placeholders plus a {{#Details}}…{{/Details}} block
 * for repeated rows, ready for a renderer to fill. Most layouts are fixed raw-string constants.
 * Four ZATCA documents are instead assembled once, in static field initializers, by ZatcaDocument
 * or ZatcaPhase2Document. Those builders stitch a header, an info row from ZatcaInfoCell, the
 * seller/buyer table from ZatcaParties and the shared ZatcaLines and ZatcaTotals blocks. They use
 * $$$ raw strings, so {{{expr}}} is C# code while {{Name}} stays literal placeholder text in the
 * output.
 */
using System.Text.Json;
using Dapper;
using FiscalApp.Models;
using MySqlConnector;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        /// <summary>
        /// Single-payment receipt with a header (voucher number, date and branch) and the payer and
        /// deposit details. Below that comes one table row per invoice the payment settles, then a
        /// totals block. The lines between {{#Details}} and {{/Details}} form the repeated row.
        /// {{CustomerHeaderRow}} sits inside that block where a whole table row fits, so its value
        /// must be row markup or empty. {{WriteOffAmount}} occurs both inside the Details block and
        /// in the totals table below it. The closing quotes stand at column 0, so the raw string
        /// keeps every line's indentation exactly as written.
        /// </summary>
        private const string DefaultCustomerPaymentTemplate = """
<div style="font-family:Arial, sans-serif; padding:24px; font-size:13px;">
    <h2 style="margin-bottom:4px;">Customer Payment Receipt — {{FullVchNo}}</h2>
    <p style="color:#666;">Date: {{VchDateTime}} &nbsp;|&nbsp; Branch: {{BranchName}}</p>
    <hr />
    <table style="width:100%; margin-top:16px; margin-bottom:16px;">
        <tr>
            <td style="padding:6px 0; width:160px; color:#666;">Received From</td>
            <td style="padding:6px 0; font-weight:bold;">{{ReceivedFrom}}</td>
        </tr>
        <tr>
            <td style="padding:6px 0; color:#666;">Deposited To</td>
            <td style="padding:6px 0;">{{DepositAccName}}</td>
        </tr>
        <tr>
            <td style="padding:6px 0; color:#666;">Payment Mode</td>
            <td style="padding:6px 0;">{{PayModeName}}</td>
        </tr>
        <tr>
            <td style="padding:6px 0; color:#666;">Reference / Cheque No.</td>
            <td style="padding:6px 0;">{{RefNo}} &nbsp; {{RefDate}} &nbsp; {{DrawerBank}}</td>
        </tr>
        <tr>
            <td style="padding:6px 0; color:#666;">Note</td>
            <td style="padding:6px 0;">{{Note}}</td>
        </tr>
    </table>

    <table style="width:100%; border-collapse:collapse;">
        <thead>
            <tr style="background:#f5f5f5;">
                <th style="text-align:left; padding:6px;">Invoice No.</th>
                <th style="text-align:left; padding:6px;">Invoice Date</th>
                <th style="text-align:left; padding:6px;">Due Date</th>
                <th style="text-align:right; padding:6px;">Invoice Amount</th>
                <th style="text-align:right; padding:6px;">Write-off</th>
                <th style="text-align:right; padding:6px;">Paid Amount</th>
            </tr>
        </thead>
        <tbody>
            {{#Details}}
            {{CustomerHeaderRow}}
            <tr>
                <td style="padding:6px;">{{InvoiceFullVchNo}}</td>
                <td style="padding:6px;">{{InvoiceDate}}</td>
                <td style="padding:6px;">{{DueDate}}</td>
                <td style="text-align:right; padding:6px;">{{InvoiceAmount}}</td>
                <td style="text-align:right; padding:6px;">{{WriteOffAmount}}</td>
                <td style="text-align:right; padding:6px;">{{PaidAmount}}</td>
            </tr>
            {{/Details}}
        </tbody>
    </table>

    <table style="width:100%; margin-top:16px;">
        <tr><td style="padding:4px 0; color:#666;">Amount Received</td><td style="text-align:right; padding:4px 0; font-weight:bold;">{{AmountReceived}} {{CurrencyCode}}</td></tr>
        <tr><td style="padding:4px 0; color:#666;">Bank Charges</td><td style="text-align:right; padding:4px 0;">{{BankCharges}}</td></tr>
        <tr><td style="padding:4px 0; color:#666;">Credit Applied</td><td style="text-align:right; padding:4px 0;">{{CreditApplied}}</td></tr>
        <tr><td style="padding:4px 0; color:#666;">Applied to Invoices (incl. write-off)</td><td style="text-align:right; padding:4px 0;">{{AmountAdjusted}}</td></tr>
        <tr><td style="padding:4px 0; color:#666;">Write-off</td><td style="text-align:right; padding:4px 0;">{{WriteOffAmount}}</td></tr>
        <tr><td style="padding:4px 0; color:#666;">Excess (Credit Balance)</td><td style="text-align:right; padding:4px 0;">{{ExcessAmount}}</td></tr>
    </table>
    <p style="margin-top:12px;"><span style="color:#666;">Amount in words:</span> <strong>{{AmountInWords}}</strong></p>
</div>
""";

        /// <summary>
        /// Receipt that can cover several customers. It has a letterhead with logo and VAT number,
        /// a {{CancelledStamp}} slot under the date, a customer count, and invoice rows grouped per
        /// customer. The logo goes into a data URI that already declares image/png;base64, so
        /// {{CompanyLogoBase64}} must be bare base64 text with no data: prefix.
        /// {{CustomerHeaderRow}} and {{CustomerSubtotalRow}} wrap each invoice row inside the
        /// Details block, and the 20px left padding on the invoice cell indents it under its
        /// header. {{SummaryRows}} is placed directly inside a table element, so it must expand to
        /// table rows. Write-off is shown through {{WriteOffText}} here, not an amount.
        /// </summary>
        private const string DefaultGroupReceiptTemplate = """
<div style="font-family:Arial, sans-serif; padding:28px; font-size:12.5px; color:#1e293b;">
    <table style="width:100%; margin-bottom:20px;">
        <tr>
            <td style="vertical-align:top;">
                <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:60px; max-width:160px;" />
                <div style="font-size:18px; font-weight:bold;">{{CompanyRegName}}</div>
                <div style="font-size:11px; color:#64748b;">{{BuildingNo}} {{StreetName}} {{District}} {{PostalCode}}</div>
                <div style="font-size:11px; color:#64748b;">VAT No. {{CompanyVatRegNumber}}</div>
            </td>
            <td style="vertical-align:top; text-align:right;">
                <div style="font-size:22px; font-weight:bold;">RECEIPT</div>
                <div style="font-size:14px; font-weight:bold;">{{FullVchNo}}</div>
                <div style="color:#64748b;">{{VchDateTime}}</div>
                {{CancelledStamp}}
            </td>
        </tr>
    </table>

    <table style="width:100%; margin-bottom:14px;">
        <tr>
            <td style="width:50%; vertical-align:top;">
                <div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Received From</div>
                <div style="font-size:14px; font-weight:bold;">{{ReceivedFrom}}</div>
                <div style="color:#64748b;">{{CustomerCount}} customer(s)</div>
            </td>
            <td style="width:50%; vertical-align:top; text-align:right;">
                <div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Branch</div>
                <div>{{BranchName}}</div>
            </td>
        </tr>
    </table>

    <table style="width:100%; background:#f8fafc; margin-bottom:18px;">
        <tr>
            <td style="padding:10px 14px;"><div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Payment Mode</div><div style="font-weight:bold;">{{PayModeName}}</div></td>
            <td style="padding:10px 14px;"><div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Deposited To</div><div style="font-weight:bold;">{{DepositAccName}}</div></td>
            <td style="padding:10px 14px;"><div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Reference / Cheque No.</div><div style="font-weight:bold;">{{RefNo}} {{RefDate}}</div></td>
            <td style="padding:10px 14px;"><div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Drawer Bank</div><div style="font-weight:bold;">{{DrawerBank}}</div></td>
        </tr>
    </table>

    <table style="width:100%; border-collapse:collapse; margin-bottom:18px;">
        <thead>
            <tr style="background:#0f172a;">
                <th style="padding:8px; color:#fff; text-align:left; font-size:10.5px;">Invoice No.</th>
                <th style="padding:8px; color:#fff; text-align:left; font-size:10.5px;">Date</th>
                <th style="padding:8px; color:#fff; text-align:left; font-size:10.5px;">Due Date</th>
                <th style="padding:8px; color:#fff; text-align:right; font-size:10.5px;">Invoice Amount</th>
                <th style="padding:8px; color:#fff; text-align:right; font-size:10.5px;">Write-off</th>
                <th style="padding:8px; color:#fff; text-align:right; font-size:10.5px;">Paid</th>
            </tr>
        </thead>
        <tbody>
            {{#Details}}
            {{CustomerHeaderRow}}
            <tr>
                <td style="padding:6px 8px 6px 20px;">{{InvoiceFullVchNo}}</td>
                <td style="padding:6px 8px;">{{InvoiceDate}}</td>
                <td style="padding:6px 8px;">{{DueDate}}</td>
                <td style="padding:6px 8px; text-align:right;">{{InvoiceAmount}}</td>
                <td style="padding:6px 8px; text-align:right;">{{WriteOffText}}</td>
                <td style="padding:6px 8px; text-align:right;">{{PaidAmount}}</td>
            </tr>
            {{CustomerSubtotalRow}}
            {{/Details}}
        </tbody>
    </table>

    <table style="width:100%;">
        <tr>
            <td style="width:55%; vertical-align:top;">
                <div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Amount in Words</div>
                <div style="font-weight:bold; margin-bottom:10px;">{{AmountInWords}}</div>
                <div style="font-size:10px; text-transform:uppercase; color:#94a3b8;">Note</div>
                <div>{{Note}}</div>
            </td>
            <td style="vertical-align:top;">
                <table style="width:100%; border-collapse:collapse; border-top:2px solid #0f172a;">{{SummaryRows}}</table>
            </td>
        </tr>
    </table>

    <table style="width:100%; margin-top:60px;">
        <tr>
            <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:200px; text-align:center; color:#64748b;">Received By</div></td>
            <td style="width:50%; text-align:right;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:200px; text-align:center; color:#64748b; margin-left:auto;">Authorised Signature</div></td>
        </tr>
    </table>
</div>
""";

        /// <summary>
        /// Bilingual payslip, the only template in this part declared public and therefore readable
        /// outside Database. The closing quotes are indented eight spaces, so the raw string strips
        /// eight leading spaces from every line; each content line must start with at least that
        /// indentation or the literal does not compile. Every Details row carries {{EarningText}}
        /// and {{DeductionText}} in two columns, with {{TotalEarnings}}, {{TotalDeductions}} and
        /// {{NetPay}} in the footer. The amount-in-words slots use a colon form naming NetPay,
        /// {{AmountInWords:NetPay}} and {{AmountInWordsAr:NetPay}}, unlike the plain
        /// {{AmountInWords}} of the receipts.
        /// </summary>
        public const string PayslipTemplate = 
        """
        <div style="font-family:Arial, Tahoma, sans-serif; font-size:12px; color:#1f2937; padding:24px;">
            <table style="width:100%; border-collapse:collapse;">
                <tr>
                    <td style="width:40%; vertical-align:top;">
                        <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:56px; max-width:170px;" />
                        <div style="font-size:15px; font-weight:bold; margin-top:6px;">{{CompanyRegName}}</div>
                        <div>{{CompanyAddress}}</div>
                    </td>
                    <td style="width:25%; text-align:center; vertical-align:top;">
                        <div style="font-size:19px; font-weight:bold;">PAYSLIP</div>
                        <div style="font-size:17px; font-weight:bold;">قسيمة راتب</div>
                        <div style="margin-top:4px;">{{PeriodName}} &nbsp;|&nbsp; <span style="direction:rtl;">{{PeriodNameAr}}</span></div>
                    </td>
                    <td style="width:35%; text-align:right; vertical-align:top; direction:rtl;">
                        <div style="font-size:15px; font-weight:bold;">{{CompanyRegRegionalName}}</div>
                    </td>
                </tr>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:14px; border:1px solid #cbd5e1;">
                <tr>
                    <td style="padding:5px 8px; width:18%; color:#64748b;">Employee / الموظف</td>
                    <td style="padding:5px 8px; width:32%;"><b>{{EmployeeName}}</b><div style="direction:rtl;">{{EmployeeRegionalName}}</div></td>
                    <td style="padding:5px 8px; width:18%; color:#64748b;">Employee no. / الرقم</td>
                    <td style="padding:5px 8px; width:32%;">{{EmployeeCode}}</td>
                </tr>
                <tr>
                    <td style="padding:5px 8px; color:#64748b;">Job title / المسمى</td><td style="padding:5px 8px;">{{DesignationName}}</td>
                    <td style="padding:5px 8px; color:#64748b;">Department / القسم</td><td style="padding:5px 8px;">{{DepartmentName}}</td>
                </tr>
                <tr>
                    <td style="padding:5px 8px; color:#64748b;">ID / Iqama / الهوية</td><td style="padding:5px 8px;">{{IdNumber}}</td>
                    <td style="padding:5px 8px; color:#64748b;">Branch / الفرع</td><td style="padding:5px 8px;">{{BranchName}}</td>
                </tr>
                <tr>
                    <td style="padding:5px 8px; color:#64748b;">Paid by / طريقة الصرف</td><td style="padding:5px 8px;">{{PaymentMethodName}} {{BankName}}<div>{{Iban}}</div></td>
                    <td style="padding:5px 8px; color:#64748b;">Days / الأيام</td>
                    <td style="padding:5px 8px;">Paid / مدفوعة: <b>{{PaidDays}}</b> &nbsp; Unpaid / غير مدفوعة: <b>{{UnpaidDays}}</b> &nbsp; Overtime hours / ساعات إضافية: <b>{{OvertimeHours}}</b></td>
                </tr>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:14px;">
                <thead>
                    <tr style="background:#f1f5f9;">
                        <th style="padding:6px 8px; text-align:left; border-bottom:1px solid #cbd5e1;">Item / البند</th>
                        <th style="padding:6px 8px; text-align:right; border-bottom:1px solid #cbd5e1; width:22%;">Earnings / الاستحقاقات</th>
                        <th style="padding:6px 8px; text-align:right; border-bottom:1px solid #cbd5e1; width:22%;">Deductions / الاستقطاعات</th>
                    </tr>
                </thead>
                <tbody>
                    {{#Details}}
                    <tr>
                        <td style="padding:5px 8px; border-bottom:1px solid #e2e8f0;">{{Description}} <span style="color:#64748b; direction:rtl;">{{DescriptionAr}}</span></td>
                        <td style="padding:5px 8px; border-bottom:1px solid #e2e8f0; text-align:right;">{{EarningText}}</td>
                        <td style="padding:5px 8px; border-bottom:1px solid #e2e8f0; text-align:right;">{{DeductionText}}</td>
                    </tr>
                    {{/Details}}
                </tbody>
                <tfoot>
                    <tr style="font-weight:bold;">
                        <td style="padding:6px 8px;">Total / الإجمالي</td>
                        <td style="padding:6px 8px; text-align:right;">{{TotalEarnings}}</td>
                        <td style="padding:6px 8px; text-align:right;">{{TotalDeductions}}</td>
                    </tr>
                    <tr style="font-weight:bold; font-size:14px; background:#f1f5f9;">
                        <td style="padding:8px;">Net pay / صافي الراتب</td>
                        <td colspan="2" style="padding:8px; text-align:right;">{{NetPay}} {{CurrencyCode}}</td>
                    </tr>
                </tfoot>
            </table>
            <div style="margin-top:6px;">{{AmountInWords:NetPay}}</div>
            <div style="direction:rtl; text-align:right;">{{AmountInWordsAr:NetPay}}</div>
            <div style="margin-top:6px; color:#64748b;">{{Note}}</div>

            <table style="width:100%; margin-top:50px;">
                <tr>
                    <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:190px; text-align:center; color:#64748b;">Employer / صاحب العمل</div></td>
                    <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:190px; text-align:center; color:#64748b; margin-left:auto;">Employee / الموظف</div></td>
                </tr>
            </table>
        </div>
        """;

        /// <summary>
        /// Only the e-invoice QR image, 110px square, using the same {{EInvoiceQrImageBase64}} slot
        /// as the full layouts. The value has to be bare base64 because the data:image/png;base64,
        /// prefix is already part of the markup. All indentation up to the closing quotes is
        /// stripped, so the string begins directly with the image element.
        /// </summary>
        private const string QrImage = 
        """
        <img src="data:image/png;base64,{{EInvoiceQrImageBase64}}" style="width:110px; height:110px; margin-top:6px;" />
        """;

        /// <summary>
        /// Compact simplified-invoice layout. It has a centred bilingual company header with tax
        /// and CR numbers, and {{ZatcaTitle}} and {{SaleType}} in both languages. Then come a short
        /// customer block, a four-column item table and three totals lines. Item rows show only
        /// name, quantity, rate and {{LineAmountWithTax}}, so per-line discount and VAT are not
        /// printed. Tax appears only as {{TotalTaxAmount}}, between {{TotalTaxableAmount}} and
        /// {{TotalAmountWithTax}}. The QR image closes the page at 120px, centred above the
        /// thank-you line. Eight leading spaces are stripped from each line by the raw string.
        /// </summary>
        private const string SimplifiedInvoiceTemplate = 
        """
        <div style="font-family:Arial, Tahoma, sans-serif; font-size:11px; color:#1f2937; padding:16px;">
            <div style="text-align:center;">
                <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:50px; max-width:150px;" />
                <div style="font-size:14px; font-weight:bold; margin-top:4px;">{{CompanyRegName}}</div>
                <div style="font-size:14px; font-weight:bold;">{{CompanyRegRegionalName}}</div>
                <div>{{NationalAddress}}</div>
                <div>VAT No. / الرقم الضريبي: <b>{{CompanyTaxNumber}}</b> &nbsp; CR No. / السجل التجاري: {{CompanyRegNumber}}</div>
                <div style="font-size:15px; font-weight:bold; margin-top:8px;">{{ZatcaTitle}} · {{ZatcaTitleAr}}</div>
                <div style="font-size:12px; font-weight:bold; margin-top:2px;">{{SaleType}} · <span dir="rtl">{{SaleTypeAr}}</span></div>
            </div>

            <table style="width:100%; border-collapse:collapse; margin-top:10px;">
                <tr><td>Invoice No. / رقم الفاتورة</td><td style="text-align:right;"><b>{{FullVchNo}}</b></td></tr>
                <tr><td>Issue date / تاريخ الإصدار</td><td style="text-align:right;">{{IssueDateTime}}</td></tr>
                <tr><td>Customer / العميل</td><td style="text-align:right;">{{CustomerName}}</td></tr>
                <tr><td>Customer VAT No. / الرقم الضريبي للعميل</td><td style="text-align:right;">{{CustomerTaxNumber}}</td></tr>
                <tr><td>Customer address / عنوان العميل</td><td style="text-align:right;">{{CustomerNationalAddress}}</td></tr>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:10px;">
                <thead>
                    <tr style="border-top:1px solid #0f172a; border-bottom:1px solid #0f172a;">
                        <th style="padding:4px; text-align:left;">Item / الصنف</th>
                        <th style="padding:4px; text-align:right;">Qty / الكمية</th>
                        <th style="padding:4px; text-align:right;">Price / السعر</th>
                        <th style="padding:4px; text-align:right;">Total / الإجمالي</th>
                    </tr>
                </thead>
                <tbody>
                    {{#Details}}
                    <tr style="border-bottom:1px dashed #cbd5e1;">
                        <td style="padding:4px;">{{ItemName}}</td>
                        <td style="padding:4px; text-align:right;">{{Qty}}</td>
                        <td style="padding:4px; text-align:right;">{{Rate}}</td>
                        <td style="padding:4px; text-align:right;">{{LineAmountWithTax}}</td>
                    </tr>
                    {{/Details}}
                </tbody>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:8px;">
                <tr><td style="padding:2px 4px;">Total excl. VAT / الإجمالي بدون الضريبة</td><td style="padding:2px 4px; text-align:right;">{{TotalTaxableAmount}}</td></tr>
                <tr><td style="padding:2px 4px;">VAT / ضريبة القيمة المضافة</td><td style="padding:2px 4px; text-align:right;">{{TotalTaxAmount}}</td></tr>
                <tr style="border-top:1px solid #0f172a;"><td style="padding:4px; font-size:14px; font-weight:bold;">Total incl. VAT ({{CurrencyCode}}) / الإجمالي</td><td style="padding:4px; text-align:right; font-size:14px; font-weight:bold;">{{TotalAmountWithTax}}</td></tr>
            </table>

            <div style="text-align:center; margin-top:12px;">
                <img src="data:image/png;base64,{{EInvoiceQrImageBase64}}" style="width:120px; height:120px;" />
                <div style="margin-top:6px; color:#64748b;">Thank you for your business · شكرًا لتعاملكم معنا</div>
            </div>
        </div>
        """;

        /// <summary>
        /// English-only invoice with a dark blue header band; the logo gets a white background and
        /// padding so it stays visible on the band. Dates cover issue, supply ({{VchDateTime}}) and
        /// due, plus reference and salesman. Item rows add serial number, item code, unit, discount
        /// and line VAT to name, quantity and rate. The totals show subtotal, discount, VAT and
        /// {{TotalAmountWithTax}}, labelled as total due in {{CurrencyCode}}. No QR placeholder
        /// appears in this layout. The font name 'Segoe UI' uses single quotes because the style
        /// attribute is already in double quotes.
        /// </summary>
        private const string ModernInvoiceTemplate = 
        """
        <div style="font-family:'Segoe UI', Arial, sans-serif; font-size:12px; color:#1e293b;">
            <table style="width:100%; border-collapse:collapse; background:#1e3a8a; color:#ffffff;">
                <tr>
                    <td style="padding:20px 24px; vertical-align:middle;">
                        <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:50px; max-width:160px; background:#ffffff; padding:4px; border-radius:4px;" />
                        <div style="font-size:16px; font-weight:bold; margin-top:6px;">{{CompanyRegName}}</div>
                        <div style="opacity:.85;">{{NationalAddress}}</div>
                        <div style="opacity:.85;">VAT No. {{CompanyTaxNumber}} &nbsp; CR No. {{CompanyRegNumber}}</div>
                    </td>
                    <td style="padding:20px 24px; text-align:right; vertical-align:middle;">
                        <div style="font-size:26px; font-weight:bold; letter-spacing:2px;">INVOICE</div>
                        <div style="font-size:14px;">{{FullVchNo}}</div>
                        <div style="font-size:12px; font-weight:bold; text-transform:uppercase; letter-spacing:1px; margin-top:2px;">{{SaleType}}</div>
                    </td>
                </tr>
            </table>

            <div style="padding:20px 24px;">
                <table style="width:100%; border-collapse:collapse;">
                    <tr>
                        <td style="width:55%; vertical-align:top;">
                            <div style="font-size:10px; text-transform:uppercase; color:#64748b;">Billed to</div>
                            <div style="font-size:14px; font-weight:bold;">{{CustomerName}}</div>
                            <div>{{CustomerNationalAddress}}</div>
                            <div>VAT No. {{CustomerTaxNumber}} &nbsp; CR No. {{CustomerCrNumber}}</div>
                        </td>
                        <td style="vertical-align:top;">
                            <table style="width:100%; border-collapse:collapse;">
                                <tr><td style="color:#64748b; padding:2px 0;">Issue date</td><td style="text-align:right; padding:2px 0;">{{IssueDateTime}}</td></tr>
                                <tr><td style="color:#64748b; padding:2px 0;">Supply date</td><td style="text-align:right; padding:2px 0;">{{VchDateTime}}</td></tr>
                                <tr><td style="color:#64748b; padding:2px 0;">Due date</td><td style="text-align:right; padding:2px 0;">{{DueDate}}</td></tr>
                                <tr><td style="color:#64748b; padding:2px 0;">Reference</td><td style="text-align:right; padding:2px 0;">{{RefNumber}}</td></tr>
                                <tr><td style="color:#64748b; padding:2px 0;">Salesman</td><td style="text-align:right; padding:2px 0;">{{SalesmanName}}</td></tr>
                            </table>
                        </td>
                    </tr>
                </table>

                <table style="width:100%; border-collapse:collapse; margin-top:18px;">
                    <thead>
                        <tr style="border-bottom:2px solid #1e3a8a; color:#1e3a8a;">
                            <th style="padding:8px 6px; text-align:left;">#</th>
                            <th style="padding:8px 6px; text-align:left;">Description</th>
                            <th style="padding:8px 6px; text-align:right;">Qty</th>
                            <th style="padding:8px 6px; text-align:right;">Unit price</th>
                            <th style="padding:8px 6px; text-align:right;">Discount</th>
                            <th style="padding:8px 6px; text-align:right;">VAT</th>
                            <th style="padding:8px 6px; text-align:right;">Amount</th>
                        </tr>
                    </thead>
                    <tbody>
                        {{#Details}}
                        <tr style="border-bottom:1px solid #e2e8f0;">
                            <td style="padding:8px 6px;">{{SlNo}}</td>
                            <td style="padding:8px 6px;">{{ItemName}}<div style="color:#64748b; font-size:10px;">{{ItemCode}}</div></td>
                            <td style="padding:8px 6px; text-align:right;">{{Qty}} {{UnitCode}}</td>
                            <td style="padding:8px 6px; text-align:right;">{{Rate}}</td>
                            <td style="padding:8px 6px; text-align:right;">{{TotalDiscount}}</td>
                            <td style="padding:8px 6px; text-align:right;">{{LineTaxAmount}}</td>
                            <td style="padding:8px 6px; text-align:right;">{{LineAmountWithTax}}</td>
                        </tr>
                        {{/Details}}
                    </tbody>
                </table>

                <table style="width:100%; border-collapse:collapse; margin-top:14px;">
                    <tr>
                        <td style="width:55%; vertical-align:top; padding-right:16px;">
                            <div style="font-size:10px; text-transform:uppercase; color:#64748b;">Amount in words</div>
                            <div style="font-weight:bold;">{{AmountInWords}}</div>
                            <div style="font-size:10px; text-transform:uppercase; color:#64748b; margin-top:10px;">Notes</div>
                            <div>{{Note}}</div>
                        </td>
                        <td style="vertical-align:top;">
                            <table style="width:100%; border-collapse:collapse;">
                                <tr><td style="padding:3px 0; color:#64748b;">Subtotal</td><td style="padding:3px 0; text-align:right;">{{TotalAmount}}</td></tr>
                                <tr><td style="padding:3px 0; color:#64748b;">Discount</td><td style="padding:3px 0; text-align:right;">{{TotalDiscountAmount}}</td></tr>
                                <tr><td style="padding:3px 0; color:#64748b;">VAT</td><td style="padding:3px 0; text-align:right;">{{TotalTaxAmount}}</td></tr>
                                <tr style="border-top:2px solid #1e3a8a;"><td style="padding:6px 0; font-size:15px; font-weight:bold; color:#1e3a8a;">Total due ({{CurrencyCode}})</td><td style="padding:6px 0; text-align:right; font-size:15px; font-weight:bold; color:#1e3a8a;">{{TotalAmountWithTax}}</td></tr>
                            </table>
                        </td>
                    </tr>
                </table>

                <div style="margin-top:40px; text-align:center; color:#64748b;">Thank you for your business.</div>
            </div>
        </div>
        """;

        /// <summary>
        /// Bilingual receipt voucher with a three-column header. The English name and address sit
        /// left, the title is centred in both languages, and the Arabic registered name is
        /// right-aligned in an rtl cell. The field table shows {{AmountReceived}} with
        /// {{CurrencyCode}}, both {{AmountInWords}} and {{AmountInWordsAr}}, and the payment mode
        /// with reference, date and drawer bank on one line. Settled invoices follow, one row per
        /// Details entry, with the same {{CustomerHeaderRow}} slot as the customer payment receipt.
        /// Unlike that receipt there is no totals table; the amount is printed once at the top. Two
        /// signature lines close the page.
        /// </summary>
        private const string BilingualReceiptTemplate = 
        """
        <div style="font-family:Arial, Tahoma, sans-serif; font-size:12px; color:#1f2937; padding:24px;">
            <table style="width:100%; border-collapse:collapse;">
                <tr>
                    <td style="width:42%; vertical-align:top;">
                        <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:60px; max-width:180px;" />
                        <div style="font-size:15px; font-weight:bold; margin-top:6px;">{{CompanyRegName}}</div>
                        <div>{{CompanyAddress}}</div>
                        <div>VAT No. / الرقم الضريبي: <b>{{CompanyTaxNumber}}</b></div>
                    </td>
                    <td style="width:28%; text-align:center; vertical-align:top;">
                        <div style="font-size:19px; font-weight:bold;">RECEIPT VOUCHER</div>
                        <div style="font-size:17px; font-weight:bold;">سند قبض</div>
                    </td>
                    <td style="width:30%; text-align:right; vertical-align:top; direction:rtl;">
                        <div style="font-size:15px; font-weight:bold;">{{CompanyRegRegionalName}}</div>
                    </td>
                </tr>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:16px; border:1px solid #cbd5e1;">
                <tr><td style="padding:6px 8px; width:40%;">Receipt No. / رقم السند</td><td style="padding:6px 8px;"><b>{{FullVchNo}}</b></td></tr>
                <tr><td style="padding:6px 8px;">Date / التاريخ</td><td style="padding:6px 8px;">{{VchDateTime}}</td></tr>
                <tr><td style="padding:6px 8px;">Received from / استلمنا من</td><td style="padding:6px 8px;"><b>{{ReceivedFrom}}</b></td></tr>
                <tr><td style="padding:6px 8px;">Amount / المبلغ</td><td style="padding:6px 8px; font-size:15px;"><b>{{AmountReceived}} {{CurrencyCode}}</b></td></tr>
                <tr><td style="padding:6px 8px;">Amount in words / المبلغ كتابة</td><td style="padding:6px 8px;">{{AmountInWords}}<div style="direction:rtl; text-align:right;">{{AmountInWordsAr}}</div></td></tr>
                <tr><td style="padding:6px 8px;">Payment mode / طريقة الدفع</td><td style="padding:6px 8px;">{{PayModeName}} &nbsp; {{RefNo}} &nbsp; {{RefDate}} &nbsp; {{DrawerBank}}</td></tr>
                <tr><td style="padding:6px 8px;">Deposited to / أودع في</td><td style="padding:6px 8px;">{{DepositAccName}}</td></tr>
                <tr><td style="padding:6px 8px;">Note / ملاحظات</td><td style="padding:6px 8px;">{{Note}}</td></tr>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:16px;">
                <thead>
                    <tr style="background:#0f172a; color:#ffffff;">
                        <th style="padding:6px; text-align:left;">Invoice / الفاتورة</th>
                        <th style="padding:6px; text-align:left;">Date / التاريخ</th>
                        <th style="padding:6px; text-align:left;">Due / الاستحقاق</th>
                        <th style="padding:6px; text-align:right;">Invoice amount / مبلغ الفاتورة</th>
                        <th style="padding:6px; text-align:right;">Write-off / شطب</th>
                        <th style="padding:6px; text-align:right;">Paid / المدفوع</th>
                    </tr>
                </thead>
                <tbody>
                    {{#Details}}
                    {{CustomerHeaderRow}}
                    <tr style="border-bottom:1px solid #e2e8f0;">
                        <td style="padding:6px;">{{InvoiceFullVchNo}}</td>
                        <td style="padding:6px;">{{InvoiceDate}}</td>
                        <td style="padding:6px;">{{DueDate}}</td>
                        <td style="padding:6px; text-align:right;">{{InvoiceAmount}}</td>
                        <td style="padding:6px; text-align:right;">{{WriteOffAmount}}</td>
                        <td style="padding:6px; text-align:right;">{{PaidAmount}}</td>
                    </tr>
                    {{/Details}}
                </tbody>
            </table>

            <table style="width:100%; margin-top:60px;">
                <tr>
                    <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:200px; text-align:center; color:#64748b;">Paid by / الدافع</div></td>
                    <td style="width:50%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:200px; text-align:center; color:#64748b; margin-left:auto;">Received by / المستلم</div></td>
                </tr>
            </table>
        </div>
        """;

        /// <summary>
        /// Bilingual voucher for a payment to a vendor. It has no Details block: the whole document
        /// is one table of fields. The split of the payment therefore appears only as
        /// {{AmountAdjusted}} applied to bills and {{ExcessAmount}} as advance, beside
        /// {{AmountPaid}}. {{VendorCode}} follows the vendor name inside literal parentheses.
        /// {{PayeeBank}} takes the place the drawer bank has on the receipts, and
        /// {{PaidFromAccName}} names the account the money left. Three signature boxes (prepared,
        /// approved, received) are spread over 33, 34 and 33 percent of the width.
        /// </summary>
        private const string PaymentVoucherTemplate = 
        """
        <div style="font-family:Arial, Tahoma, sans-serif; font-size:12px; color:#1f2937; padding:24px;">
            <table style="width:100%; border-collapse:collapse;">
                <tr>
                    <td style="width:42%; vertical-align:top;">
                        <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:60px; max-width:180px;" />
                        <div style="font-size:15px; font-weight:bold; margin-top:6px;">{{CompanyRegName}}</div>
                        <div>{{CompanyAddress}}</div>
                        <div>VAT No. / الرقم الضريبي: <b>{{CompanyTaxNumber}}</b></div>
                    </td>
                    <td style="width:28%; text-align:center; vertical-align:top;">
                        <div style="font-size:19px; font-weight:bold;">PAYMENT VOUCHER</div>
                        <div style="font-size:17px; font-weight:bold;">سند صرف</div>
                    </td>
                    <td style="width:30%; text-align:right; vertical-align:top; direction:rtl;">
                        <div style="font-size:15px; font-weight:bold;">{{CompanyRegRegionalName}}</div>
                    </td>
                </tr>
            </table>

            <table style="width:100%; border-collapse:collapse; margin-top:16px; border:1px solid #cbd5e1;">
                <tr><td style="padding:6px 8px; width:40%;">Voucher No. / رقم السند</td><td style="padding:6px 8px;"><b>{{FullVchNo}}</b></td></tr>
                <tr><td style="padding:6px 8px;">Date / التاريخ</td><td style="padding:6px 8px;">{{VchDateTime}}</td></tr>
                <tr><td style="padding:6px 8px;">Paid to / صرفنا إلى</td><td style="padding:6px 8px;"><b>{{VendorName}}</b> ({{VendorCode}})</td></tr>
                <tr><td style="padding:6px 8px;">Amount / المبلغ</td><td style="padding:6px 8px; font-size:15px;"><b>{{AmountPaid}} {{CurrencyCode}}</b></td></tr>
                <tr><td style="padding:6px 8px;">Amount in words / المبلغ كتابة</td><td style="padding:6px 8px;">{{AmountInWords}}<div style="direction:rtl; text-align:right;">{{AmountInWordsAr}}</div></td></tr>
                <tr><td style="padding:6px 8px;">Payment mode / طريقة الدفع</td><td style="padding:6px 8px;">{{PayModeName}} &nbsp; {{RefNo}} &nbsp; {{RefDate}} &nbsp; {{PayeeBank}}</td></tr>
                <tr><td style="padding:6px 8px;">Paid from / من حساب</td><td style="padding:6px 8px;">{{PaidFromAccName}}</td></tr>
                <tr><td style="padding:6px 8px;">Applied to bills / المسدد للفواتير</td><td style="padding:6px 8px;">{{AmountAdjusted}}</td></tr>
                <tr><td style="padding:6px 8px;">Advance / دفعة مقدمة</td><td style="padding:6px 8px;">{{ExcessAmount}}</td></tr>
                <tr><td style="padding:6px 8px;">Note / ملاحظات</td><td style="padding:6px 8px;">{{Note}}</td></tr>
            </table>

            <table style="width:100%; margin-top:60px;">
                <tr>
                    <td style="width:33%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:170px; text-align:center; color:#64748b;">Prepared by / أعده</div></td>
                    <td style="width:34%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:170px; text-align:center; color:#64748b; margin:0 auto;">Approved by / اعتمده</div></td>
                    <td style="width:33%;"><div style="border-top:1px solid #94a3b8; padding-top:6px; width:170px; text-align:center; color:#64748b; margin-left:auto;">Received by / المستلم</div></td>
                </tr>
            </table>
        </div>
        """;

        /// <summary>
        /// Colour constants for the Phase 2 layout, inserted by ZatcaPhase2Document through
        /// {{{...}}} interpolation. Being const they are fixed at compile time. The static fields
        /// that call the builder can therefore use them with no dependence on field initialization
        /// order, including across the parts of this partial class.
        /// </summary>
        private const string P2Navy = "#16365c", P2Gold = "#b8954a", P2Line = "#cfd8e3",
            P2Tint = "#eef3f9", P2Muted = "#5b6b7f";

        /// <summary>
        /// Standalone A4 ZATCA print layout with letterhead, an info grid beside the QR code,
        /// seller and buyer columns, items, totals and a footer. It is a plain raw string, not
        /// interpolated, so the CSS braces in the style block are literal. The whole body sits in
        /// one table whose tfoot holds an empty spacer. In print the footer is position:fixed at
        /// the page bottom and the spacer is 96px high, so item rows stop above the footer. On
        /// screen the spacer is hidden and the footer simply follows the content. The last item
        /// column prints {{LineTaxableAmount}}, and an empty 16px row continues the column borders
        /// under the final item.
        /// </summary>
        private const string ZatcaTemplate2 = 
        """
        <style>@page { size: A4 portrait; margin: 8mm; } html, body { margin: 0 !important; padding: 0 !important; } table { font-size: inherit; font-family: inherit; line-height: inherit; color: inherit; } @media print { .zt2-page-footer { position: fixed; left: 0; right: 0; bottom: 0; background: #ffffff; } .zt2-footer-space { height: 96px; } } @media screen { .zt2-footer-space { display: none; } }</style>
        <div style="font-family:'Segoe UI', Tahoma, Arial, sans-serif; font-size:10px; color:#1f2937; line-height:1.3;">
        <table style="width:100%; border-collapse:collapse;"><tbody><tr><td style="padding:0;">

            <!-- Letterhead: the company's names, C.R and VAT number -->
            <table style="width:100%; border-collapse:collapse;">
                <tr>
                    <td style="width:40%; vertical-align:middle;">
                        <div style="font-size:19px; font-weight:bold; color:#000000;">{{CompanyRegName}}</div>
                        <table style="border-collapse:collapse; margin-top:3px; font-size:10.5px; color:#374151;">
                            <tr><td style="padding:0 18px 0 0;">C.R: {{CompanyRegNumber}}</td><td style="padding:0;">VAT: {{CompanyVatRegNumber}}</td></tr>
                        </table>
                    </td>
                    <td style="width:20%; text-align:center; vertical-align:middle;">
                        <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:78px; max-width:120px;" />
                    </td>
                    <td dir="rtl" style="width:40%; text-align:right; vertical-align:middle;">
                        <div style="font-size:21px; font-weight:bold; color:#000000;">{{CompanyRegRegionalName}}</div>
                        <table style="border-collapse:collapse; margin-top:3px; font-size:10.5px; color:#374151;">
                            <tr><td style="padding:0 0 0 18px;">الرقم الضريبي: {{CompanyVatRegNumber}}</td><td style="padding:0;">س.ت: {{CompanyRegNumber}}</td></tr>
                        </table>
                    </td>
                </tr>
            </table>
            <div style="border-top:3px solid #000000; margin-top:6px;"></div>
            <div style="border-top:1px solid #9ca3af; margin-top:2px;"></div>

            <div style="text-align:center; font-size:15px; font-weight:bold; margin:5px 0 5px 0; letter-spacing:.5px;">{{ZatcaTitle}} &nbsp;/&nbsp; <span dir="rtl">{{ZatcaTitleAr}}</span></div>

            <!-- Invoice details | PO / DN / time | QR -->
            <table style="width:100%; border-collapse:collapse;">
                <tr>
                    <td style="width:56%; vertical-align:top; padding:0;">
                        <table style="width:100%; border-collapse:collapse; border:1px solid #9ca3af;">
                            <tr>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; width:31%;">Invoice Number</td>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:center;">{{FullVchNo}}</td>
                                <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:right; width:28%;">رقم الفاتورة</td>
                            </tr>
                            <tr>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold;">Invoice Issue Date:</td>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:center;">{{VchDateTime}}</td>
                                <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:right;">تاريخ إصدار الفاتورة</td>
                            </tr>
                            <tr>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold;">Due Date:</td>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:center;">{{DueDate}}</td>
                                <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:right;">تاريخ الاستحقاق</td>
                            </tr>
                            <tr>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold;">Sale Type:</td>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:center;">{{SaleType}} / <span dir="rtl">{{SaleTypeAr}}</span></td>
                                <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:right;">نوع البيع</td>
                            </tr>
                            <tr>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold;">Terms:</td>
                                <td style="padding:3px 6px; border:1px solid #9ca3af; text-align:center;"></td>
                                <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; text-align:right;">شروط</td>
                            </tr>
                        </table>
                    </td>
                    <td style="width:2%;"></td>
                    <td style="width:24%; vertical-align:top; padding:0;">
                        <table style="width:100%; border-collapse:collapse; border:1px solid #9ca3af;">
                            <tr><td style="padding:4px 6px; border-bottom:1px solid #9ca3af; font-weight:bold; width:34%;">PO#</td><td style="padding:4px 6px; border-bottom:1px solid #9ca3af;">{{RefNumber}}</td></tr>
                            <tr><td style="padding:4px 6px; border-bottom:1px solid #9ca3af; font-weight:bold;">DN#</td><td style="padding:4px 6px; border-bottom:1px solid #9ca3af;"></td></tr>
                            <tr><td style="padding:5px 6px; font-weight:bold;">Time</td><td style="padding:5px 6px;">{{IssueDateTime}}</td></tr>
                        </table>
                    </td>
                    <td style="width:18%; text-align:right; vertical-align:top; padding:0;">
                        <img src="data:image/png;base64,{{EInvoiceQrImageBase64}}" style="width:96px; height:96px;" />
                    </td>
                </tr>
            </table>

            <!-- Seller (the company's national address) | Buyer (the customer's) -->
            <table style="width:100%; border-collapse:collapse; border:1px solid #6b7280; margin-top:8px;">
                <tr style="background:#f3f4f6;">
                    <td colspan="2" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; font-size:11px;">Seller Identification</td>
                    <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; font-size:11px; text-align:right;">بيانات المورد</td>
                    <td colspan="2" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; font-size:11px;">Buyer Identification</td>
                    <td dir="rtl" style="padding:3px 6px; border:1px solid #9ca3af; font-weight:bold; font-size:11px; text-align:right;">بيانات العميل</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; width:11%;">Seller Name</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold; width:22%;">{{CompanyRegName}}<div dir="rtl">{{CompanyRegRegionalName}}</div></td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right; width:10%;">اسم المورد</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; width:11%;">Buyer Name</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold; width:36%;">{{CustomerName}}<div dir="rtl">{{CustomerRegionalName}}</div></td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right; width:10%;">اسم العميل</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Building No</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{BuildingNo}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">رقم المبنى</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Building No</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerBuildingNo}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">رقم المبنى</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Street no</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{StreetName}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">اسم الشارع</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Street no</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerStreetName}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">اسم الشارع</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">District</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{District}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">اسم الحي</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">District</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerDistrict}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">اسم الحي</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">City</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{CityName}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">اسم المدينة</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">City</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerCity}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">اسم المدينة</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Country</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{CountryName}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">دولة</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Country</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerCountry}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">دولة</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Postal code</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{PostalCode}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">الرمز البريدي</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Postal code</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerPostalCode}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">الرمز البريدي</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Additional No</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{AdditionalNo}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">الرقم الإضافي</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Additional No.</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center;">{{CustomerAdditionalNo}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">الرقم الإضافي</td>
                </tr>
                <tr>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Vat #</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{CompanyVatRegNumber}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">رقم الضريبة</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold;">Vat #</td>
                    <td style="padding:2px 6px; border:1px solid #d1d5db; text-align:center; font-weight:bold;">{{CustomerTaxNumber}}</td>
                    <td dir="rtl" style="padding:2px 6px; border:1px solid #d1d5db; font-weight:bold; text-align:right;">رقم الضريبة</td>
                </tr>
            </table>

            <!-- Items -->
            <table style="width:100%; border-collapse:collapse; border:1px solid #6b7280; margin-top:8px;">
                <thead>
                    <tr style="background:#f3f4f6;">
                        <th style="width:4%; padding:5px 4px; border:1px solid #9ca3af; text-align:center;">SL</th>
                        <th style="padding:5px 6px; border:1px solid #9ca3af; text-align:left;">Nature of Goods / Services<div dir="rtl" style="text-align:left; font-weight:normal;">وصف الصنف</div></th>
                        <th style="width:7%; padding:5px 4px; border:1px solid #9ca3af; text-align:center;">Unit<div style="font-weight:normal;">الوحدة</div></th>
                        <th style="width:7%; padding:5px 4px; border:1px solid #9ca3af; text-align:center;">Qty<div style="font-weight:normal;">الكمية</div></th>
                        <th style="width:11%; padding:5px 4px; border:1px solid #9ca3af; text-align:right;">Unit Rate<div style="font-weight:normal;">السعر</div></th>
                        <th style="width:9%; padding:5px 4px; border:1px solid #9ca3af; text-align:right;">Disc<div style="font-weight:normal;">الخصم</div></th>
                        <th style="width:10%; padding:5px 4px; border:1px solid #9ca3af; text-align:right;">Tax<div style="font-weight:normal;">ضريبة</div></th>
                        <th style="width:12%; padding:5px 4px; border:1px solid #9ca3af; text-align:right;">Subtotal<div style="font-weight:normal;">المجموع الفرعي</div></th>
                    </tr>
                </thead>
                <tbody>
                    {{#Details}}
                    <tr>
                        <td style="padding:5px 4px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; text-align:center; vertical-align:top;">{{SlNo}}</td>
                        <td style="padding:5px 6px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; vertical-align:top;">{{ItemName}}<div dir="rtl" style="text-align:left;">{{ItemRegionalName}}</div><div style="color:#6b7280; font-size:9px;">{{Description}}</div></td>
                        <td style="padding:5px 4px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; text-align:center; vertical-align:top;">{{UnitCode}}</td>
                        <td style="padding:5px 4px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; text-align:center; vertical-align:top;">{{Qty}}</td>
                        <td style="padding:5px 4px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; text-align:right; vertical-align:top;">{{Rate}}</td>
                        <td style="padding:5px 4px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; text-align:right; vertical-align:top;">{{TotalDiscount}}</td>
                        <td style="padding:5px 4px; border-right:1px solid #9ca3af; border-bottom:1px solid #e5e7eb; text-align:right; vertical-align:top;">{{LineTaxAmount}}</td>
                        <td style="padding:5px 4px; border-bottom:1px solid #e5e7eb; text-align:right; vertical-align:top;">{{LineTaxableAmount}}</td>
                    </tr>
                    {{/Details}}
                    <tr style="height:16px;">
                        <td style="border-right:1px solid #9ca3af;"></td><td style="border-right:1px solid #9ca3af;"></td><td style="border-right:1px solid #9ca3af;"></td><td style="border-right:1px solid #9ca3af;"></td>
                        <td style="border-right:1px solid #9ca3af;"></td><td style="border-right:1px solid #9ca3af;"></td><td style="border-right:1px solid #9ca3af;"></td><td></td>
                    </tr>
                </tbody>
            </table>

            <!-- Totals -->
            <table style="width:100%; border-collapse:collapse; border:1px solid #6b7280; border-top:none;">
                <tr><td style="padding:3px 8px; text-align:right;"><bdi>Sub Total</bdi> / <bdi>المجموع الفرعي</bdi></td><td style="width:14%; padding:3px 6px; text-align:right; border-left:1px solid #9ca3af;">{{TotalAmount}}</td></tr>
                <tr><td style="padding:3px 8px; text-align:right;"><bdi>Discount</bdi> / <bdi>خصم</bdi></td><td style="padding:3px 6px; text-align:right; border-left:1px solid #9ca3af;">{{TotalDiscountAmount}}</td></tr>
                <tr><td style="padding:3px 8px; text-align:right;"><bdi>Taxable Amount (Excluding VAT)</bdi> / <bdi>المبلغ الخاضع للضريبة (باستثناء ضريبة القيمة المضافة)</bdi></td><td style="padding:3px 6px; text-align:right; border-left:1px solid #9ca3af;">{{TotalTaxableAmount}}</td></tr>
                <tr><td style="padding:3px 8px; text-align:right;"><bdi>Total VAT</bdi> / <bdi>إجمالي ضريبة القيمة المضافة</bdi></td><td style="padding:3px 6px; text-align:right; border-left:1px solid #9ca3af;">{{TotalTaxAmount}}</td></tr>
                <tr style="background:#f3f4f6;"><td style="padding:5px 8px; text-align:right; font-weight:bold; font-size:11.5px; border-top:1px solid #9ca3af;"><bdi>Total Amount Due ({{CurrencyCode}})</bdi> / <bdi>المبلغ الإجمالي المستحق</bdi></td><td style="padding:5px 6px; text-align:right; font-weight:bold; font-size:11.5px; border-left:1px solid #9ca3af; border-top:1px solid #9ca3af;">{{TotalAmountWithTax}}</td></tr>
            </table>

            <div style="margin-top:6px; font-size:10.5px;">{{AmountInWords}}</div>
            <div dir="rtl" style="font-size:10.5px; text-align:left;">{{AmountInWordsAr}}</div>

            <!-- Signatures -->
            <table style="width:100%; border-collapse:collapse; margin-top:24px; font-size:10.5px;">
                <tr>
                    <td style="width:40%; padding:0;"><b>Receiver</b> <span dir="rtl">المستلم</span></td>
                    <td style="width:20%;"></td>
                    <td style="width:40%; padding:0; text-align:right;"><b>salesman</b> <span dir="rtl">المندوب</span> &nbsp;{{SalesmanName}}</td>
                </tr>
            </table>

        </td></tr></tbody><tfoot><tr><td style="padding:0;"><div class="zt2-footer-space"></div></td></tr></tfoot></table>
        <div class="zt2-page-footer">
            <!-- Footer: at the bottom of every printed page -->
            <div style="border-top:1px solid #9ca3af; margin-top:8px;"></div>
            <div style="border-top:3px solid #000000; margin-top:2px;"></div>
            <div style="text-align:center; font-size:12px; margin-top:6px; color:#374151;"><b>{{CompanyRegName}}</b> &nbsp;·&nbsp; <span dir="rtl">{{CompanyRegRegionalName}}</span></div>
            <div style="text-align:center; font-size:11px; color:#374151;">{{NationalAddress}}</div>
            <div style="text-align:center; font-size:11px; color:#000000; margin-top:3px;"><bdi>VAT No.</bdi> / <bdi>الرقم الضريبي</bdi> <bdi>{{CompanyVatRegNumber}}</bdi> &nbsp;&nbsp;·&nbsp;&nbsp; <bdi>C.R No.</bdi> / <bdi>السجل التجاري</bdi> <bdi>{{CompanyRegNumber}}</bdi></div>
        </div>
        </div>
        """;

        /// <summary>
        /// Item table shared by ZatcaDocument and ZatcaPhase2Document. Its nine columns run from
        /// serial number to total incl. VAT, so every line shows its taxable amount, {{TaxRate}},
        /// VAT and gross amount under bilingual headings. The closing quotes are indented eight
        /// spaces and the content twelve, so each line keeps four leading spaces. That matches the
        /// four-space indent of the builder text it is spliced into through {{{ZatcaLines}}}.
        /// Editing this constant changes all four ZATCA documents built by those two methods at
        /// once.
        /// </summary>
        private const string ZatcaLines = 
        """
            <table style="width:100%; border-collapse:collapse; margin-top:12px; font-size:10.5px;">
                <thead>
                    <tr style="background:#0f172a; color:#ffffff;">
                        <th style="padding:5px; text-align:left;">#</th>
                        <th style="padding:5px; text-align:left;">Description<br/>الوصف</th>
                        <th style="padding:5px; text-align:right;">Qty<br/>الكمية</th>
                        <th style="padding:5px; text-align:right;">Unit price<br/>سعر الوحدة</th>
                        <th style="padding:5px; text-align:right;">Discount<br/>الخصم</th>
                        <th style="padding:5px; text-align:right;">Taxable<br/>الخاضع للضريبة</th>
                        <th style="padding:5px; text-align:right;">VAT %<br/>النسبة</th>
                        <th style="padding:5px; text-align:right;">VAT<br/>الضريبة</th>
                        <th style="padding:5px; text-align:right;">Total incl. VAT<br/>الإجمالي شامل الضريبة</th>
                    </tr>
                </thead>
                <tbody>
                    {{#Details}}
                    <tr style="border-bottom:1px solid #e2e8f0;">
                        <td style="padding:5px; vertical-align:top;">{{SlNo}}</td>
                        <td style="padding:5px; vertical-align:top;">{{ItemName}}<div dir="rtl" style="text-align:left; color:#475569;">{{ItemRegionalName}}</div><div style="color:#94a3b8; font-size:9px;">{{Description}}</div></td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{Qty}} {{UnitCode}}</td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{Rate}}</td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{TotalDiscount}}</td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{LineTaxableAmount}}</td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{TaxRate}}</td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{LineTaxAmount}}</td>
                        <td style="padding:5px; text-align:right; vertical-align:top;">{{LineAmountWithTax}}</td>
                    </tr>
                    {{/Details}}
                </tbody>
            </table>
        """;

        /// <summary>The standard invoice: English / Arabic, ZATCA layout with the QR code.</summary>
        private static readonly string DefaultTaxInvoiceTemplate = ItemDocument(
            titleEn: "{{ZatcaTitle}}",
            titleAr: "{{ZatcaTitleAr}}",
            partyEn: "Customer",
            partyAr: "العميل",
            partyName: "{{CustomerName}}",
            partyCode: "{{CustomerCode}}",
            info: new[]
            {
                    ("Invoice no.", "رقم الفاتورة", "{{FullVchNo}}"),
                    ("Issue date", "تاريخ الإصدار", "{{IssueDateTime}}"),
                    ("Supply date", "تاريخ التوريد", "{{VchDateTime}}"),
                    ("Due date", "تاريخ الاستحقاق", "{{DueDate}}"),
                    ("Reference", "المرجع", "{{RefNumber}}"),
            },
            prices: true, qr: true,
            signLeft: ("Received by", "المستلم"),
            signRight: ("Authorised signature", "التوقيع"),
            zatca: true);

        /// <summary>
        /// Built once at type initialization. ZatcaDocument renders the header, this info row,
        /// ZatcaParties, ZatcaLines and ZatcaTotals into one string. Each tuple becomes one info
        /// cell through ZatcaInfoCell, in the order given, so these five tuples make five
        /// side-by-side cells. The value part goes in as raw markup, which is why it can carry bold
        /// text and an rtl span around the Arabic sale type. For example ("Due date", "تاريخ
        /// الاستحقاق", "{{DueDate}}") yields a cell with a small grey label, "Due date / " followed
        /// by the Arabic in an rtl span, above the {{DueDate}} slot.
        /// </summary>
        private static readonly string ZatcaTaxInvoiceTemplate = ZatcaDocument(
            ("Invoice no.", "رقم الفاتورة", "<b>{{FullVchNo}}</b>"),
            ("Issue date", "تاريخ الإصدار", "{{IssueDateTime}}"),
            ("Supply date", "تاريخ التوريد", "{{VchDateTime}}"),
            ("Due date", "تاريخ الاستحقاق", "{{DueDate}}"),
            ("Sale type", "نوع البيع", "{{SaleType}} / <span dir=\"rtl\">{{SaleTypeAr}}</span>"));

        /// <summary>
        /// Credit note from the same ZatcaDocument builder; only the info row differs. It points at
        /// the source invoice with {{SourceInvoiceFullVchNo}} and {{SourceInvoiceDateText}} and
        /// shows {{Reason}}. The builder passes the {{ZatcaTitle}} and {{ZatcaTitleAr}} slots, not
        /// fixed text, to DocumentHeader. Whether the print reads as a credit note therefore
        /// depends on the values filled in, not on this layout. As in the invoice, the document
        /// number is wrapped in bold.
        /// </summary>
        private static readonly string ZatcaCreditNoteTemplate = ZatcaDocument(
            ("Credit note no.", "رقم الإشعار", "<b>{{FullVchNo}}</b>"),
            ("Issue date", "تاريخ الإصدار", "{{IssueDateTime}}"),
            ("Against invoice", "مقابل الفاتورة", "{{SourceInvoiceFullVchNo}}"),
            ("Invoice date", "تاريخ الفاتورة", "{{SourceInvoiceDateText}}"),
            ("Reason", "السبب", "{{Reason}}"));

        /// <summary>
        /// Phase 2 invoice with the same info tuples as the tax invoice, except that the fifth cell
        /// shows {{RefNumber}} as reference instead of the sale type. ZatcaPhase2Document frames
        /// them with its own letterhead and a company footer. The letterhead carries logo, VAT and
        /// CR numbers in both languages; the footer repeats the names and {{NationalAddress}}. The
        /// title sits beside a 110px QR code, and colours come from the P2 constants.
        /// </summary>
        private static readonly string ZatcaPhase2InvoiceTemplate = ZatcaPhase2Document(
            ("Invoice no.", "رقم الفاتورة", "<b>{{FullVchNo}}</b>"),
            ("Issue date", "تاريخ الإصدار", "{{IssueDateTime}}"),
            ("Supply date", "تاريخ التوريد", "{{VchDateTime}}"),
            ("Due date", "تاريخ الاستحقاق", "{{DueDate}}"),
            ("Reference", "المرجع", "{{RefNumber}}"));

        /// <summary>
        /// Phase 2 credit note, built from the same info tuples as ZatcaCreditNoteTemplate but
        /// passed to the Phase 2 builder. The two credit-note prints therefore differ only in
        /// frame, header, colours and footer, and share the parties, lines and totals blocks.
        /// </summary>
        private static readonly string ZatcaPhase2CreditNoteTemplate = ZatcaPhase2Document(
            ("Credit note no.", "رقم الإشعار", "<b>{{FullVchNo}}</b>"),
            ("Issue date", "تاريخ الإصدار", "{{IssueDateTime}}"),
            ("Against invoice", "مقابل الفاتورة", "{{SourceInvoiceFullVchNo}}"),
            ("Invoice date", "تاريخ الفاتورة", "{{SourceInvoiceDateText}}"),
            ("Reason", "السبب", "{{Reason}}"));

        /// <summary>One labelled cell of a ZATCA document's info row.</summary>
        private static string ZatcaInfoCell(string en, string ar, string value) =>
            $"<td style=\"padding:6px 8px; vertical-align:top; border-right:1px solid #e2e8f0;\"><div style=\"font-size:9.5px; color:#64748b;\">{en} / <span dir=\"rtl\">{ar}</span></div><div style=\"margin-top:2px;\">{value}</div></td>";

        /// <summary>Seller and buyer side by side: names in English and Arabic, VAT and CR numbers and the
        /// full national address of both, as ZATCA asks for.</summary>
        private static string ZatcaParties()
        {
            // Each tuple holds the English label, the Arabic label, the seller value and the buyer
            // value. The seller side uses company placeholders such as {{BuildingNo}} and
            // {{CityName}}; the buyer side uses the Customer-prefixed ones. These are plain string
            // literals, not interpolated, so the double braces reach the output unchanged as
            // placeholders. Element order matters: the row builder below reads Item1 to Item4 by
            // position, so swapping the last two would swap seller and buyer.
            var rows = new[]
            {
                ("Name", "الاسم", "<b>{{CompanyRegName}}</b><div dir=\"rtl\">{{CompanyRegRegionalName}}</div>", "<b>{{CustomerName}}</b><div dir=\"rtl\">{{CustomerRegionalName}}</div>"),
                ("VAT no.", "الرقم الضريبي", "{{CompanyVatRegNumber}}", "{{CustomerTaxNumber}}"),
                ("CR no.", "السجل التجاري", "{{CompanyRegNumber}}", "{{CustomerCrNumber}}"),
                ("Building no.", "رقم المبنى", "{{BuildingNo}}", "{{CustomerBuildingNo}}"),
                ("Street", "الشارع", "{{StreetName}}", "{{CustomerStreetName}}"),
                ("District", "الحي", "{{District}}", "{{CustomerDistrict}}"),
                ("City", "المدينة", "{{CityName}}", "{{CustomerCity}}"),
                ("Country", "الدولة", "{{CountryName}}", "{{CustomerCountry}}"),
                ("Postal code", "الرمز البريدي", "{{PostalCode}}", "{{CustomerPostalCode}}"),
                ("Additional no.", "الرقم الإضافي", "{{AdditionalNo}}", "{{CustomerAdditionalNo}}"),
            };

            // Turns each tuple into one table row of six cells: English label, seller value and
            // Arabic label, then the same two labels around the buyer value. Widths of 14, 26 and
            // 10 percent give 50 percent per side, matching the two colspan=3 header cells. The
            // left border on the fourth cell draws the divider. For example ("City", "المدينة",
            // "{{CityName}}", "{{CustomerCity}}") becomes City, {{CityName}}, المدينة, City,
            // {{CustomerCity}}, المدينة. The ten rows are joined with newlines, and each starts
            // with eight spaces to line up in the table text.
            var cells = string.Join("\n", rows.Select(r =>
                $"        <tr><td style=\"padding:3px 8px; color:#64748b; width:14%;\">{r.Item1}</td><td style=\"padding:3px 8px; width:26%;\">{r.Item3}</td><td dir=\"rtl\" style=\"padding:3px 8px; color:#64748b; width:10%;\">{r.Item2}</td>" +
                $"<td style=\"padding:3px 8px; color:#64748b; width:14%; border-left:1px solid #cbd5e1;\">{r.Item1}</td><td style=\"padding:3px 8px; width:26%;\">{r.Item4}</td><td dir=\"rtl\" style=\"padding:3px 8px; color:#64748b; width:10%;\">{r.Item2}</td></tr>"));

            // In a $$$ raw string only triple braces are interpolation, so {{{cells}}} inserts the
            // rows. The closing quotes sit at column 0, so no indentation is stripped.
            // ZatcaParties builds the string afresh on every call. The four static ZATCA fields
            // each call a builder once, so this table is produced four times during type
            // initialization.
            return $$$"""
    <table style="width:100%; border-collapse:collapse; margin-top:10px; border:1px solid #cbd5e1;">
        <tr style="background:#f1f5f9;">
            <td colspan="3" style="padding:5px 8px; font-weight:bold;">Seller / <span dir="rtl">البائع</span></td>
            <td colspan="3" style="padding:5px 8px; font-weight:bold; border-left:1px solid #cbd5e1;">Buyer / <span dir="rtl">المشتري</span></td>
        </tr>
{{{cells}}}
    </table>
""";
        }

        // Totals, amount in words and note of the ZATCA documents.
        private const string ZatcaTotals = """
    <table style="width:100%; border-collapse:collapse; margin-top:10px;">
        <tr>
            <td style="width:55%; vertical-align:top; padding-right:16px;">
                <div style="font-size:10px; text-transform:uppercase; color:#64748b;">Amount in words / المبلغ كتابة</div>
                <div style="font-weight:bold;">{{AmountInWords}}</div>
                <div style="font-weight:bold; direction:rtl; text-align:right; margin-top:4px;">{{AmountInWordsAr}}</div>
                <div style="font-size:10px; text-transform:uppercase; color:#64748b; margin-top:10px;">Note / ملاحظات</div>
                <div>{{Note}}</div>
            </td>
            <td style="vertical-align:top;">
                <table style="width:100%; border-collapse:collapse;">
                    <tr><td style="padding:3px 4px;">Total excl. VAT / الإجمالي غير شامل الضريبة</td><td style="padding:3px 4px; text-align:right;">{{TotalAmount}}</td></tr>
                    <tr><td style="padding:3px 4px;">Discount / الخصم</td><td style="padding:3px 4px; text-align:right;">{{TotalDiscountAmount}}</td></tr>
                    <tr><td style="padding:3px 4px;">Taxable amount / المبلغ الخاضع للضريبة</td><td style="padding:3px 4px; text-align:right;">{{TotalTaxableAmount}}</td></tr>
                    <tr><td style="padding:3px 4px;">Total VAT / إجمالي ضريبة القيمة المضافة</td><td style="padding:3px 4px; text-align:right;">{{TotalTaxAmount}}</td></tr>
                    <tr><td style="padding:3px 4px;">Round off / التقريب</td><td style="padding:3px 4px; text-align:right;">{{RoundOffAmount}}</td></tr>
                    <tr style="background:#0f172a; color:#ffffff; font-weight:bold;"><td style="padding:5px 4px;">Total incl. VAT ({{CurrencyCode}}) / الإجمالي شامل الضريبة</td><td style="padding:5px 4px; text-align:right;">{{TotalAmountWithTax}}</td></tr>
                </table>
            </td>
        </tr>
    </table>
""";

        /// <summary>The KSA tax / simplified tax document with the national address: bilingual header with the
        /// QR code, the info row, seller and buyer, VAT per line and the totals.</summary>
        private static string ZatcaDocument(params (string En, string Ar, string Value)[] info) => $$$"""
<div style="font-family:Arial, Tahoma, sans-serif; font-size:11px; color:#1f2937; padding:20px;">
{{{DocumentHeader("{{ZatcaTitle}}", "{{ZatcaTitleAr}}", true)}}}
    <table style="width:100%; border-collapse:collapse; margin-top:12px; border:1px solid #cbd5e1; background:#f8fafc;">
        <tr>
{{{string.Join("\n", info.Select(i => "            " + ZatcaInfoCell(i.En, i.Ar, i.Value)))}}}
        </tr>
    </table>
{{{ZatcaParties()}}}
{{{ZatcaLines}}}
{{{ZatcaTotals}}}
</div>
""";

        /// <summary>The KSA Phase 2 print: English / Arabic letterhead, the title next to the QR code, the info
        /// row, seller and buyer side by side, VAT per line, the totals and a company footer.</summary>
        private static string ZatcaPhase2Document(params (string En, string Ar, string Value)[] info) => $$$"""
<div style="font-family:'Segoe UI', Tahoma, Arial, sans-serif; font-size:10.5px; color:#1f2937; padding:16px;">
    <table style="width:100%; border-collapse:collapse; border-bottom:3px solid {{{P2Navy}}};">
        <tr>
            <td style="width:40%; vertical-align:middle; padding-bottom:8px;">
                <div style="font-size:18px; font-weight:bold; color:{{{P2Navy}}};">{{CompanyRegName}}</div>
                <div style="color:{{{P2Muted}}};">VAT No. {{CompanyVatRegNumber}} &nbsp;·&nbsp; CR No. {{CompanyRegNumber}}</div>
            </td>
            <td style="width:20%; text-align:center; vertical-align:middle; padding-bottom:8px;">
                <img src="data:image/png;base64,{{CompanyLogoBase64}}" style="max-height:70px; max-width:120px;" />
            </td>
            <td dir="rtl" style="width:40%; text-align:right; vertical-align:middle; padding-bottom:8px;">
                <div style="font-size:20px; font-weight:bold; color:{{{P2Navy}}};">{{CompanyRegRegionalName}}</div>
                <div style="color:{{{P2Muted}}};">الرقم الضريبي {{CompanyVatRegNumber}} &nbsp;·&nbsp; السجل التجاري {{CompanyRegNumber}}</div>
            </td>
        </tr>
    </table>
    <div style="border-top:1px solid {{{P2Gold}}}; margin-top:2px;"></div>

    <table style="width:100%; border-collapse:collapse; margin-top:10px;">
        <tr>
            <td style="vertical-align:middle;">
                <div style="font-size:18px; font-weight:bold; letter-spacing:.5px; color:{{{P2Navy}}};">{{ZatcaTitle}}</div>
                <div dir="rtl" style="text-align:left; font-size:16px; font-weight:bold; color:{{{P2Gold}}};">{{ZatcaTitleAr}}</div>
            </td>
            <td style="width:120px; text-align:right; vertical-align:top;">
                <img src="data:image/png;base64,{{EInvoiceQrImageBase64}}" style="width:110px; height:110px;" />
            </td>
        </tr>
    </table>

    <table style="width:100%; border-collapse:collapse; margin-top:8px; border:1px solid {{{P2Line}}}; background:{{{P2Tint}}};">
        <tr>
{{{string.Join("\n", info.Select(i => "            " + ZatcaInfoCell(i.En, i.Ar, i.Value)))}}}
        </tr>
    </table>
{{{ZatcaParties()}}}
{{{ZatcaLines}}}
{{{ZatcaTotals}}}

    <div style="margin-top:24px; border-top:1px solid {{{P2Line}}}; padding-top:6px; text-align:center; color:{{{P2Muted}}};">
        <div><b style="color:{{{P2Navy}}};">{{CompanyRegName}}</b> &nbsp;·&nbsp; <span dir="rtl">{{CompanyRegRegionalName}}</span></div>
        <div>{{NationalAddress}}</div>
        <div><bdi>VAT No.</bdi> / <bdi>الرقم الضريبي</bdi> <bdi>{{CompanyVatRegNumber}}</bdi> &nbsp;·&nbsp; <bdi>C.R No.</bdi> / <bdi>السجل التجاري</bdi> <bdi>{{CompanyRegNumber}}</bdi></div>
    </div>
</div>
""";
    }
}
