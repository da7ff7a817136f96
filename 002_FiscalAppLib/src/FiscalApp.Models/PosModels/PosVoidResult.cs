/*
 * An optional print warning and waste voucher number after a void.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosVoidResult
    {
        public string? PrintWarning { get; set; }
        public string? WasteVchNo { get; set; }
    }
}
