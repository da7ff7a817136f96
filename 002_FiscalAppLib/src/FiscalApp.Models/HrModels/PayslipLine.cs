/*
 * One payslip row with English and Arabic descriptions, and earning and deduction amounts held as
 * text.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayslipLine
    {
        public string DeductionText { get; set; }
        public string Description { get; set; }
        public string DescriptionAr { get; set; }
        public string EarningText { get; set; }
    }
}
