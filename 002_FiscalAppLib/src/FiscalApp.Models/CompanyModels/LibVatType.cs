namespace FiscalApp.Models.CompanyModels
{
    public class LibVatType
    {

    }
}
