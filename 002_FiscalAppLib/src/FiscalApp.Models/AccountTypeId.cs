namespace FiscalApp.Models
{
    // TblAccountTypes.Id: 4 Cheque or Saving (cash), 16 Bank.
    public enum AccountTypeId
    {
        Cash = 4,
        Bank = 16,
    }
}
