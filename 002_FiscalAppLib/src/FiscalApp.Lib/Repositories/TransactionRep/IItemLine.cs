namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// A document line of an item: quantity times rate.
    /// </summary>
    public interface IItemLine : IFinancialLine
    {
        /// <summary>
        /// When an invoice line is split by quantity, its amounts are prorated and Rate and
        /// DiscRate are copied unchanged.
        /// </summary>
        decimal Qty { get; set; }
        decimal Rate { get; set; }
        decimal DiscRate { get; set; }
    }
}
