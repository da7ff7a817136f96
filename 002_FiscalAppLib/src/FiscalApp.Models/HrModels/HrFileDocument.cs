namespace FiscalApp.Models.HrModels
{
    public class HrFileDocument
    {

    }
}
