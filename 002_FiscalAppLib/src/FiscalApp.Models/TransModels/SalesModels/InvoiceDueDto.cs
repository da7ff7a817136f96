namespace FiscalApp.Models.TransModels.SalesModels
{
    public class InvoiceDueDto
    {

    }
}
