namespace FiscalApp.Models.MasterModels
{
    public class Client
    {
        public int CityId { get; set; }
        public string? ClientCode { get; set; }
        public int ClientCodeId { get; set; }
        public int ClientGroupId { get; set; }
        public string? ClientName { get; set; }
        public int ClientTypeId { get; set; }
        public int CountryId { get; set; }
        public int CurrencyId { get; set; }
        public int DefaultPayModeId { get; set; }
        public int DefaultPayTermId { get; set; }
        public int DefaultSalesManId { get; set; }
        public int Id { get; set; }
        public bool IsTaxable { get; set; }
        public int TaxId { get; set; }
        public char TypeCode { get; set; }
        public int UserIdAdd { get; set; }
        public int UserIdModify { get; set; }
        public string? VatRegNo { get; set; }
    }
}
