/*
 * Table and DineIn are aliases of TableService, so all three equal 2.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosOrderMode
    {
        QuickService = 1,
        TableService = 2,
        Table = TableService,
        DineIn = TableService,
        Delivery = 3,
    }
}
