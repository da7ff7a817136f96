namespace FiscalApp.Models.DashBoardModels
{
    public class DashboardDocumentRow
    {

    }
}
