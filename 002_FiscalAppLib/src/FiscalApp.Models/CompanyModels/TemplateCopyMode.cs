/*
 * How a template copy is applied; Replace (1) is the one named value.
 */
namespace FiscalApp.Models.CompanyModels
{
    public enum TemplateCopyMode
    {
        Replace = 1,
    }
}
