/*
 * Groups client balance rows for one closing date with the receivable and payable control account
 * totals, splitting rows into customers and vendors.
 */
namespace FiscalMigrationTool.OpeningBalances;


public class ClientBalanceSnapshot
{
    public DateTime ClosingDate { get; init; }

    public long ReceivableAccId { get; set; }
    public long PayableAccId { get; set; }

    public decimal ReceivableAccountTotal { get; set; }
    public decimal PayableAccountTotal { get; set; }

    /// <summary>
    /// The part of the control total not covered by customer balances, for example 10,000 minus
    /// 9,200 gives 800.
    /// </summary>
    public decimal UnattachedAr => ReceivableAccountTotal - Customers.Sum(r => r.Balance);
    public decimal UnattachedAp => PayableAccountTotal - Vendors.Sum(r => r.Balance);


    public List<ClientBalance> Rows { get; } = [];
    public List<(string ClientName, bool IsCustomer, decimal Balance)> ExistingWithoutOldBalance { get; } = [];

    public IEnumerable<ClientBalance> Customers => Rows.Where(r => r.IsCustomer);
    public IEnumerable<ClientBalance> Vendors => Rows.Where(r => !r.IsCustomer);
}
