namespace FiscalApp.Models.CompanyModels
{
    public class LibVatRate
    {

    }
}
