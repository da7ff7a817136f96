namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// A line that names its own warehouse; without one the document's warehouse applies.
    /// </summary>
    public interface IWarehouseLine
    {
        /// <summary>
        /// Invoice lines taken from a delivery note are skipped by the line warehouse rules.
        /// </summary>
        int? WarehouseId { get; set; }
    }
}
