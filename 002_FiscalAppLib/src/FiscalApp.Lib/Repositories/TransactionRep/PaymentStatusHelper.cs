/*
 * Sets the PaymentStatus column of a sales invoice, a purchase bill, or a customer or vendor
 * opening balance from its total and the amount settled against it. Each refresh runs one SELECT
 * that returns the total and the settled sum: non-cancelled payment lines plus PDC lines whose
 * cheque is pending or cleared. It then picks Paid, partial or Unpaid and runs one UPDATE on the
 * same row. Both statements use the caller's connection and transaction, so call it after the
 * payment rows are written in that transaction; the status then commits or rolls back with them.
 */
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
        public static Task RefreshInvoiceAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId)
            => RefreshCustomerDocumentAsync(cn, transaction, invoiceId, true);

        /// <summary>Refreshes a purchase bill's payment status from vendor payments and PDC payments.</summary>
        public static Task RefreshBillAsync(IDbConnection cn, IDbTransaction transaction, int billId)
            => RefreshVendorDocumentAsync(cn, transaction, billId, true);

        /// <summary>Recomputes the payment status of an invoice or opening balance from its live amounts.</summary>
        internal static async Task RefreshCustomerDocumentAsync(IDbConnection cn, IDbTransaction transaction, int id, bool isInvoice)
        {
            // The flag picks the invoice table and InvoiceId links, or the opening balance table
            // and OpeningBalanceId links. Each sum is wrapped in COALESCE so a document with no
            // payments yields 0, not NULL.
            string SqlQuery = isInvoice ? @"
SELECT i.`TotalAmountWithTax`,
       COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblCustomerPaymentDetail` d
                 INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
                 WHERE d.`InvoiceId` = i.`Id`), 0) +
       COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCReceiptDetail` pd INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id`
                 WHERE pd.`InvoiceId` = i.`Id` AND p.`Status` IN (@Pending, @Cleared)), 0)
FROM `TblInvoiceMaster` i WHERE i.`Id` = @Id;"
            : @"
SELECT ob.`Amount`,
       COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblCustomerPaymentDetail` d
                 INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
                 WHERE d.`OpeningBalanceId` = ob.`Id`), 0) +
       COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCReceiptDetail` pd INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id`
                 WHERE pd.`OpeningBalanceId` = ob.`Id` AND p.`Status` IN (@Pending, @Cleared)), 0)
FROM `TblCustomerOpeningBalance` ob WHERE ob.`Id` = @Id;";

            // QuerySingleAsync needs exactly one row, so an id with no matching document throws
            // instead of silently updating nothing. The status filters are passed as the enums'
            // integer values.
            var (total, settled) = await cn.QuerySingleAsync<(decimal Total, decimal PayAmount)>(SqlQuery, new { Id = id, Cancelled = (int)CustomerPaymentStatus.Cancelled, Pending = (int)PDCReceiptStatus.Pending, Cleared = (int)PDCReceiptStatus.Cleared }, transaction);

            // A half-cent tolerance absorbs rounding. With a total of 100.00, a settled 99.996
            // counts as Paid, while 99.99 is below 99.995 and counts as Partial. Overpayment is
            // also Paid, and a settled 0 is Unpaid.
            PaymentStatus status = settled >= total - 0.005m ? PaymentStatus.Paid
                : settled > 0 ? PaymentStatus.Partial
                : PaymentStatus.Unpaid;

            // Only PaymentStatus changes, on the same row the SELECT read; the document's other
            // columns stay as they are.
            SqlQuery = isInvoice ? "UPDATE `TblInvoiceMaster` SET `PaymentStatus` = @Status WHERE `Id` = @Id;"
                : "UPDATE `TblCustomerOpeningBalance` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
            // Runs in the caller's transaction, so an uncommitted payment already counts.
            await cn.ExecuteAsync(SqlQuery, new { Status = (int)status, Id = id }, transaction);
        }

        /// <summary>
        /// Recomputes a bill's or opening balance's <c>PaymentStatus</c> from the non-cancelled
        /// payments and the open PDC payments against it.
        /// </summary>
        internal static async Task RefreshVendorDocumentAsync(IDbConnection cn, IDbTransaction transaction, int id, bool isBill)
        {
            // Mirrors the customer query, using vendor payment and PDC payment tables and BillId
            // links instead of InvoiceId.
            string SqlQuery = isBill ? @"
SELECT b.`TotalAmountWithTax`,
       COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblVendorPaymentDetail` d
                 INNER JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
                 WHERE d.`BillId` = b.`Id`), 0) +
       COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCPaymentDetail` pd INNER JOIN `TblPDCPayment` p ON pd.`PDCPaymentId` = p.`Id`
                 WHERE pd.`BillId` = b.`Id` AND p.`Status` IN (@Pending, @Cleared)), 0)
FROM `TblBillMaster` b WHERE b.`Id` = @Id;" : @"
SELECT ob.`Amount`,
       COALESCE((SELECT SUM(d.`PayAmount`) FROM `TblVendorPaymentDetail` d
                 INNER JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
                 WHERE d.`OpeningBalanceId` = ob.`Id`), 0) +
       COALESCE((SELECT SUM(pd.`PayAmount`) FROM `TblPDCPaymentDetail` pd INNER JOIN `TblPDCPayment` p ON pd.`PDCPaymentId` = p.`Id`
                 WHERE pd.`OpeningBalanceId` = ob.`Id` AND p.`Status` IN (@Pending, @Cleared)), 0)
FROM `TblVendorOpeningBalance` ob WHERE ob.`Id` = @Id;";
            // Passes the vendor and PDC payment enums, not the customer ones, for the cancelled,
            // pending and cleared filters.
            var (total, paid) = await cn.QuerySingleAsync<(decimal Total, decimal Paid)>(SqlQuery, new { Id = id, Cancelled = (int)VendorPaymentStatus.Cancelled, Pending = (int)PDCPaymentStatus.Pending, Cleared = (int)PDCPaymentStatus.Cleared }, transaction);

            // Uses the same thresholds as the customer side, but the partial value written here is
            // PartialPaid.
            PaymentStatus newStatus = paid >= total - 0.005m ? PaymentStatus.Paid
                : paid > 0 ? PaymentStatus.PartialPaid
                : PaymentStatus.Unpaid;

            SqlQuery = isBill
                ? "UPDATE `TblBillMaster` SET `PaymentStatus` = @Status WHERE `Id` = @Id;"
                : "UPDATE `TblVendorOpeningBalance` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
            // Writes the integer value of the chosen status.
            await cn.ExecuteAsync(SqlQuery, new { Status = (int)newStatus, Id = id }, transaction);
        }
    }
}
