/*
 * Holds the language choice for one scheduled email and derives from it the culture, text
 * direction, alignment words and translated strings that the builders use. T looks up an English
 * literal in a static ordinal dictionary. The formatting overload applies Culture after
 * translation, so an Arabic template's placeholders and format specifiers are filled using the
 * custom ar-AE culture. The Arabic culture is built once per process and shared read-only by every
 * instance.
 */
using System.Globalization;

namespace FiscalApp.Lib.Services;

/// <summary>
/// Dictionary-based EN/AR helpers for the scheduled-email builders. Arabic emails
/// always use the Gregorian calendar with Latin digits and invariant number
/// formatting (project rule). English literals fall back to themselves, so
/// untranslated text simply stays English; translations live in <see cref="Strings"/>.
/// </summary>
public sealed class EmailText
{
    private static readonly CultureInfo ArabicCulture = BuildArabicCulture();

    public bool Arabic { get; }

    public EmailText(bool arabic) => Arabic = arabic;

    /// <summary>ar-AE with Gregorian calendar and Latin digits; invariant numbers.</summary>
    public CultureInfo Culture => Arabic ? ArabicCulture : CultureInfo.InvariantCulture;

    /// <summary>
    /// These values suit the HTML dir attribute; Start and End give the leading and trailing sides
    /// for text-align, swapped in right-to-left mode.
    /// </summary>
    public string Dir => Arabic ? "rtl" : "ltr";

    public string Start => Arabic ? "right" : "left";

    public string End => Arabic ? "left" : "right";

    /// <summary>
    /// The lookup is exact and case-sensitive, so a key that differs by a single character or
    /// punctuation mark returns the English text; in English mode the dictionary is not consulted.
    /// </summary>
    public string T(string english) => Arabic && Strings.TryGetValue(english, out var ar) ? ar : english;

    /// <summary>
    /// Translation happens before formatting, so each Arabic value must use the same placeholder
    /// indexes as its key. Example: T("{0} days", 5) gives "5 days" in English; in Arabic the
    /// translated template receives 5 and prints it with invariant digits.
    /// </summary>
    public string T(string format, params object[] args) => string.Format(Culture, T(format), args);

    // The .NET ar-AE culture already uses the Gregorian calendar with Latin
    // digits; the explicit assignment keeps the culture definition future-proof.
    private static CultureInfo BuildArabicCulture()
    {
        // GetCultureInfo returns a cached read-only instance, so it is cloned before its calendar
        // and number format are changed.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("ar-AE").Clone();
        culture.DateTimeFormat.Calendar = new GregorianCalendar();
        // Replacing the whole NumberFormat gives '.' as the decimal separator and ',' for
        // grouping, so an amount prints the same as in English output.
        culture.NumberFormat = (System.Globalization.NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        // It is made read-only because the single static instance is handed out to every
        // EmailText.
        return CultureInfo.ReadOnly(culture);
    }

    /// <summary>
    /// Index initializers use the indexer setter, so a repeated key does not throw; the later value
    /// replaces the earlier one. Values such as {0:dd MMM yyyy} keep their format specifier, so
    /// dates render with the Arabic culture's month names in the Gregorian calendar.
    /// </summary>
    private static readonly Dictionary<string, string> Strings = new(StringComparer.Ordinal)
    {
        // ---- Daily Pulse email (DailyPulseEmailBuilder) ----
        ["{0} compared with {1} · amounts {2} VAT"] = "{0} مقارنة مع {1} · المبالغ {2} ضريبة القيمة المضافة",
        ["incl."] = "شاملة", ["excl."] = "بدون",
        ["Key figures"] = "الأرقام الرئيسية", ["This period"] = "هذه الفترة", ["Previous"] = "السابق",
        ["Change"] = "التغير", ["Net sales"] = "صافي المبيعات", ["Gross profit"] = "إجمالي الربح",
        ["Margin"] = "الهامش", ["Invoices"] = "الفواتير", ["Customers billed"] = "العملاء المفوترون",
        ["Collections"] = "التحصيلات", ["Returns"] = "المرتجعات", ["Cancelled invoices"] = "الفواتير الملغاة",
        ["Net profit (accounts)"] = "صافي الربح (الحسابات)",
        ["Target achievement"] = "تحقيق الأهداف", ["Target"] = "الهدف", ["Actual"] = "الفعلي",
        ["Achieved"] = "المحقق",
        ["Branches"] = "الفروع", ["Branch"] = "الفرع", ["Salespeople"] = "المندوبون", ["Salesperson"] = "المندوب",
        ["Receivables on {0:dd MMM yyyy}"] = "الذمم المدينة في {0:dd MMM yyyy}",
        ["Amount"] = "المبلغ", ["Outstanding"] = "المستحق", ["Overdue"] = "المتأخر",
        ["Average days to collect"] = "متوسط أيام التحصيل", ["Largest overdue"] = "أكبر المتأخرات",
        ["Oldest"] = "الأقدم", ["{0} days"] = "{0} يوم",
        ["Cancellations by reason"] = "الإلغاءات حسب السبب", ["Reason"] = "السبب", ["Value"] = "القيمة",
        ["Sent automatically by FiscalApp ({0}). Sales figures are net of returns; net profit is from posted journal entries."]
            = "أُرسلت تلقائيًا من FiscalApp ({0}). أرقام المبيعات صافية بعد المرتجعات؛ وصافي الربح من القيود المرحّلة.",

        // ---- Memorized Transactions due reminder (MemorizedDueReminderBuilder) ----
        ["Transactions to post: {0} due on {1:dd MMM yyyy}"] = "معاملات للترحيل: {0} مستحقة في {1:dd MMM yyyy}",
        ["Memorized transactions to post"] = "المعاملات المحفوظة المطلوب ترحيلها",
        ["Name"] = "الاسم", ["Type"] = "النوع", ["Party"] = "الطرف", ["Due"] = "الاستحقاق",
        ["{0} occurrences due"] = "{0} مواعيد مستحقة", ["in {0} day(s)"] = "بعد {0} يوم",
        ["Invoice"] = "فاتورة", ["Bill"] = "فاتورة مشتريات", ["Journal Voucher"] = "قيد يومية", ["Expense"] = "مصروف",
        ["Open Memorized Transactions in FiscalApp to review and post each one. Nothing is posted automatically. Amounts are from when each transaction was memorized."]
            = "افتح المعاملات المحفوظة في FiscalApp لمراجعة كل منها وترحيلها. لا يُرحَّل أي شيء تلقائيًا. المبالغ كما كانت عند حفظ كل معاملة.",

        // ---- Expiring Documents reminder (ExpiringDocumentsReminderBuilder) ----
        ["Documents: {0} expired, {1} expiring soon"] = "الوثائق: {0} منتهية، {1} تنتهي قريبًا",
        ["Documents: {0} expiring soon"] = "الوثائق: {0} تنتهي قريبًا",
        ["Expiring documents"] = "الوثائق المنتهية والقريبة من الانتهاء",
        ["For"] = "الجهة", ["Document"] = "الوثيقة", ["Number"] = "الرقم", ["Expires"] = "تاريخ الانتهاء",
        ["Expired {0} day(s) ago"] = "انتهت منذ {0} يوم", ["Expires today"] = "تنتهي اليوم",
        ["Company"] = "الشركة", ["Employee"] = "موظف", ["Fixed Asset"] = "أصل ثابت", ["Other"] = "أخرى",
        ["ID / Iqama"] = "الهوية / الإقامة", ["Passport"] = "جواز السفر",
        ["Labour card / work permit"] = "بطاقة العمل / رخصة العمل", ["Contract"] = "العقد",
        ["Open Expiring Documents in FiscalApp to renew them and attach the new copies. A renewed document stops appearing here."]
            = "افتح الوثائق المنتهية في FiscalApp لتجديدها وإرفاق النسخ الجديدة. الوثيقة المجددة لا تظهر هنا بعد ذلك.",
    };
}
