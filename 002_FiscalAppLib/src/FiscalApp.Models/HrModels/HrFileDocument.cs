namespace FiscalApp.Models.HrModels
{
    // The documents of an employee's HR file that HR can hold (TblDocumentCustody.HrFileItem).
    public enum HrFileDocument
    {
        Passport = 1,
        IdCard = 2,
        LabourCard = 3,
        Contract = 4,
    }
}
