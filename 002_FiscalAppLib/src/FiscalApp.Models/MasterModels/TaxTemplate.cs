/*
 * Describes a tax with its rate, type and payable and receivable account ids, plus the
 * UaeTaxCategory and the Zatca exemption code and reason strings.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.MasterModels
{
    public class TaxTemplate
    {
        /// <summary>
        /// Children nests other templates, so templates can form a tree alongside the IsGroup flag.
        /// </summary>
        public List<TaxTemplate> Children { get; set; }
        public int Id { get; set; }
        public bool IsGroup { get; set; }
        public string? Name { get; set; }
        public int? PayableAccId { get; set; }
        public decimal Rate { get; set; }
        public int? RecevableAccId { get; set; }
        public TaxType Type { get; set; }
        public string? UaeTaxCategory { get; set; }
        public string? ZatcaExemptionCode { get; set; }
        public string? ZatcaExemptionReason { get; set; }
        public string Description { get; set; }
    }
}
