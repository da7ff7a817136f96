/*
 * Seeds a company's payroll defaults and defines the built-in chart-of-accounts templates.
 * SeedHrDefaultsAsync runs on the caller's connection and transaction and adds payroll voucher
 * types, a payslip template, the singleton payroll setting, pay components and social insurance
 * rates. Each step is guarded by NOT EXISTS, COALESCE or an empty-table count, so running it again
 * adds nothing twice. BuiltInCharts builds the standard chart plus business-type variants through
 * Extend, ValidateChart reports structural problems in any chart, and SeedChartLibraryAsync stores
 * each built-in chart as JSON, refreshing only rows marked built-in.
 */
using Dapper;
using FiscalApp.Models.CompanyModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        /// <summary>
        /// One row per scheme, part and effective date, kept as yyyy-MM-dd text and parsed at
        /// insert. A scheme and part can repeat with later dates; for example, scheme 2 Annuities
        /// steps from 9 to 11 over five rows. A null cap or below value is stored as NULL.
        /// </summary>
        private static (int scheme, string part, string from, decimal employee, decimal employer,
            decimal? cap, decimal? below)[] DefaultSocialInsuranceRates() =>
            [
                (1, "Annuities", "2000-01-01", 9, 9, 45000, null),
                (1, "SANED", "2000-01-01", 0.75m, 0.75m, 45000, null),
                (1, "Occupational hazards", "2000-01-01", 0, 2, 45000, null),
                (2, "Annuities", "2024-07-03", 9, 9, 45000, null),
                (2, "Annuities", "2025-07-03", 9.5m, 9.5m, 45000, null),
                (2, "Annuities", "2026-07-03", 10, 10, 45000, null),
                (2, "Annuities", "2027-07-03", 10.5m, 10.5m, 45000, null),
                (2, "Annuities", "2028-07-03", 11, 11, 45000, null),
                (2, "SANED", "2024-07-03", 0.75m, 0.75m, 45000, null),
                (2, "Occupational hazards", "2024-07-03", 0, 2, 45000, null),
                (3, "Occupational hazards", "2000-01-01", 0, 2, 45000, null),
                (4, "Pension", "2023-10-31", 11, 15, null, null),
                (4, "Government share", "2023-10-31", 0, -2.5m, null, 20000),
                (5, "Pension", "2000-01-01", 5, 12.5m, null, null)
            ];

        /// <summary>
        /// Nothing here commits or rolls back; it relies on the caller's transaction, and every
        /// statement passes that transaction so all rows land or fail together. The country check
        /// runs first because it decides the weekend, the overtime rate and which pay component set
        /// is used.
        /// </summary>
        private async Task SeedHrDefaultsAsync(IDbConnection cn, IDbTransaction transaction, Company company)
        {
            // Subquery template whose {0} is filled by string.Format with either a quoted literal
            // such as '220004' or a parameter name such as @AccNumber. It takes the first
            // non-group account with that number and yields NULL when none exists.
            const string accountByNumber = "(SELECT `Id` FROM `TblAccount` WHERE `AccNumber` = {0} AND `IsGroup` = 0 LIMIT 1)";

            // True only when the resolved VAT country is exactly "AE"; any other result, including
            // null, takes the non-UAE defaults below.
            var uae = await ResolveVatCountryAsync(cn, transaction, company) == "AE";

            // Fixed Id 51 lets later statements find this type. The insert is skipped if Id 51 or
            // code PAYR already exists, so another type already holding Id 51 also blocks it.
            await cn.ExecuteAsync(@"
INSERT INTO `TblVoucherType` (`Id`, `Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`)
SELECT 51, 'Payroll', 'PAYR', 'Monthly payroll run', 0, 'PAY-', 5, 2
WHERE NOT EXISTS (SELECT 1 FROM `TblVoucherType` WHERE `Id` = 51 OR `Code` = 'PAYR');", null, transaction, 180);

            // Same guard as the Payroll type, for Id 52 and code SALP.
            await cn.ExecuteAsync(@"
INSERT INTO `TblVoucherType` (`Id`, `Name`, `Code`, `Description`, `IsUserDefined`, `PrefixString`, `SufixLength`, `AccountPostingMethod`)
SELECT 52, 'Salary Payment', 'SALP', 'Salary payment', 0, 'SPAY-', 5, 2
WHERE NOT EXISTS (SELECT 1 FROM `TblVoucherType` WHERE `Id` = 52 OR `Code` = 'SALP');", null, transaction, 180);

            // Seed the payslip template only while the Payroll voucher type has no templates.
            if (await cn.ExecuteScalarAsync<bool>(@"
SELECT (SELECT COUNT(*) FROM `TblVoucherType` WHERE `Id` = 51 AND `Code` = 'PAYR') = 1
   AND (SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = 51) = 0;", null, transaction))
            {
                // MIN over TblAppUser always returns one row, even when no master user exists, so
                // exactly one template is inserted and its author falls back to user 1. The guard
                // above also requires that Id 51 really is PAYR before this runs.
                await cn.ExecuteAsync(@"
INSERT INTO `TblVoucherTemplate` (`VchTypeId`, `Name`, `IsDefault`, `HtmlContent`, `PageSize`, `Orientation`, `UserIdAdd`)
SELECT 51, 'Payslip (bilingual)', 1, @HtmlContent, 'A4', 'Portrait', COALESCE(MIN(`Id`), 1)
FROM `TblAppUser` WHERE `IsMaster` = 1;",
                    new { HtmlContent = PayslipTemplate }, transaction, 180);
            }

            // Creates settings row 1 only when absent, so a later change of VAT country does not
            // alter an existing row. UAE gets weekend "6,0" and an overtime rate of 1.25; all
            // others get "5,6" and 1.50; the rest-day rate is 1.50 either way.
            await cn.ExecuteAsync(@"
INSERT INTO `TblPayrollSetting` (`Id`, `WeekendDays`, `OvertimeRate`, `OvertimeRateRestDay`)
SELECT 1, @Weekend, @Rate, 1.50 WHERE NOT EXISTS (SELECT 1 FROM `TblPayrollSetting` WHERE `Id` = 1);",
                new { Weekend = uae ? "6,0" : "5,6", Rate = uae ? 1.25m : 1.50m }, transaction, 180);

            // COALESCE keeps any account already chosen and fills only empty links. If no
            // non-group account carries the number, the subquery gives NULL and the column stays
            // empty, so a later run can still fill it once the account exists.
            await cn.ExecuteAsync($@"
UPDATE `TblPayrollSetting` SET
    `AccIdSalariesPayable` = COALESCE(`AccIdSalariesPayable`, {string.Format(accountByNumber, "'220004'")}),
    `AccIdSocialInsurancePayable` = COALESCE(`AccIdSocialInsurancePayable`, {string.Format(accountByNumber, "'220005'")}),
    `AccIdSocialInsuranceExpense` = COALESCE(`AccIdSocialInsuranceExpense`, {string.Format(accountByNumber, "'610004'")})
WHERE `Id` = 1;", transaction: transaction, commandTimeout: 180);

            // Flattens each default component into named fields used as Dapper parameters; the
            // nested tuple in Item8 supplies the end-of-service, leave, proration, variable-pay,
            // account-number and sort values. Passing !uae selects the component set for non-UAE
            // companies.
            var components = DefaultPayComponents(!uae).Select(c => (c.Code, c.Name, Arabic: c.Regional, c.Kind, c.CalcType, c.Role, InSi: c.Gosi,
                InEos: c.Item8.Eos, InLeave: c.Item8.Leave, Prorated: c.Item8.Prorated, Variable: c.Item8.Variable, AccNumber: c.Item8.Account, Sort: c.Item8.Sort)).ToList();

            // Inserts the full set only into an empty table. If any row exists, including
            // user-created ones, the repair branch below runs instead and no missing components
            // are added.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblPayComponent`;", null, transaction) == 0)
            {
                // Each row looks up its account through the subquery with @AccNumber as a
                // parameter. A component whose account number matches no posting account is still
                // inserted, with a NULL AccId.
                foreach (var c in components)
                    await cn.ExecuteAsync($@"
INSERT INTO `TblPayComponent` (`Code`, `Name`, `RegionalName`, `Kind`, `CalcType`, `SystemRole`, `InSocialInsuranceWage`, `InEndOfServiceWage`,
    `InLeaveWage`, `ProratedByDays`, `IsVariablePay`, `AccId`, `SortOrder`)
VALUES (@Code, @Name, @Arabic, @Kind, @CalcType, @Role, @InSi, @InEos, @InLeave, @Prorated, @Variable, {string.Format(accountByNumber, "@AccNumber")}, @Sort);",
                        new { c.Code, c.Name, c.Arabic, c.Kind, c.CalcType, c.Role, c.InSi, c.InEos, c.InLeave, c.Prorated,
                              c.Variable, c.AccNumber, c.Sort },
                        transaction, 180);
            }
            else
            {
                // Existing database from the first seed: give the account back to components that lost it when
                // the account column was split per system (otherwise they pay without posting).
                foreach (var c in components)
                    await cn.ExecuteAsync($"UPDATE `TblPayComponent` SET `AccId` = {string.Format(accountByNumber, "@AccNumber")} WHERE `Code` = @Code AND `AccId` IS NULL;",
                        new { c.Code, c.AccNumber }, transaction, 180);
            }

            // Rates are seeded only into an empty table. Once any rate exists, rows from the
            // default list that are missing are not added.
            if (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblSocialInsuranceRate`;", null, transaction) == 0)
            {
                // The text date becomes a DateTime, so "2024-07-03" is stored as that date. Null
                // cap and below values reach the database as NULL.
                foreach (var r in DefaultSocialInsuranceRates())
                    await cn.ExecuteAsync(@"
INSERT INTO `TblSocialInsuranceRate` (`Scheme`, `Part`, `EffectiveFrom`, `EmployeeRate`, `EmployerRate`, `WageCap`, `AppliesBelowWage`)
VALUES (@Scheme, @Part, @From, @Employee, @Employer, @Cap, @Below);",
                        new { r.scheme, r.part, From = DateTime.Parse(r.from), r.employee, r.employer, r.cap, r.below }, transaction, 180);
            }
        }

        // ----- chart of accounts templates ----------------------------------------------------------------

        private static ChartTemplateAccount Acc(string no, string group, int type, string name, string arabic,
            string? description = null) => new()
            {
                No = no,
                Group = group,
                Type = type,
                Name = name,
                Arabic = arabic,
                Description = description
            };

        /// <summary>
        /// Builds a group header with IsGroup set, the only difference from Acc apart from
        /// assigning no parent or description here. ValidateChart requires any account naming it as
        /// Group to share its Type, as the type-5 children of 520000 do.
        /// </summary>
        private static ChartTemplateAccount Grp(string no, int type, string name, string arabic) => new()
        {
            No = no,
            IsGroup = true,
            Type = type,
            Name = name,
            Arabic = arabic
        };

        /// <summary>A business-type chart: the standard chart plus the extra accounts the type needs and the
        /// settings that post to them instead of the standard ones. Every account a setting posts to is
        /// locked.</summary>
        private static ChartTemplateContent Extend(IEnumerable<ChartTemplateAccount> extra,
            params (string Column, string No)[] preferences)
        {
            // Extra accounts are appended after the standard ones, and preferences then override
            // or add setting-to-account mappings on the same object before it is returned.
            var chart = StandardChart();
            chart.Accounts.AddRange(extra);

            // A later pair for the same column replaces an earlier one. For example, the
            // restaurant chart moves AccIdIncome to 410006 Food Sales.
            foreach (var (column, no) in preferences)
                chart.Preferences[column] = no;

            // Collects every preference target, including standard mappings that were not
            // overridden, so accounts in the standard chart that settings post to are locked as
            // well.
            var used = chart.Preferences.Values.ToHashSet();

            // Locks each account whose number matches a target, so duplicate numbers are all
            // locked.
            foreach (var account in chart.Accounts.Where(a => used.Contains(a.No)))
                account.Locked = true;

            return chart;
        }

        /// <summary>The charts this version of the app knows about: the standard one plus the business types.
        /// Built-in rows in the library are refreshed from these; the firm's own charts are never touched.</summary>
        internal static IReadOnlyList<(string Name, string BusinessType, string Description, ChartTemplateContent Content)> BuiltInCharts() =>
        [
            (BusinessTypes.NameOf("trading"), "trading", "The standard chart: retail and wholesale trading, with stock, VAT, payroll, fixed assets and bank accounts.", StandardChart()),

            (BusinessTypes.NameOf("restaurant"), "restaurant",
                "Food and beverage sales and costs, delivery apps, packaging and kitchen expenses. Menu sales go to Food Sales.",
                Extend(
                [
                    Acc("111004", "111000", 12, "Delivery Apps Receivable", "مستحقات تطبيقات التوصيل", "Sales collected by delivery apps until they pay out"),
                    Acc("130003", "130000", 12, "Food Inventory", "مخزون المواد الغذائية"),
                    Acc("130004", "130000", 12, "Beverage Inventory", "مخزون المشروبات"),
                    Acc("130005", "130000", 12, "Packaging and Disposables", "مخزون مواد التغليف والاستهلاك"),
                    Acc("410006", "410000", 9, "Food Sales", "مبيعات الأطعمة"),
                    Acc("410007", "410000", 9, "Beverage Sales", "مبيعات المشروبات"),
                    Acc("410008", "410000", 9, "Delivery Charges Income", "إيرادات رسوم التوصيل"),
                    Acc("510005", "510000", 5, "Food Cost", "تكلفة الأطعمة"),
                    Acc("510006", "510000", 5, "Beverage Cost", "تكلفة المشروبات"),
                    Acc("510007", "510000", 5, "Packaging and Disposables Cost", "تكلفة مواد التغليف"),
                    Acc("620005", "620000", 7, "Kitchen Gas", "غاز المطبخ"),
                    Acc("630014", "630000", 7, "Kitchen and Dining Supplies", "مستلزمات المطبخ والصالة"),
                    Acc("640004", "640000", 7, "Delivery App Commissions", "عمولات تطبيقات التوصيل")
                ],
                ("AccIdIncome", "410006"), ("AccIdCogs", "510005"), ("AccIdAsset", "130003"))),

            (BusinessTypes.NameOf("services"), "services",
                "Service and consulting income, unbilled work, subcontractors and project costs. Sales go to Sales - Services.",
                Extend(
                [
                    Acc("140007", "140000", 12, "Unbilled Revenue", "إيرادات غير مفوترة", "Work done but not yet invoiced"),
                    Acc("410006", "410000", 9, "Consulting Fees", "أتعاب استشارية"),
                    Acc("410007", "410000", 9, "Maintenance and Support Contracts", "إيرادات عقود الصيانة والدعم"),
                    Acc("410008", "410000", 9, "Reimbursable Expenses Recovered", "مصروفات مستردة من العملاء"),
                    Acc("510005", "510000", 5, "Subcontractor Costs", "تكاليف مقاولي الباطن"),
                    Acc("510006", "510000", 5, "Direct Project Costs", "التكاليف المباشرة للمشاريع"),
                    Acc("510007", "510000", 5, "Reimbursable Expenses", "مصروفات قابلة للاسترداد")
                ],
                ("AccIdIncome", "410002"))),

            (BusinessTypes.NameOf("contracting"), "contracting",
                "Contract revenue and variations, work in progress, retention, billings in excess and direct project costs.",
                Extend(
                [
                    Acc("140007", "140000", 12, "Contract Work in Progress", "أعمال تحت التنفيذ", "Costs on contracts not yet billed"),
                    Acc("140008", "140000", 12, "Unbilled Contract Revenue", "إيرادات عقود غير مفوترة", "Contract revenue earned ahead of billing"),
                    Acc("220009", "220000", 13, "Billings in Excess of Revenue", "فواتير تتجاوز الإيرادات المكتسبة", "Contract billings ahead of the work done"),
                    Acc("220010", "220000", 13, "Accrued Subcontractor Costs", "مستحقات مقاولي الباطن"),
                    Acc("410006", "410000", 9, "Contract Revenue", "إيرادات العقود"),
                    Acc("410007", "410000", 9, "Variation Orders Revenue", "إيرادات أوامر التغيير"),
                    Acc("510005", "510000", 5, "Direct Materials - Projects", "مواد مباشرة للمشاريع"),
                    Acc("510006", "510000", 5, "Subcontractor Costs", "تكاليف مقاولي الباطن"),
                    Acc("510007", "510000", 5, "Direct Labour - Projects", "عمالة مباشرة للمشاريع"),
                    Acc("510008", "510000", 5, "Equipment Hire", "استئجار المعدات"),
                    Acc("510009", "510000", 5, "Site Expenses", "مصروفات المواقع")
                ],
                ("AccIdIncome", "410006"))),

            (BusinessTypes.NameOf("manufacturing"), "manufacturing",
                "Raw materials, work in progress and finished goods, direct costs and manufacturing overheads.",
                Extend(
                [
                    Acc("130003", "130000", 12, "Raw Materials", "المواد الخام"),
                    Acc("130004", "130000", 12, "Work in Progress", "إنتاج تحت التشغيل"),
                    Acc("130005", "130000", 12, "Finished Goods", "بضاعة تامة الصنع"),
                    Acc("130006", "130000", 12, "Packing Materials", "مواد التعبئة والتغليف"),
                    Acc("130007", "130000", 12, "Spare Parts and Consumables", "قطع الغيار والمستهلكات"),
                    Acc("510005", "510000", 5, "Direct Materials Consumed", "المواد المباشرة المستهلكة"),
                    Acc("510006", "510000", 5, "Direct Labour", "العمالة المباشرة"),
                    Grp("520000", 5, "Manufacturing Overheads", "التكاليف الصناعية غير المباشرة"),
                    Acc("520001", "520000", 5, "Factory Utilities", "مرافق المصنع"),
                    Acc("520002", "520000", 5, "Factory Repairs and Maintenance", "صيانة المصنع"),
                    Acc("520003", "520000", 5, "Factory Rent", "إيجار المصنع"),
                    Acc("520004", "520000", 5, "Indirect Labour", "العمالة غير المباشرة"),
                    Acc("520005", "520000", 5, "Depreciation - Plant and Machinery", "إهلاك الآلات والمعدات الصناعية")
                ],
                ("AccIdAsset", "130005"), ("AccIdInventoryUsage", "510005")))
        ];

        /// <summary>Problems with a chart as it stands: the things that would show up later as wrong numbers,
        /// wrong trees or unusable reports rather than as a message. An empty list means the chart is complete.</summary>
        internal static List<string> ValidateChart(ChartTemplateContent chart)
        {
            var problems = new List<string>();
            // Maps each account number to the first account that used it; later accounts with the
            // same number are reported, not stored.
            var byNo = new Dictionary<string, ChartTemplateAccount>();

            foreach (var account in chart.Accounts)
            {
                // Accounts without a number or name get no further checks and are never indexed,
                // so children naming them as group fail the parent check below.
                if (string.IsNullOrWhiteSpace(account.No) || string.IsNullOrWhiteSpace(account.Name))
                {
                    problems.Add("Every account needs a number and a name.");
                    continue;
                }

                // Only types 1 to 17 inclusive are accepted; the 5, 7, 9, 12 and 13 used in the
                // built-in charts pass.
                if (account.Type is < 1 or > 17)
                    problems.Add($"Account {account.No} has an unknown account type ({account.Type}).");

                // TryAdd fails on the second and later uses of a number, and the first account
                // keeps the slot used for parent lookups.
                if (!byNo.TryAdd(account.No, account))
                    problems.Add($"Account number {account.No} is used twice.");
            }

            // Accounts without a Group are top level and need no parent checks.
            foreach (var account in chart.Accounts.Where(a => a.Group is not null))
            {
                // The parent must be in the chart and be a group; pointing at a posting account
                // counts the same as pointing at a missing number.
                if (!byNo.TryGetValue(account.Group!, out var parent) || !parent.IsGroup)
                {
                    problems.Add($"Account {account.No} belongs to {account.Group}, which is not a group in the chart.");
                    continue;
                }

                // A child and its group must share a type; for example, 520001 and 520000 are both
                // type 5.
                if (parent.Type != account.Type)
                    problems.Add($"Account {account.No} and its group {parent.No} have different account types.");

                // Follow the chain up to the top: a group inside itself would loop forever in every report.
                var seen = new HashSet<string> { account.No };

                // Walks up through Group links and stops at an account with no Group or one whose
                // Group is not in the index. Because seen starts with the child, a chain that
                // returns to it is caught. For example, with A in B and B in A, seen holds A and
                // adds B, then A again fails and reports "Group A is inside itself". The break
                // ends the walk at the first repeat.
                for (var at = parent; at is not null; at = at.Group is not null && byNo.TryGetValue(at.Group, out var above) ? above : null)
                {
                    if (!seen.Add(at.No))
                    {
                        problems.Add($"Group {at.No} is inside itself.");
                        break;
                    }
                }
            }

            // Every setting has to say which account it posts to, and has to point at one that exists.
            foreach (var column in DefaultPreferenceAccounts.Select(p => p.Column).Where(c => !chart.Preferences.ContainsKey(c)))
                problems.Add($"The chart doesn't say which account {column} uses.");

            // An unknown column is reported and its target is not checked. For a known column, the
            // target must exist and must not be a group, since postings go to leaf accounts.
            foreach (var (column, no) in chart.Preferences)
            {
                if (!PreferenceAccountColumns.Contains(column))
                    problems.Add($"{column} is not a known setting.");
                else if (!byNo.TryGetValue(no, out var target) || target.IsGroup)
                    problems.Add($"{column} points to {no}, which is not an account in the chart.");
            }

            // Distinct drops repeated identical messages, so several blank accounts give one
            // "needs a number and a name" line; messages that differ, such as the same cycle
            // reached from different members, still appear separately.
            return problems.Distinct().ToList();
        }

        /// <summary>
        /// Uses the class's own ExecuteAsync without a transaction, so each chart is written on its
        /// own. On a duplicate key, the JSON, description and business type are replaced only when
        /// the stored row has IsBuiltIn = 1. A firm's own row keeps all its values, and Name and
        /// IsBuiltIn are never changed by the update.
        /// </summary>
        private async Task SeedChartLibraryAsync()
        {
            // One upsert per built-in chart, with the template content serialized to JSON by
            // System.Text.Json using default options.
            foreach (var (name, type, description, content) in BuiltInCharts())
            {
                await ExecuteAsync(@"
INSERT INTO `TblLibChartTemplate` (`Name`, `BusinessType`, `Description`, `AccountsJson`, `IsBuiltIn`)
VALUES (@Name, @BusinessType, @Description, @AccountsJson, 1)
ON DUPLICATE KEY UPDATE
    `AccountsJson` = IF(`IsBuiltIn` = 1, VALUES(`AccountsJson`), `AccountsJson`),
    `Description` = IF(`IsBuiltIn` = 1, VALUES(`Description`), `Description`),
    `BusinessType` = IF(`IsBuiltIn` = 1, VALUES(`BusinessType`), `BusinessType`);",
                    new
                    {
                        Name = name,
                        BusinessType = type,
                        Description = description,
                        AccountsJson = JsonSerializer.Serialize(content)
                    });
            }
        }
    }
}
