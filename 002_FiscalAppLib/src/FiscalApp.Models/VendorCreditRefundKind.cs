namespace FiscalApp.Models
{
    public enum VendorCreditRefundKind
    {
        RefundReceived = 1,
    }
}
