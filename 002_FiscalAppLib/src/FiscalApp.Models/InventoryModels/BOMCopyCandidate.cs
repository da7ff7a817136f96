namespace FiscalApp.Models.InventoryModels
{
    public class BOMCopyCandidate
    {

    }
}
