namespace FiscalApp.Models
{
    public enum AccountTypeId
    {
        Bank = 1,
        Cash,
    }
}
