using Dapper;
using FiscalApp.Models;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Recomputes a document's header payment status ('Paid' / 'Partially Paid' / 'Unpaid') from what has
    /// actually been settled against it: the non-cancelled payments plus the open post-dated cheques.
    /// The document's own lifecycle status is never touched.
    /// </summary>
    public static class PaymentStatusHelper
    {
        /// <summary>Refreshes a sales invoice's payment status from customer payments and PDC receipts.</summary>
        public static async Task RefreshInvoiceAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId)
        {
            string SqlQuery = @"
SELECT i.`TotalAmountWithTax`,
       COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblCustomerPaymentDetail` d
                 INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
                 WHERE d.`InvoiceId` = i.`Id`), 0) +
       COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCReceiptDetail` pd INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id`
                 WHERE pd.`InvoiceId` = i.`Id` AND p.`Status` IN (1,2)), 0)
FROM `TblInvoiceMaster` i WHERE i.`Id` = @Id;";
            var (total, settled) = await cn.QuerySingleAsync<(decimal Total, decimal Settled)>(SqlQuery,
                new { Id = invoiceId, Cancelled = (int)CustomerPaymentStatus.Cancelled }, transaction);

            PaymentStatus status = settled >= total - 0.005m ? PaymentStatus.Paid
                : settled > 0 ? PaymentStatus.Partial
                : PaymentStatus.Unpaid;

            SqlQuery = "UPDATE `TblInvoiceMaster` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Status = (int)status, Id = invoiceId }, transaction);
        }

        /// <summary>Refreshes a purchase bill's payment status from vendor payments and PDC payments.</summary>
        public static async Task RefreshBillAsync(IDbConnection cn, IDbTransaction transaction, int billId)
        {
            string SqlQuery = @"
SELECT b.`TotalAmountWithTax`,
       COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblVendorPaymentDetail` d
                 INNER JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
                 WHERE d.`BillId` = b.`Id`), 0) +
       COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCPaymentDetail` pd INNER JOIN `TblPDCPayment` p ON pd.`PDCPaymentId` = p.`Id`
                 WHERE pd.`BillId` = b.`Id` AND p.`Status` IN (1,2)), 0)
FROM `TblBillMaster` b WHERE b.`Id` = @Id;";
            var (total, paid) = await cn.QuerySingleAsync<(decimal Total, decimal Paid)>(SqlQuery,
                new { Id = billId, Cancelled = (int)VendorPaymentStatus.Cancelled }, transaction);

            PaymentStatus status = paid >= total - 0.005m ? PaymentStatus.Paid
                : paid > 0 ? PaymentStatus.PartialPaid
                : PaymentStatus.Unpaid;

            SqlQuery = "UPDATE `TblBillMaster` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Status = (int)status, Id = billId }, transaction);
        }
    }
}
