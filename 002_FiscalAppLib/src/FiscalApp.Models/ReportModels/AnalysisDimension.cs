namespace FiscalApp.Models.ReportModels
{
    public enum AnalysisDimension
    {
        Branch = 1,
        Customer,
        CustomerGroup,
        Day,
        Item,
        ItemBrand,
        ItemCategory,
        Month,
        Quarter,
        Salesman,
        Salesperson,
        User,
        Week,
        Year,
    }
}
