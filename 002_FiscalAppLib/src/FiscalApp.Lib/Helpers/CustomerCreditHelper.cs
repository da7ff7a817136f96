/*
 * Works out how much credit a customer already holds and whether a new amount would break their
 * limits. GetPositionAsync loads the client row and then fills the position from three queries:
 * open credit invoices, outstanding opening balances and unused pool credits, each converted by an
 * exchange rate. LimitProblems takes that position and returns readable reasons for refusal, with
 * an empty list meaning the amount may proceed.
 */
using System.Data;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Derives from InvalidOperationException, so handlers for that base type also catch it.
/// </summary>
public sealed class CreditLimitExceededException : InvalidOperationException
{
    public CreditLimitExceededException(string message) : base(message) { }
}

public static class CustomerCreditHelper
{
    /// <summary>Reads the customer's live credit position from its ledger tables.</summary>
    public static async Task<CustomerCreditPosition?> GetPositionAsync(IDbConnection cn, IDbTransaction? transaction,
                                                                       int customerId, int? excludeInvoiceId)
    {
        // Rows whose TypeCode is not 'C' are treated like missing customers and yield null.
        var position = await cn.QuerySingleOrDefaultAsync<CustomerCreditPosition>(
            """
            SELECT `Id` AS CustomerId, `ClientName` AS CustomerName, `AllowCashInvoice`, `AllowCreditInvoice`, `CreditLimit`, `CreditInvoiceLimit`
            FROM `TblClient` WHERE `Id` = @Id AND `TypeCode` = 'C';
            """, new { Id = customerId }, transaction);
        if (position == null) return null;

        // excludeInvoiceId lets an invoice being edited leave itself out of the open-invoice
        // figures; null includes every invoice.
        var args = new
        {
            Id = customerId,
            ExcludeId = excludeInvoiceId,
            Confirmed = (int)PaymentStatus.ConfirmPayment,
            Statuses = new[] { (int)InvoiceStatus.Final, (int)InvoiceStatus.PaymentReceived },
            Credit = (int)InvoiceMode.Credit,
            CreditNoteSource = (int)CreditSourceType.CreditNote,
            OverPaymentSource = (int)CreditSourceType.CustomerPayment
        };

        // Unpaid credit invoices: those with an open balance.
        var (open, balance) = await cn.QuerySingleAsync<(long Count, decimal Balance)>(
            """
            SELECT COUNT(*), COALESCE(SUM(t.`Balance`), 0)
            FROM (
                SELECT (x.`TotalAmountWithTax` - COALESCE((
                          SELECT SUM(d.`PayAmount`) FROM `TblCustomerPaymentDetail` d
                          INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId`
                          WHERE d.`InvoiceId` = x.`Id` AND pm.`Status` = @Confirmed), 0)) * x.`ExchangeRate` AS Balance
                FROM `TblInvoiceMaster` x
                WHERE x.`CustomerId` = @Id AND x.`Status` IN @Statuses AND x.`InvoiceMode` = @Credit
                  AND (@ExcludeId IS NULL OR x.`Id` <> @ExcludeId)
            ) t
            WHERE t.`Balance` > 0.004;
            """, args, transaction);

        // An invoice counts as open when its converted balance is above 0.004, so total 100,
        // confirmed payments 60 and rate 1.5 give 60. Only payments whose master status is
        // ConfirmPayment reduce the balance.
        position.OpenCreditInvoices = (int)open;
        position.OpenInvoiceBalance = balance;

        // Opening balance, less what has been collected against it, converted at its rate.
        position.OpeningBalance = await cn.ExecuteScalarAsync<decimal>(
            """
            SELECT COALESCE(SUM((x.`Amount` - COALESCE((
                      SELECT SUM(d.`PayAmount`) FROM `TblCustomerPaymentDetail` d
                      INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId`
                      WHERE d.`OpeningBalanceId` = x.`Id` AND pm.`Status` = @Confirmed), 0)) * x.`ExchangeRate`), 0)
            FROM `TblCustomerOpeningBalance` x
            WHERE x.`CustomerId` = @Id AND x.`Status` = 1;
            """, args, transaction);

        // Standing credit, converted at the credit note's rate where there is one
        position.UnusedCredits = await cn.ExecuteScalarAsync<decimal>(
            """
            SELECT COALESCE(SUM(cr.`RemainingAmount` * COALESCE(cn.`ExchangeRate`, 1)), 0)
            FROM `TblCustomerCredit` cr
            LEFT JOIN `TblCreditNoteMaster` cn ON cr.`SourceType` = @CreditNoteSource AND cn.`Id` = cr.`SourceTrId`
            LEFT JOIN `TblCustomerPaymentMaster` pm ON cr.`SourceType` = @OverPaymentSource AND pm.`Id` = cr.`SourceTrId`
            WHERE cr.`CustomerId` = @Id AND cr.`RemainingAmount` > 0
              AND COALESCE(cn.`BranchId`, pm.`BranchId`) IS NOT NULL;
            """, args, transaction);

        return position;
    }

    /// <summary>Why the customer can't take this much (empty = fine). Limits of 0 mean unrestricted.</summary>
    public static List<string> LimitProblems(CustomerCreditPosition position, decimal amount,
                                             decimal increase, bool isNewCredit)
    {
        var problems = new List<string>();
        // Skipped when the limit is 0 or the change does not raise the amount by more than 0.004.
        // Limit 1000, NetBalance 900, amount 150 gives 1050, which exceeds 1000.004 and reports
        // 50.00 over the limit.
        if (position.CreditLimit > 0 && increase > 0.004m
            && position.NetBalance + amount > position.CreditLimit + 0.004m)
            problems.Add(
                $"Credit limit exceeded for {position.CustomerName}: limit {position.CreditLimit:N2}, " +
                $"current balance {position.NetBalance:N2}, this invoice {amount:N2} " +
                $"({position.NetBalance + amount - position.CreditLimit:N2} over the limit).");

        // Applies only to a new credit invoice: with a limit of 3 and 3 already open, adding one
        // makes 4, which is over the limit.
        if (position.CreditInvoiceLimit > 0 && isNewCredit
            && position.OpenCreditInvoices + 1 > position.CreditInvoiceLimit)
            problems.Add(
                $"{position.CustomerName} already has {position.OpenCreditInvoices} unpaid credit invoice(s); " +
                $"the limit is {position.CreditInvoiceLimit}.");

        return problems;
    }
}
