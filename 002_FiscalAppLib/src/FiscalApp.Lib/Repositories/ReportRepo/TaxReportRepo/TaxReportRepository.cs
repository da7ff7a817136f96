/*
 * Builds tax reports from posted sales and purchase documents and from journal entries on tax
 * accounts. LinesSql produces one UNION ALL subquery of per-line taxable and tax amounts,
 * converted by each document's exchange rate. The public report methods wrap that subquery in
 * their own grouping SQL, using the shared LineFilters and the parameter object from Params. Tax
 * templates are loaded separately into a dictionary, and TaxName, TaxRate and Category resolve
 * each line's TaxId against it, falling back to placeholders for unknown ids. The VAT return,
 * component, monthly and party reports aggregate further in memory, while the account reports read
 * journal entries and the ledger builds on the account summary for its opening balances.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.TaxReportRepo;

public class TaxReportRepository : MasterBase, ITaxReportRepository
{
    /// <summary>
    /// Category labels shared by TaxInfo.Category and GetVatReturnAsync, which matches categories
    /// by equality with these same constants; a TaxId with no template falls into the exempt one.
    /// </summary>
    const string ExemptCategory = "Exempt / Out of Scope";
    const string ZeroRatedCategory = "Zero Rated";
    const string StandardCategory = "Standard Rated";
    /// <summary>
    /// Name shown for any TaxId that has no tax template.
    /// </summary>
    const string NoTaxName = "(No Tax)";

    /// <summary>
    /// RefType values are written as string literals into the generated SQL and read back to tell
    /// sources apart in memory, so the Expense literal inside LinesSql must equal Expense.
    /// </summary>
    const string Invoice = "Invoice";
    const string CreditNote = "CreditNote";
    const string Bill = "Bill";
    const string Expense = "Expense";
    const string VendorCredit = "VendorCredit";

    /// <summary>
    /// Statuses counted in the reports. Each array is bound as a list parameter under its field
    /// name, and ItemSources refers to that name via nameof, so the SQL placeholder and the Params
    /// property stay equal.
    /// </summary>
    static readonly int[] InvoiceStatuses = [ (int)SlsInvoiceStatus.Posted, (int)SlsInvoiceStatus.Paid ];
    static readonly int[] CreditNoteStatuses = [ (int)SlsCreditNoteStatuses.Posted, (int)SlsCreditNoteStatuses.Settled, (int)SlsCreditNoteStatuses.Fulfilled ];
    static readonly int[] BillStatuses = [ (int)PurcBillStatus.Posted ];
    static readonly int[] VendorCreditStatuses = [ (int)PurcVendorCreditStatus.Posted, (int)PurcVendorCreditStatus.Settled, (int)PurcVendorCreditStatus.Fulfilled ];

    /// <summary>
    /// Table and column names for one master/detail document type; StatusParam names the list
    /// parameter used in the status filter.
    /// </summary>
    record ItemSource(string RefType, string Master, string Detail, string MasterFk, string PartyColumn, string StatusParam);

    /// <summary>
    /// Expenses are absent because they have no detail table and are built separately in LinesSql;
    /// the First lookup there needs every other ref type to be listed here.
    /// </summary>
    static readonly ItemSource[] ItemSources =
    [
        new(Invoice, "TblInvoiceMaster", "TblInvoiceDetail", "InvoiceId", "CustomerId", nameof(InvoiceStatuses)),
        new(CreditNote, "TblCreditNoteMaster", "TblCreditNoteDetail", "CreditNoteId", "CustomerId", nameof(CreditNoteStatuses)),
        new(Bill, "TblBillMaster", "TblBillDetail", "BillId", "VendorId", nameof(BillStatuses)),
        new(VendorCredit, "TblVendorCreditMaster", "TblVendorCreditDetail", "VendorCreditId", "VendorId", nameof(VendorCreditStatuses))
    ];

    public TaxReportRepository(ITenantContext tenantContext) : base(tenantContext)
    {
    }

    /// <summary>
    /// Maps a report source to the ref types it reads; bills and expenses are reported together,
    /// and any other value yields no ref types.
    /// </summary>
    static string[] RefTypesOf(TaxReportSource source) => source switch
    {
        TaxReportSource.CustomerInvoices => [Invoice],
        TaxReportSource.CreditNotes => [CreditNote],
        TaxReportSource.BillsAndExpenses => [Bill, Expense],
        TaxReportSource.VendorCredits => [VendorCredit],
        _ => []
    };

    /// <summary>
    /// Builds the inner query yielding one row per tax line with RefType, document id, date, party,
    /// currency and base-currency Taxable and Tax, rounded to four decimals after multiplying by
    /// ExchangeRate. Example: a line of 100 at rate 3.6725 gives Taxable 367.25. Branch and
    /// half-open date range are applied here, while tax and party filters are left to the outer
    /// query.
    /// </summary>
    static string LinesSql(IEnumerable<string> refTypes)
    {
        const string branchDateFilter = "AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive";
        var queries = new List<string>();

        foreach (var refType in refTypes)
        {
            // Expenses carry one tax per record on the master row, so amounts come from Amount and
            // TaxAmount, and a null TaxId becomes 0.
            if (refType == Expense)
            {
                queries.Add("""

                SELECT 'Expense' AS RefType, m.`Id` AS RefTrId, m.`VchDateTime`, m.`FullVchNo` AS DocumentNo, m.`RefNumber`, m.`BranchId`,
                       m.`VendorId` AS PartyId, m.`CurrencyId`, m.`ExchangeRate`, COALESCE(m.`TaxId`, 0) AS TaxId,
                       ROUND(m.`Amount` * m.`ExchangeRate`, 4) AS Taxable, ROUND(m.`TaxAmount` * m.`ExchangeRate`, 4) AS Tax
                FROM `TblExpense` m
                WHERE m.`Status` = @ExpenseStatus AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
                """);
                continue;
            }

            // First throws for a ref type not in ItemSources, so only the five known types may be
            // passed in.
            var source = ItemSources.First(x => x.RefType == refType);
            queries.Add($"""

            SELECT '{source.RefType}' AS RefType, m.`Id` AS RefTrId, m.`VchDateTime`, m.`FullVchNo` AS DocumentNo, m.`RefNumber`, m.`BranchId`,
                   m.`{source.PartyColumn}` AS PartyId, m.`CurrencyId`, m.`ExchangeRate`, d.`TaxId`,
                   ROUND(d.`LineTaxableAmount` * m.`ExchangeRate`, 4) AS Taxable, ROUND(d.`LineTaxAmount` * m.`ExchangeRate`, 4) AS Tax
            FROM `{source.Master}` m
            INNER JOIN `{source.Detail}` d ON d.`{source.MasterFk}` = m.`Id`
            WHERE m.`Status` IN @{source.StatusParam} {branchDateFilter}
            """);
        }

        // Each subquery starts with a newline, so joining with a leading newline puts UNION ALL on
        // its own line; UNION ALL keeps identical line rows that UNION would merge.
        return string.Join("\nUNION ALL", queries);
    }

    /// <summary>
    /// Parameter object for every LinesSql-based query; property names must match the placeholders,
    /// including the status arrays named by ItemSources. ToDateExclusive is the day after ToDate,
    /// so a ToDate at 14:00 on the 31st becomes midnight on the 1st and the whole last day is
    /// included.
    /// </summary>
    static object Params(TaxReportFilter filter, List<int> branchIds) => new
    {
        BranchIds = branchIds,
        FromDate = filter.FromDate.Date,
        ToDateExclusive = filter.ToDate.Date.AddDays(1),
        filter.TaxId,
        filter.PartyId,
        InvoiceStatuses,
        CreditNoteStatuses,
        BillStatuses,
        VendorCreditStatuses,
        ExpenseStatus = (int)PurcExpenseStatus.Posted
    };

    /// <summary>
    /// Loads all tax templates keyed by Id. A group's rate is the sum of its members' rates, or 0
    /// when it has none, so a group of 5 and 10 reports 15.
    /// </summary>
    private async Task<Dictionary<int, TaxInfo>> GetTaxesAsync()
    {
        SqlQuery = """
        SELECT t.`Id`, t.`Name`, t.`Type`, t.`IsGroup`,
               CASE WHEN t.`IsGroup` = 1
                    THEN (SELECT COALESCE(SUM(ct.`Rate`), 0) FROM `TblTaxGroupMembers` gm
                          INNER JOIN `TblTaxTemplate` ct ON ct.`Id` = gm.`ChildTaxId` WHERE gm.`ParentGroupId` = t.`Id`)
                    ELSE t.`Rate` END AS Rate
        FROM `TblTaxTemplate` t;
        """;

        var taxes = await GetDataListAsync<TaxInfo>(SqlQuery);
        return taxes.ToDictionary(t => t.Id);
    }

    /// <summary>
    /// Lookups against the template dictionary; any id without a template gives the placeholder
    /// name, rate 0 and the exempt category.
    /// </summary>
    static string TaxName(Dictionary<int, TaxInfo> taxes, int taxId) =>
        taxes.TryGetValue(taxId, out var t) ? t.Name : NoTaxName;

    static decimal TaxRate(Dictionary<int, TaxInfo> taxes, int taxId) =>
        taxes.TryGetValue(taxId, out var t) ? t.Rate : 0m;

    static string Category(Dictionary<int, TaxInfo> taxes, int taxId) =>
        taxes.TryGetValue(taxId, out var t) ? t.Category : ExemptCategory;

    /// <summary>
    /// Totals per RefType and TaxId after the tax and party filters. DocumentCount counts distinct
    /// documents, so a document with two lines on one tax counts once, but one with lines on two
    /// taxes counts under both.
    /// </summary>
    private async Task<List<SourceTotal>> GetTotalsAsync(IEnumerable<string> refTypes, TaxReportFilter filter, List<int> branchIds)
    {
        SqlQuery = $"""
        SELECT s.`RefType`, s.`TaxId`, COUNT(DISTINCT s.`RefTrId`) AS DocumentCount, SUM(s.`Taxable`) AS Taxable, SUM(s.`Tax`) AS Tax
        FROM ({LinesSql(refTypes)}
        ) s
        WHERE {LineFilters}
        GROUP BY s.`RefType`, s.`TaxId`;
        """;

        var rows = await GetDataListAsync<SourceTotal>(SqlQuery, Params(filter, branchIds));
        return rows.ToList();
    }

    /// <summary>
    /// Per-tax summary for one source. Totals are regrouped by TaxId because BillsAndExpenses
    /// returns separate rows for Bill and Expense, whose distinct counts are added. Ordered by
    /// rate, highest first, then by name.
    /// </summary>
    public async Task<List<TaxSummaryRow>> GetSummaryAsync(TaxReportSource source, TaxReportFilter filter, List<int> branchIds)
    {
        // An empty branch list returns an empty report without querying.
        if (!branchIds.Any())
            return [];

        var taxes = await GetTaxesAsync();
        var totals = await GetTotalsAsync(RefTypesOf(source), filter, branchIds);

        return totals.GroupBy(t => t.TaxId)
            .Select(g => new TaxSummaryRow
            {
                TaxId = g.Key,
                TaxName = TaxName(taxes, g.Key),
                TaxRate = TaxRate(taxes, g.Key),
                Category = Category(taxes, g.Key),
                DocumentCount = g.Sum(t => t.DocumentCount),
                TaxableAmount = g.Sum(t => t.Taxable),
                TaxAmount = g.Sum(t => t.Tax),
                TotalAmount = g.Sum(t => t.Taxable + t.Tax)
            })
            .OrderByDescending(r => r.TaxRate).ThenBy(r => r.TaxName)
            .ToList();
    }

    /// <summary>
    /// One row per document and tax. Document-level columns are the same on every line of a
    /// document, so MIN just picks that value within the grouping. Tax name, rate and category are
    /// filled in afterwards from the template dictionary rather than joined in SQL.
    /// </summary>
    public async Task<List<TaxDetailRow>> GetDetailsAsync(TaxReportSource source, TaxReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
            return [];

        var taxes = await GetTaxesAsync();
        SqlQuery = $"""
        SELECT s.`RefType`, s.`RefTrId`, MIN(s.`VchDateTime`) AS VchDateTime, MIN(s.`DocumentNo`) AS DocumentNo, MIN(s.`RefNumber`) AS RefNumber,
               MIN(s.`PartyId`) AS PartyId, MIN(c.`ClientName`) AS PartyName, MIN(c.`VatRegNo`) AS PartyVatNo, MIN(b.`Name`) AS BranchName,
               s.`TaxId`, MIN(cur.`Code`) AS CurrencyCode, MIN(s.`ExchangeRate`) AS ExchangeRate,
               SUM(s.`Taxable`) AS TaxableAmount, SUM(s.`Tax`) AS TaxAmount, SUM(s.`Taxable` + s.`Tax`) AS TotalAmount
        FROM ({LinesSql(RefTypesOf(source))}
        ) s
        LEFT JOIN `TblClient` c ON c.`Id` = s.`PartyId`
        LEFT JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
        LEFT JOIN `TblCurrency` cur ON cur.`Id` = s.`CurrencyId`
        WHERE {LineFilters}
        GROUP BY s.`RefType`, s.`RefTrId`, s.`TaxId`
        ORDER BY VchDateTime, DocumentNo, s.`TaxId`;
        """;

        var rows = (await GetDataListAsync<TaxDetailRow>(SqlQuery, Params(filter, branchIds))).ToList();

        foreach (var row in rows)
        {
            row.TaxName = TaxName(taxes, row.TaxId);
            row.TaxRate = TaxRate(taxes, row.TaxId);
            row.Category = Category(taxes, row.TaxId);
        }

        return rows;
    }

    /// <summary>
    /// Builds a fixed 14-box VAT return from all five sources. Each box's figures come from net,
    /// which sums the totals for one ref type whose tax falls in one category; returns are shown
    /// negative or subtracted, so each box reads as a net amount.
    /// </summary>
    public async Task<List<VatReturnRow>> GetVatReturnAsync(TaxReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
            return [];

        var taxes = await GetTaxesAsync();
        var totals = await GetTotalsAsync([Invoice, CreditNote, Bill, Expense, VendorCredit], filter, branchIds);

        (decimal taxable, decimal tax) net(string refType, string category)
        {
            // Category is resolved per TaxId in memory, so totals with unknown tax ids count as
            // exempt and land in boxes 4 and 10.
            var matches = totals.Where(r => r.RefType == refType && Category(taxes, r.TaxId) == category).ToList();
            return (matches.Sum(r => r.Taxable), matches.Sum(r => r.Tax));
        }

        var outStd = net(Invoice, StandardCategory);
        var outStdReturn = net(CreditNote, StandardCategory);
        var outZero = net(Invoice, ZeroRatedCategory);
        var outZeroReturn = net(CreditNote, ZeroRatedCategory);
        var outExempt = net(Invoice, ExemptCategory);
        var outExemptReturn = net(CreditNote, ExemptCategory);

        var inStd = net(Bill, StandardCategory);
        var inEx = net(Expense, StandardCategory);
        var outBillCredit = net(VendorCredit, StandardCategory);
        var inZeroBill = net(Bill, ZeroRatedCategory);
        var inZeroEx = net(Expense, ZeroRatedCategory);
        var inZeroReturn = net(VendorCredit, ZeroRatedCategory);
        var inExemptBill = net(Bill, ExemptCategory);
        var inExemptEx = net(Expense, ExemptCategory);
        var inExemptReturn = net(VendorCredit, ExemptCategory);

        var rows = new List<VatReturnRow>();
        // Appends a row in box order and returns it so its totals can be read back; taxable is
        // null for the Net Tax boxes, which carry only tax.
        VatReturnRow add(string section, string box, string description, decimal? taxable, decimal tax, bool isTotal = false)
        {
            var row = new VatReturnRow { Section = section, Box = box, Description = description, TaxableAmount = taxable, TaxAmount = tax, IsTotal = isTotal };
            rows.Add(row);
            return row;
        }

        add("Output Tax (Sales)", "1", "Standard rated sales", outStd.taxable, outStd.tax);
        add("Output Tax (Sales)", "2", "Less: standard rated sales returns (credit notes)", -outStdReturn.taxable, -outStdReturn.tax);
        add("Output Tax (Sales)", "3", "Zero rated sales (net of returns)", outZero.taxable - outZeroReturn.taxable, outZero.tax - outZeroReturn.tax);
        add("Output Tax (Sales)", "4", "Exempt / out of scope sales (net of returns)", outExempt.taxable - outExemptReturn.taxable, outExempt.tax - outExemptReturn.tax);
        // Snapshot of boxes 1 to 4 taken before box 5 is added, so the total does not include
        // itself.
        var sales = rows.ToList();
        var salesTotal = add("Output Tax (Sales)", "5", "Total sales", sales.Sum(r => r.TaxableAmount ?? 0), sales.Sum(r => r.TaxAmount), true);
        // Five rows exist at this point, boxes 1 to 5, so the Skip below yields exactly boxes 6 to
        // 10.
        var salesCount = rows.Count;

        add("Input Tax (Purchases & Expenses)", "6", "Standard rated purchases (bills)", inStd.taxable, inStd.tax);
        add("Input Tax (Purchases & Expenses)", "7", "Standard rated expenses", inEx.taxable, inEx.tax);
        // Vendor credits reduce recoverable input, hence the negation, just as credit notes do in
        // box 2.
        add("Input Tax (Purchases & Expenses)", "8", "Less: standard rated purchase returns (vendor credits)", -outBillCredit.taxable, -outBillCredit.tax);
        add("Input Tax (Purchases & Expenses)", "9", "Zero rated purchases (net of returns)", inZeroBill.taxable + inZeroEx.taxable - inZeroReturn.taxable, inZeroBill.tax + inZeroEx.tax - inZeroReturn.tax);
        add("Input Tax (Purchases & Expenses)", "10", "Exempt / out of scope purchases (net of returns)", inExemptBill.taxable + inExemptEx.taxable - inExemptReturn.taxable, inExemptBill.tax + inExemptEx.tax - inExemptReturn.tax);
        var purchases = rows.Skip(salesCount).ToList();
        var purchasesTotal = add("Input Tax (Purchases & Expenses)", "11", "Total purchases", purchases.Sum(r => r.TaxableAmount ?? 0), purchases.Sum(r => r.TaxAmount), true);

        add("Net Tax", "12", "Total output tax due", null, salesTotal.TaxAmount);
        add("Net Tax", "13", "Less: total recoverable input tax", null, -purchasesTotal.TaxAmount);
        // Example: output tax 1000 and input tax 400 give 600, labelled payable; 300 against 450
        // gives -150, labelled refundable. Zero is labelled payable.
        var netTax = salesTotal.TaxAmount - purchasesTotal.TaxAmount;
        add("Net Tax", "14", netTax >= 0 ? "Net tax payable" : "Net tax refundable", null, netTax, true);

        return rows;
    }

    /// <summary>
    /// Month-by-month totals across all sources, grouped by calendar year and month in SQL and
    /// folded in memory into one row per month in chronological order; months without documents
    /// produce no row.
    /// </summary>
    public async Task<List<TaxPeriodRow>> GetMonthlySummaryAsync(TaxReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
            return [];

        SqlQuery = $"""
        SELECT YEAR(s.`VchDateTime`) AS Year, MONTH(s.`VchDateTime`) AS Month, s.`RefType`, SUM(s.`Taxable`) AS Taxable, SUM(s.`Tax`) AS Tax
        FROM ({LinesSql([Invoice, CreditNote, Bill, Expense, VendorCredit])}
        ) s
        WHERE {LineFilters}
        GROUP BY YEAR(s.`VchDateTime`), MONTH(s.`VchDateTime`), s.`RefType`;
        """;

        var data = await GetDataListAsync<MonthTotal>(SqlQuery, Params(filter, branchIds));

        return data.GroupBy(t => (t.Year, t.Month))
            .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
            .Select(g =>
            {
                var row = new TaxPeriodRow
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Period = new DateTime(g.Key.Year, g.Key.Month, 1).ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    OutputTax = g.Where(t => IsSales(t.RefType)).Sum(t => Direction(t.RefType) * t.Tax),
                    InputTax = g.Where(t => !IsSales(t.RefType)).Sum(t => Direction(t.RefType) * t.Tax),
                    SalesTaxable = g.Where(t => IsSales(t.RefType)).Sum(t => Direction(t.RefType) * t.Taxable),
                    PurchasesTaxable = g.Where(t => !IsSales(t.RefType)).Sum(t => Direction(t.RefType) * t.Taxable)
                };
                row.NetTax = row.OutputTax - row.InputTax;
                return row;
            })
            .ToList();

        static decimal Direction(string refType) =>
            refType == CreditNote || refType == VendorCredit ? -1m : 1m;

        static bool IsSales(string refType) =>
            refType == Invoice || refType == CreditNote;
    }

    /// <summary>
    /// Customer view: invoices are gross documents and credit notes are returns.
    /// </summary>
    public Task<List<TaxPartyRow>> GetCustomerTaxAsync(TaxReportFilter filter, List<int> branchIds)
        => GetPartyTaxAsync([Invoice], [CreditNote], filter, branchIds);

    /// <summary>
    /// Vendor view: bills and expenses are gross documents and vendor credits are returns.
    /// </summary>
    public Task<List<TaxPartyRow>> GetVendorTaxAsync(TaxReportFilter filter, List<int> branchIds)
        => GetPartyTaxAsync([Bill, Expense], [VendorCredit], filter, branchIds);

    /// <summary>
    /// Per-party totals where docTypes feed the gross columns and returnTypes the return columns,
    /// with net as gross minus return. Each ref type is grouped in SQL and the rows are merged per
    /// party in memory, with a null party collected under id 0.
    /// </summary>
    private async Task<List<TaxPartyRow>> GetPartyTaxAsync(string[] docTypes, string[] returnTypes, TaxReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
            return [];

        SqlQuery = $"""
        SELECT s.`RefType`, COALESCE(s.`PartyId`, 0) AS PartyId, MIN(c.`ClientName`) AS PartyName, MIN(c.`ClientCode`) AS PartyCode,
               MIN(c.`VatRegNo`) AS PartyVatNo, COUNT(DISTINCT s.`RefTrId`) AS DocumentCount, SUM(s.`Taxable`) AS Taxable, SUM(s.`Tax`) AS Tax
        FROM ({LinesSql(docTypes.Concat(returnTypes))}
        ) s
        LEFT JOIN `TblClient` c ON c.`Id` = s.`PartyId`
        WHERE {LineFilters}
        GROUP BY s.`RefType`, COALESCE(s.`PartyId`, 0);
        """;

        var data = (await GetDataListAsync<PartyTotal>(SqlQuery, Params(filter, branchIds))).ToList();

        return data.GroupBy(t => t.PartyId)
            .Select(g =>
            {
                // Name, code and VAT number come from whichever ref type row comes first; each was
                // taken with MIN over the same party.
                var first = g.First();
                var doc = g.Where(t => docTypes.Contains(t.RefType)).ToList();
                var ret = g.Where(t => returnTypes.Contains(t.RefType)).ToList();
                var row = new TaxPartyRow
                {
                    PartyId = g.Key,
                    PartyName = g.Key == 0 ? "(No Vendor)" : first.PartyName,
                    PartyCode = first.PartyCode,
                    PartyVatNo = first.PartyVatNo,
                    DocumentCount = doc.Sum(t => t.DocumentCount),
                    TaxableAmount = doc.Sum(t => t.Taxable),
                    TaxAmount = doc.Sum(t => t.Tax),
                    ReturnTaxableAmount = ret.Sum(t => t.Taxable),
                    ReturnTaxAmount = ret.Sum(t => t.Tax)
                };
                row.NetTaxableAmount = row.TaxableAmount - row.ReturnTaxableAmount;
                row.NetTaxAmount = row.TaxAmount - row.ReturnTaxAmount;
                return row;
            })
            .OrderByDescending(r => r.NetTaxAmount).ThenBy(r => r.PartyName)
            .ToList();
    }

    /// <summary>
    /// Splits tax by component: group taxes are divided among their member taxes in proportion to
    /// rate, and other taxes are reported as themselves. Rows are keyed by direction and component
    /// id, so a component used in several groups accumulates into one row.
    /// </summary>
    public async Task<List<TaxComponentRow>> GetComponentSummaryAsync(TaxReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
            return [];

        var taxes = await GetTaxesAsync();
        SqlQuery = """
        SELECT gm.`ParentGroupId`, ct.`Id`, ct.`Name`, ct.`Rate`
        FROM `TblTaxGroupMembers` gm
        INNER JOIN `TblTaxTemplate` ct ON ct.`Id` = gm.`ChildTaxId`;
        """;

        // Lookup from group id to its member taxes; a group id with no members gives an empty
        // sequence.
        var members = (await GetDataListAsync<TaxMember>(SqlQuery)).ToLookup(m => m.ParentGroupId);
        var totals = await GetTotalsAsync([Invoice, CreditNote, Bill, Expense, VendorCredit], filter, branchIds);
        var rows = new Dictionary<(string Direction, int Id), TaxComponentRow>();

        foreach (var total in totals)
        {
            // Totals whose tax has no template, or whose template has Type 0, are left out.
            if (!taxes.TryGetValue(total.TaxId, out var tax) || tax.Type == 0)
                continue;

            var direction = total.RefType is Invoice or CreditNote ? "Output" : "Input";
            var amountSign = total.RefType is CreditNote or VendorCredit ? -1m : 1m;
            // A group with no members falls through to the single-tax branch under its own id.
            var components = tax.IsGroup ? members[tax.Id].ToList() : [];

            if (components.Count == 0)
            {
                Accumulate(direction, tax.Id, tax.Name, tax.Rate, amountSign * total.Taxable, amountSign * total.Tax);
            }
            else
            {
                var totalRate = components.Sum(c => c.Rate);

                foreach (var component in components)
                {
                    // Example: members at 5 and 10 with total tax 150 get shares 1/3 and 2/3, so
                    // 50 and 100. Each member receives the full taxable amount; when all member
                    // rates are zero, every share and tax is 0.
                    var share = totalRate > 0 ? component.Rate / totalRate : 0m;
                    Accumulate(direction, component.Id, component.Name, component.Rate, amountSign * total.Taxable, Math.Round(amountSign * total.Tax * share, 4, MidpointRounding.AwayFromZero));
                }
            }
        }

        // Descending string order puts Output before Input, then higher rates first.
        return rows.Values.OrderByDescending(r => r.Direction).ThenByDescending(r => r.ComponentRate).ThenBy(r => r.ComponentName).ToList();

        // Creates the row the first time a direction and id is seen, taking name and rate from
        // that first call, then adds the amounts.
        void Accumulate(string direction, int id, string name, decimal rate, decimal taxable, decimal tax)
        {
            if (!rows.TryGetValue((direction, id), out var row))
                rows[(direction, id)] = row = new TaxComponentRow { Direction = direction, ComponentTaxId = id, ComponentName = name, ComponentRate = rate };

            row.TaxableAmount += taxable;
            row.TaxAmount += tax;
        }
    }

    /// <summary>
    /// Maps each account referenced by a tax template to its role: receivable accounts are input,
    /// payable ones output. UNION removes repeated pairs, and an account used as one template's
    /// receivable and another's payable is labelled Input &amp; Output.
    /// </summary>
    private async Task<Dictionary<int, string>> GetTaxAccountRolesAsync()
    {
        SqlQuery = """
        SELECT `RecevableAccId` AS AccId, 1 AS IsInput FROM `TblTaxTemplate` WHERE `RecevableAccId` IS NOT NULL AND `RecevableAccId` > 0
        UNION
        SELECT `PayableAccId` AS AccId, 0 AS IsInput FROM `TblTaxTemplate` WHERE `PayableAccId` IS NOT NULL AND `PayableAccId` > 0;
        """;

        var rows = await GetDataListAsync<TaxAccount>(SqlQuery);

        return rows.GroupBy(a => a.AccId)
            .ToDictionary(g => g.Key, g => g.Any(a => a.IsInput == 1) && g.Any(a => a.IsInput == 0) ? "Input & Output" : g.First().IsInput == 1 ? "Input Tax" : "Output Tax");
    }

    /// <summary>
    /// Opening, period and closing figures for tax accounts, optionally limited to
    /// filter.AccountId; an id that has no role returns nothing.
    /// </summary>
    public async Task<List<TaxAccountSummaryRow>> GetTaxAccountSummaryAsync(TaxReportFilter filter, List<int> branchIds)
    {
        if (!branchIds.Any())
            return [];

        var roles = await GetTaxAccountRolesAsync();
        var accountIds = roles.Keys.Where(id => filter.AccountId is null || id == filter.AccountId).ToList();

        if (!accountIds.Any())
            return [];

        // The join already limits entries to before ToDateExclusive, so entries before FromDate
        // form the opening balance and the rest the period. The LEFT JOIN and COALESCE keep
        // accounts that have no entries at zero.
        SqlQuery = """
        SELECT a.`Id` AS AccountId, a.`AccNumber`, a.`AccName`,
               COALESCE(SUM(CASE WHEN je.`TranDate` < @FromDate THEN je.`DrAmount` - je.`CrAmount` ELSE 0 END), 0) AS OpeningBalance,
               COALESCE(SUM(CASE WHEN je.`TranDate` >= @FromDate THEN je.`DrAmount` ELSE 0 END), 0) AS Debit,
               COALESCE(SUM(CASE WHEN je.`TranDate` >= @FromDate THEN je.`CrAmount` ELSE 0 END), 0) AS Credit
        FROM `TblAccount` a
        LEFT JOIN `TblJournalEntry` je ON je.`AccId` = a.`Id` AND je.`BranchId` IN @BranchIds AND je.`TranDate` < @ToDateExclusive
        WHERE a.`Id` IN @AccountIds
        GROUP BY a.`Id`, a.`AccNumber`, a.`AccName`
        ORDER BY a.`AccNumber`;
        """;

        var rows = (await GetDataListAsync<TaxAccountSummaryRow>(SqlQuery, new { AccountIds = accountIds, BranchIds = branchIds, FromDate = filter.FromDate.Date, ToDateExclusive = filter.ToDate.Date.AddDays(1) })).ToList();

        foreach (var row in rows)
        {
            // AccountIds holds only keys of roles, so this lookup finds every account. Closing is
            // opening plus debit minus credit, e.g. 100 + 50 - 30 = 120.
            row.Role = roles[row.AccountId];
            row.ClosingBalance = row.OpeningBalance + row.Debit - row.Credit;
        }

        return rows;
    }

    /// <summary>
    /// Running-balance ledger per tax account, reusing the summary for the account list, order and
    /// opening balances, so its filters and empty cases match the summary's.
    /// </summary>
    public async Task<List<TaxAccountLedgerRow>> GetTaxAccountLedgerAsync(TaxReportFilter filter, List<int> branchIds)
    {
        var summary = await GetTaxAccountSummaryAsync(filter, branchIds);

        if (!summary.Any())
            return [];

        SqlQuery = $"""
        SELECT je.`AccId` AS AccountId, a.`AccName`, je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`Narration`,
               b.`Name` AS BranchName, c.`ClientName` AS PartyName, je.`DrAmount` AS Debit, je.`CrAmount` AS Credit,
               {JournalDocumentNumbers.Sql("je")} AS DocumentNo
        FROM `TblJournalEntry` je
        INNER JOIN `TblAccount` a ON a.`Id` = je.`AccId`
        LEFT JOIN `TblBranch` b ON b.`Id` = je.`BranchId`
        LEFT JOIN `TblClient` c ON c.`Id` = je.`ClientId`
        WHERE je.`AccId` IN @AccountIds
          AND je.`BranchId` IN @BranchIds
          AND je.`TranDate` >= @FromDate AND je.`TranDate` < @ToDateExclusive
        ORDER BY {JournalDocumentNumbers.ChronologicalOrderSql("je")};
        """;

        // ToLookup keeps each account's entries in the SQL's chronological order.
        var ledger = (await GetDataListAsync<TaxAccountLedgerRow>(SqlQuery, new { AccountIds = summary.Select(s => s.AccountId).ToList(), BranchIds = branchIds, FromDate = filter.FromDate.Date, ToDateExclusive = filter.ToDate.Date.AddDays(1) }))
            .ToLookup(e => e.AccountId);

        var rows = new List<TaxAccountLedgerRow>();

        foreach (var account in summary)
        {
            var entries = ledger[account.AccountId].ToList();

            // Accounts with nothing to show are skipped, including their opening row.
            if (account.OpeningBalance == 0 && entries.Count == 0)
                continue;

            // A synthetic opening row dated FromDate, carrying only the balance brought forward.
            rows.Add(new TaxAccountLedgerRow { AccountId = account.AccountId, AccName = account.AccName, TranDate = filter.FromDate.Date, RefType = "Opening", DocumentNo = "Opening Balance", Balance = account.OpeningBalance });

            var balance = account.OpeningBalance;

            foreach (var entry in entries)
            {
                // Debit raises and credit lowers the balance: opening 100, a debit of 50 and then
                // a credit of 30 give 150 and then 120.
                balance += entry.Debit - entry.Credit;
                entry.Balance = balance;
                rows.Add(entry);
            }
        }

        return rows;
    }

    /// <summary>
    /// A null TaxId or PartyId parameter disables that filter; used by every query built on
    /// LinesSql.
    /// </summary>
    const string LineFilters =
        "(@TaxId IS NULL OR s.`TaxId` = @TaxId) AND (@PartyId IS NULL OR s.`PartyId` = @PartyId)";

    /// <summary>
    /// One GetTotalsAsync row per ref type and tax.
    /// </summary>
    private class SourceTotal
    {
        public string RefType { get; set; } = "";
        public int TaxId { get; set; }
        public int DocumentCount { get; set; }
        public decimal Taxable { get; set; }
        public decimal Tax { get; set; }
    }

    private class TaxInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Type { get; set; }
        public bool IsGroup { get; set; }
        public decimal Rate { get; set; }

        /// <summary>
        /// Type 0 is exempt whatever its rate; otherwise a positive rate, including a group's
        /// summed rate, is standard and zero is zero rated.
        /// </summary>
        public string Category => Type == 0 ? TaxReportRepository.ExemptCategory : Rate > 0 ? TaxReportRepository.StandardCategory : TaxReportRepository.ZeroRatedCategory;
    }

    /// <summary>
    /// One member tax of a group, as read in GetComponentSummaryAsync.
    /// </summary>
    private class TaxMember
    {
        public int ParentGroupId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Rate { get; set; }
    }

    private class MonthTotal
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public string RefType { get; set; } = "";
        public decimal Taxable { get; set; }
        public decimal Tax { get; set; }
    }

    /// <summary>
    /// One party's totals for a single ref type, before the in-memory merge.
    /// </summary>
    private class PartyTotal
    {
        public int PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyVatNo { get; set; }
        public string RefType { get; set; } = "";
        public int DocumentCount { get; set; }
        public decimal Taxable { get; set; }
        public decimal Tax { get; set; }
    }

    /// <summary>
    /// IsInput is 1 for receivable accounts and 0 for payable ones.
    /// </summary>
    private class TaxAccount
    {
        public int AccId { get; set; }
        public int IsInput { get; set; }
    }
}
