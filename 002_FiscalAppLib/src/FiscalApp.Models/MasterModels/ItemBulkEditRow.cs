namespace FiscalApp.Models.MasterModels
{
    public class ItemBulkEditRow
    {

    }
}
