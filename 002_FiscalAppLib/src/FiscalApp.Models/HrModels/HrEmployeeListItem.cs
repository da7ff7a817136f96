namespace FiscalApp.Models.HrModels
{
    public class HrEmployeeListItem
    {

    }
}
