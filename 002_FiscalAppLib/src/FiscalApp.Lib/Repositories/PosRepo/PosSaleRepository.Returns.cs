/*
 * Serves two read paths for a POS counter: the printer status panel and the lookup of a receipt
 * that a return will be taken against. Each public method opens its own connection and resolves
 * the terminal from the device token. It then checks that the user is on that terminal before
 * reading anything branch-specific, passing a null transaction throughout. The receipt lookup
 * finds the invoice, rejects cancelled ones, and then uses LoadReturnDetailsAsync to attach each
 * line with its already-returned quantity. The helper takes a transaction parameter, so it can
 * also run inside one.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
    {
        // The counter reads this to know what the printer is doing: jobs still waiting, the
        // Agent online or not, and whether the receipt printer has stopped with a problem.
        public async Task<PosPrintStatus> GetPrintStatusAsync(string deviceToken, int userId)
        {
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            DeviceTerminal device = await ResolveDeviceAsync(cn, null, deviceToken);
            // The user check needs the resolved device, so it must come after ResolveDeviceAsync.
            await EnsureUserOnTerminalAsync(cn, null, device, userId);

            var status = new PosPrintStatus
            {
                HasReceiptPrinter = await PosPrintQueue.HasReceiptPrinterAsync(cn, null, device.TerminalId),
                // Any print agent of this branch that has reported in recently counts.
                AgentOnline = (await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblPosDevice` WHERE `DeviceKind` = @Kind AND `BranchId` = @BranchId AND `RevokedAt` IS NULL AND `LastSeenAt` > UTC_TIMESTAMP() - INTERVAL 45 SECOND;",
                    new { Kind = 2, BranchId = device.BranchId })) > 0
            };
            // For each active printer of the branch, counts jobs in statuses 1 and 2 and takes the
            // earliest creation time among them; that time drives the stuck test below.
            var printers = await cn.QueryAsync<PosPrinter>(
                "SELECT p.*, " +
                "       (SELECT COUNT(*) FROM `TblPosPrintJob` j WHERE j.`PrinterId` = p.`Id` AND j.`Status` IN (1, 2)) AS PendingJobs, " +
                "       (SELECT MIN(j.`CreatedAt`) FROM `TblPosPrintJob` j WHERE j.`PrinterId` = p.`Id` AND j.`Status` IN (1, 2)) AS OldestPendingAt " +
                "FROM `TblPosPrinter` p WHERE p.`BranchId` = @BranchId AND p.`IsActive` = 1 ORDER BY p.`Name`;",
                new { BranchId = device.BranchId });
            // Taken once, so every printer in this call is judged against the same instant.
            var now = DateTime.UtcNow;
            foreach (var pr in printers)
            {
                // A job that has been waiting longer than 30 seconds counts as stuck.
                bool stuck = pr.OldestPendingAt.HasValue && (now - pr.OldestPendingAt.Value).TotalSeconds > 30;
                // A printer's own reported error wins; otherwise only a stuck queue yields text,
                // worded by agent state. Example: no error, oldest job 40 seconds old, agent
                // silent gives "The Print Agent is not running."; with no pending jobs the problem
                // stays null.
                string problem = pr.HasError
                    ? pr.LastError
                    : (stuck ? (status.AgentOnline ? "Jobs are waiting to print." : "The Print Agent is not running.") : null);
                // IsOffline is true for any problem, including jobs merely waiting while the agent
                // is online.
                status.Printers.Add(new PosPrinterStatus
                {
                    PrinterId = pr.Id,
                    Name = pr.Name,
                    PendingJobs = pr.PendingJobs,
                    IsOffline = problem != null,
                    Problem = problem
                });
            }
            return status;
        }

        /// <summary>
        /// Find the receipt a return is being taken on: by its number (FullVchNo) or its
        /// e-Invoice QR code. It must be a POS receipt of this terminal's branch.
        /// </summary>
        public async Task<PosReturnSource> FindReturnSourceAsync(string deviceToken, int userId, string search)
        {
            // The right is checked before any connection is opened, so a refused user causes no
            // database work.
            await RequireRightAsync(userId, AppActivity.TakeReturn, "take returns");
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            DeviceTerminal device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);

            // A null search is treated as empty and rejected with the prompt message.
            string text = (search ?? "").Trim();
            if (text.Length == 0) throw new InvalidOperationException("Enter the receipt number or scan its QR code.");

            // The receipt number is tried first and the QR code only when that finds nothing. Both
            // queries require this branch and a POS origin, and a null from both ends in the
            // exception.
            int invoiceId = await cn.ExecuteScalarAsync<int?>(
                "SELECT `Id` FROM `TblInvoiceMaster` WHERE `FullVchNo` = @Text AND `BranchId` = @BranchId AND `PosOrderId` IS NOT NULL LIMIT 1;",
                new { Text = text, BranchId = device.BranchId })
                ?? await cn.ExecuteScalarAsync<int?>(
                    "SELECT m.`Id` FROM `TblEInvoiceRecord` r INNER JOIN `TblInvoiceMaster` m ON m.`Id` = r.`RefTrId` " +
                    "WHERE r.`RefType` = 'Invoice' AND r.`QrCode` = @Text AND m.`BranchId` = @BranchId AND m.`PosOrderId` IS NOT NULL LIMIT 1;",
                    new { Text = text, BranchId = device.BranchId })
                ?? throw new InvalidOperationException("No POS receipt of this branch has that number or QR code.");

            // The client join is a LEFT JOIN, so a receipt without a customer still loads, with a
            // null CustomerName.
            var source = await cn.QuerySingleAsync<PosReturnSource>(
                "SELECT m.`Id` AS InvoiceId, m.`FullVchNo`, m.`VchDateTime`, o.`OrderNo`, c.`ClientName` AS CustomerName, m.`TotalAmountWithTax` AS TotalAmount " +
                "FROM `TblInvoiceMaster` m INNER JOIN `TblPosOrder` o ON o.`Id` = m.`PosOrderId` LEFT JOIN `TblClient` c ON c.`Id` = m.`CustomerId` " +
                "WHERE m.`Id` = @Id;",
                new { Id = invoiceId });
            // The status is checked after the source is loaded so the message can name the
            // receipt; both cancelled and cancel-begun invoices are refused.
            int status = await cn.ExecuteScalarAsync<int>("SELECT `Status` FROM `TblInvoiceMaster` WHERE `Id` = @Id;", new { Id = invoiceId });
            if (status == (int)InvoiceStatus.Cancelled || status == (int)InvoiceStatus.CancelBegin)
                throw new InvalidOperationException("Receipt " + source.FullVchNo + " is cancelled.");

            // A null description becomes an empty string, and ReturnedQty lets the counter see how
            // much of each line is still returnable.
            source.Lines = (await LoadReturnDetailsAsync(cn, null, invoiceId)).Select(d => new PosReturnLine
            {
                DetailId = d.Id,
                ParentDetailId = d.ParentDetailId,
                Text = d.Description ?? "",
                Qty = d.Qty,
                ReturnedQty = d.ReturnedQty,
                AmountWithTax = d.LineAmountWithTax,
                Restocks = d.Restocks
            }).ToList();
            return source;
        }

        /// <summary>
        /// Returns the invoice lines in LineNo order. ReturnedQty is the summed quantity of
        /// credit-note lines pointing at each line, skipping credit notes whose status is 5.
        /// COALESCE makes it 0 when there are none. Example: qty 3, two credit notes of 1 each, one
        /// with status 5, gives ReturnedQty 1.
        /// </summary>
        private static Task<IEnumerable<ReturnDetailRow>> LoadReturnDetailsAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId)
        {
            return cn.QueryAsync<ReturnDetailRow>(
                "SELECT d.`Id`, d.`ParentDetailId`, d.`ItemId`, d.`Description`, d.`UnitId`, d.`TaxId`, d.`Qty`, d.`AmountAfterDiscount`, d.`LineAmountWithTax`, " +
                "       d.`LineKind`, i.`TypeId`, i.`RestockOnSaleReturn`, " +
                "       (SELECT COALESCE(SUM(cd.`Qty`), 0) FROM `TblCreditNoteDetail` cd INNER JOIN `TblCreditNoteMaster` cm ON cm.`Id` = cd.`CreditNoteId` " +
                "        WHERE cd.`SourceInvoiceDetailId` = d.`Id` AND cm.`Status` <> @Void) AS ReturnedQty " +
                "FROM `TblInvoiceDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId` " +
                "WHERE d.`InvoiceId` = @Id ORDER BY d.`LineNo`;",
                new { Id = invoiceId, Void = 5 }, transaction: transaction);
        }
    }
}
