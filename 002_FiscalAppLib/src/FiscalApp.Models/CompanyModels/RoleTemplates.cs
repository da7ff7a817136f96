namespace FiscalApp.Models.CompanyModels
{
    public static class RoleTemplates
    {
        // TODO method Find: NULLABLE:x1; global::System.Func<global::__Ph.TenantSetupOptions__RoleTemplates__E, global::__Ph.RoleTemplates__Find__R>x1 | string | global::__Ph.TenantSetupOptions__RoleTemplates__E
    }
}
