/*
 * Runs the touch-POS sale flow for the branch of the terminal resolved from a device token:
 * holding quick-service orders, reading orders and receipts, and working the delivery queue. Each
 * method opens its own connection and resolves the device. All but the print-agent path then check
 * that the user is signed in on that terminal before any query runs. The two writers,
 * HoldOrderAsync and SetDeliveryStatusAsync, work inside one transaction, lock the order row with
 * FOR UPDATE, and roll back and rethrow wrapped on any failure. Receipt loading and delivery-slip
 * building are shared between several entry points.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
    /// <summary>The touch-POS sale flow: held orders, receipts and the delivery queue. Everything
    /// runs under the terminal and the cashier signed in on it.</summary>
    public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
    {
        /// <summary>
        /// Saves the order as Open and returns its id. An id above zero means an existing held
        /// order whose lines are replaced wholesale. Zero or less means a new order that gets a
        /// fresh number and row.
        /// </summary>
        public async Task<int> HoldOrderAsync(string deviceToken, int userId, PosOrder order)
        {
            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so one returned closed is opened here
            // first.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // PrepareOrderAsync resolves the device and user and builds the main lines; device
                // supplies BranchId and mains are the lines written below.
                var (device, menu, modTplMenu, modCache, mains) =
                    await PrepareOrderAsync(cn, transaction, deviceToken, userId, order);
                var settings = await LoadSettingAsync(cn, transaction);
                if (order.Id > 0)
                {
                    // FOR UPDATE holds the row until commit, so another terminal cannot send or
                    // discard the order between this check and the rewrite. A missing id or
                    // another branch gives null, which also fails the Open test.
                    var statusNow = await cn.ExecuteScalarAsync<int?>("SELECT `Status` FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId FOR UPDATE;",
                        new { Id = order.Id, device.BranchId }, transaction);
                    if (statusNow != (int)PosOrderStatus.Open)
                        throw new InvalidOperationException("This order is no longer open.");
                    // Lines are deleted and then re-inserted rather than diffed, so line numbers
                    // restart at 1 on every hold.
                    await cn.ExecuteAsync("DELETE FROM `TblPosOrderLine` WHERE `OrderId` = @Id;", new { Id = order.Id }, transaction);
                    // RowVersion is bumped so any reader holding the older version can tell the
                    // order changed.
                    await cn.ExecuteAsync("UPDATE `TblPosOrder` SET `ServiceType` = @ServiceType, `CustomerId` = @CustomerId, `Note` = @Note, `RowVersion` = `RowVersion` + 1 WHERE `Id` = @Id;",
                        new { Id = order.Id, ServiceType = (int)order.ServiceType, order.CustomerId, order.Note }, transaction);
                }
                else
                {
                    // The business date rolls over at BusinessDayStartHour, not midnight. With a
                    // start hour of 4, a local time of 02:30 on the 10th becomes 22:30 on the 9th,
                    // so the order is dated the 9th.
                    var businessDate = LocalNow.AddHours(-settings.BusinessDayStartHour).Date;
                    // The order number is drawn for this branch and business date inside the same
                    // transaction as the insert.
                    order.OrderNo = await NextOrderNoAsync(cn, transaction, device.BranchId, businessDate);
                    order.Id = await InsertOrderAsync(cn, transaction, device, order, businessDate, userId, PosOrderStatus.Open);
                }
                // Runs for both branches of the if, so new and edited orders end with the same
                // freshly numbered line set.
                await InsertOrderLinesAsync(cn, transaction, order.Id, mains, userId, firstLineNo: 1);
                transaction.Commit();
                return order.Id;
            }
            catch (Exception ex)
            {
                // Rolling back undoes the line delete as well, so a failed re-insert leaves the
                // previous lines in place.
                transaction.Rollback();
                // The new exception copies the message and carries the original as InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>Held window — QSR orders being built, waiting to be sent.</summary>
        public async Task<IEnumerable<PosOrder>> GetHeldOrdersAsync(string deviceToken, int userId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            // Total sums only top-level lines, each as Qty × (Price + its children's Qty × Price),
            // so modifiers are charged per unit of the parent. A main of qty 2 at 10 with two
            // children of qty 1 at 1.5 gives 2 × (10 + 3) = 26. ItemCount counts top-level lines
            // only. Line Status is not filtered here, and the oldest orders come first.
            return await cn.QueryAsync<PosOrder>(@"
SELECT o.*, u.`Name` AS WaiterName, c.`ClientName` AS CustomerName,
    (SELECT COALESCE(SUM(l.`Qty` * (l.`Price` + COALESCE((SELECT SUM(c2.`Qty` * c2.`Price`) FROM `TblPosOrderLine` c2 WHERE c2.`ParentLineId` = l.`Id`), 0))), 0) FROM `TblPosOrderLine` l WHERE l.`OrderId` = o.`Id` AND l.`ParentLineId` IS NULL) AS Total,
    (SELECT COUNT(*) FROM `TblPosOrderLine` l WHERE l.`OrderId` = o.`Id` AND l.`ParentLineId` IS NULL) AS ItemCount
FROM `TblPosOrder` o
LEFT JOIN `TblAppUser` u ON u.`Id` = o.`WaiterUserId`
LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
WHERE o.`BranchId` = @BranchId AND o.`Status` = @Open AND o.`OrderType` = @Qs
ORDER BY o.`CreatedAt`;",
                new { device.BranchId, Open = (int)PosOrderStatus.Open, Qs = (int)PosOrderType.QuickService });
        }

        public async Task<PosOrder?> GetOrderAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            // Scoped by branch, so an order from another branch reads as null, just like a missing
            // one.
            var order = await cn.QuerySingleOrDefaultAsync<PosOrder>(@"
SELECT o.*, c.`ClientName` AS CustomerName FROM `TblPosOrder` o LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
WHERE o.`Id` = @Id AND o.`BranchId` = @BranchId;",
                new { Id = orderId, device.BranchId });
            if (order is null) return null;
            // Returns parents and children as one flat list in LineNo order, linked by
            // ParentLineId. The item join is LEFT, so a line whose item row is gone still loads,
            // with null text and 0 for type and tax.
            order.Lines = (await cn.QueryAsync<PosOrderLine>(@"
SELECT l.*, i.`ItemName` AS Text, i.`RegionalName` AS RegionalText, COALESCE(i.`TypeId`, 0) AS ItemTypeId, COALESCE(i.`DefSalesTaxId`, 0) AS TaxId
FROM `TblPosOrderLine` l LEFT JOIN `TblItem` i ON i.`ItemId` = l.`ItemId`
WHERE l.`OrderId` = @Id ORDER BY l.`LineNo`;", new { Id = orderId })).ToList();
            return order;
        }

        public async Task DiscardHeldOrderAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            // Discarding is a soft void through Status. Putting every condition in the WHERE makes
            // the check and the change one atomic statement.
            var changed = await cn.ExecuteAsync(@"
UPDATE `TblPosOrder` SET `Status` = @Voided, `VoidReason` = 'Discarded before sending'
WHERE `Id` = @Id AND `BranchId` = @BranchId AND `Status` = @Open AND `OrderType` = @Qs;",
                new { Id = orderId, device.BranchId, Voided = (int)PosOrderStatus.Voided,
                    Open = (int)PosOrderStatus.Open, Qs = (int)PosOrderType.QuickService });
            // Zero rows covers a missing order, another branch, an order already sent or voided,
            // and a non-quick-service order. All four get the same message.
            if (changed == 0) throw new InvalidOperationException("This order is no longer open.");
        }

        public async Task<PosReceipt?> GetReceiptAsync(string deviceToken, int userId, int invoiceId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            // The branch from the resolved device is passed on, so a till can only read receipts
            // of its own branch.
            return await LoadReceiptAsync(cn, invoiceId, device.BranchId);
        }
        /// <summary>Shared by the till (GetReceipt) and the delivery tablet.</summary>
        internal static async Task<PosReceipt?> LoadReceiptAsync(IDbConnection cn, int invoiceId, int branchId)
        {
            // The INNER JOIN to TblPosOrder means an invoice with no matching PosOrderId returns
            // null. The tenant company comes from a one-row derived table joined ON 1 = 1, so if
            // that table is empty the company fields are null rather than dropping the receipt.
            var receipt = await cn.QuerySingleOrDefaultAsync<PosReceipt>(@"
SELECT m.`FullVchNo`, m.`VchDateTime`, m.`TotalTaxableAmount` AS TaxableAmount, m.`TotalTaxAmount` AS TaxAmount,
       m.`TotalDiscountAmount` AS DiscountAmount, m.`RoundOffAmount`, m.`TotalAmountWithTax` AS TotalAmount,
       o.`OrderNo`, o.`ServiceType`, b.`Name` AS BranchName, b.`Address` AS BranchAddress, t.`Name` AS TerminalName,
       u.`Name` AS CashierName, c.`ClientName` AS CustomerName,
       COALESCE(tc.`CompanyRegName`, tc.`Name`) AS CompanyName, tc.`CompanyRegRegionalName` AS CompanyNameRegional, tc.`CompanyVatRegNumber` AS VatNumber
FROM `TblInvoiceMaster` m
INNER JOIN `TblPosOrder` o ON o.`Id` = m.`PosOrderId`
INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
LEFT JOIN `TblPosTerminal` t ON t.`Id` = m.`PosTerminalId`
LEFT JOIN `TblAppUser` u ON u.`Id` = m.`UserIdAdd`
LEFT JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
LEFT JOIN (SELECT * FROM `TblTenantCompany` LIMIT 1) tc ON 1 = 1
WHERE m.`Id` = @Id AND m.`BranchId` = @BranchId;", new { Id = invoiceId, branchId });
            if (receipt is null) return null;
            // The INNER JOIN to TblItem drops any detail row whose item is missing. ParentDetailId
            // marks modifier rows, which become IsChild lines.
            var lines = (await cn.QueryAsync<(int Id, int? ParentDetailId, string? Description, string? RegionalName, decimal Qty, decimal LineAmountWithTax, int LineKind)>(@"
SELECT d.`Id`, d.`ParentDetailId`, d.`Description`, i.`RegionalName`, d.`Qty`, d.`LineAmountWithTax`, d.`LineKind`
FROM `TblInvoiceDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
WHERE d.`InvoiceId` = @Id ORDER BY d.`LineNo`;", new { Id = invoiceId })).ToList();
            receipt.Lines = lines.Select(d => new PosReceiptLine { Text = d.Description ?? "", RegionalText = d.RegionalName,
                Qty = d.Qty, Amount = d.LineAmountWithTax, IsChild = d.ParentDetailId is not null }).ToList();
            // Payments are read in insertion order, and change and tip are summed across all of
            // them. Cash 50 with change 7 plus card 20 with tip 2 gives ChangeGiven 7 and
            // TipAmount 2.
            var payments = (await cn.QueryAsync<(string Name, decimal Amount, decimal ChangeGiven, decimal TipAmount)>(@"
SELECT t.`Name`, p.`Amount`, p.`ChangeGiven`, p.`TipAmount` FROM `TblPosPayment` p INNER JOIN `TblPosTender` t ON t.`Id` = p.`TenderId`
WHERE p.`InvoiceId` = @Id ORDER BY p.`Id`;", new { Id = invoiceId })).ToList();
            receipt.Payments = payments.Select(p => new PosReceiptPayment { TenderName = p.Name, Amount = p.Amount }).ToList();
            receipt.ChangeGiven = payments.Sum(p => p.ChangeGiven);
            receipt.TipAmount = payments.Sum(p => p.TipAmount);
            // Newest first — a superseded record from a crashed or interrupted sale must
            // never beat the record of the submission that actually went through.
            var qr = await cn.ExecuteScalarAsync<string?>(
                "SELECT `QrCode` FROM `TblEInvoiceRecord` WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id ORDER BY `Id` DESC LIMIT 1;",
                new { Id = invoiceId });
            // A null or empty stored code leaves QrCodeBase64 null instead of rendering an image.
            receipt.QrCodeBase64 = string.IsNullOrEmpty(qr) ? null : QrCodeHelper.GenerateQrImageBase64(qr);
            return receipt;
        }

        public async Task<List<PosDeliveryCard>> GetDeliveryQueueAsync(string deviceToken, int userId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            // A null DeliveryStatus is read as 1. LockedByName is set only when another device
            // holds the lock and LockedAt lies within LockSeconds. With 60 seconds, a lock taken
            // 30 seconds ago shows the name and one taken 90 seconds ago does not. Settled orders
            // total their non-cancelled invoices, while others total live lines and children with
            // Status 1. The queue holds open orders plus settled ones not yet Delivered, and
            // Dapper expands each IN @list parameter.
            return (await cn.QueryAsync<PosDeliveryCard>(@"
SELECT o.`Id`, o.`OrderNo`, COALESCE(o.`DeliveryStatus`, 1) AS DeliveryStatus, o.`Status`, c.`ClientName` AS CustomerName,
       o.`DeliveryPhone`, o.`DeliveryAddress`, o.`CreatedAt`,
       CASE WHEN o.`LockedByDeviceId` IS NOT NULL AND o.`LockedByDeviceId` <> @DeviceId AND o.`LockedAt` > UTC_TIMESTAMP() - INTERVAL @Seconds SECOND
            THEN lu.`Name` END AS LockedByName,
       CASE WHEN o.`Status` = @Settled
            THEN (SELECT COALESCE(SUM(m.`TotalAmountWithTax`), 0) FROM `TblInvoiceMaster` m WHERE m.`PosOrderId` = o.`Id` AND m.`Status` NOT IN @Cancelled)
            ELSE (SELECT COALESCE(SUM(l.`Qty` * (l.`Price` + COALESCE((SELECT SUM(c2.`Qty` * c2.`Price`) FROM `TblPosOrderLine` c2 WHERE c2.`ParentLineId` = l.`Id` AND c2.`Status` = 1), 0))), 0)
                  FROM `TblPosOrderLine` l WHERE l.`OrderId` = o.`Id` AND l.`ParentLineId` IS NULL AND l.`Status` = 1)
       END AS Total
FROM `TblPosOrder` o
LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
LEFT JOIN `TblAppUser` lu ON lu.`Id` = o.`LockedByUserId`
WHERE o.`BranchId` = @BranchId AND o.`OrderType` = @Delivery
  AND (o.`Status` IN @Open OR (o.`Status` = @Settled AND COALESCE(o.`DeliveryStatus`, 1) < @Delivered))
ORDER BY o.`CreatedAt`;",
                new { device.BranchId, device.DeviceId, Seconds = LockSeconds, Delivery = (int)PosOrderType.Delivery,
                    Open = OpenStatuses,
                    Settled = (int)PosOrderStatus.Settled, Delivered = (int)PosDeliveryStatus.Delivered,
                    Cancelled = CancelledInvoice })).ToList();
        }

        public async Task SetDeliveryStatusAsync(string deviceToken, int userId, PosDeliveryStatusRequest request)
        {
            // Checked before any connection is opened, so an integer cast to the enum that matches
            // no member is refused at once.
            if (!Enum.IsDefined(typeof(PosDeliveryStatus), request.Status))
                throw new InvalidOperationException("Unknown delivery status.");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                var device = await ResolveDeviceAsync(cn, transaction, deviceToken);
                await EnsureUserOnTerminalAsync(cn, transaction, device, userId);
                // The permission check runs after the terminal check, inside the transaction, so a
                // refusal rolls back nothing.
                await RequireRightAsync(userId, AppActivity.PosDelivery, "work on deliveries");
                // The row lock serialises competing status changes from several tablets on the
                // same delivery.
                var order = await cn.QuerySingleOrDefaultAsync<PosOrder>(
                    "SELECT * FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId AND `OrderType` = @Delivery FOR UPDATE;",
                    new { Id = request.OrderId, device.BranchId, Delivery = (int)PosOrderType.Delivery }, transaction)
                    ?? throw new InvalidOperationException("Delivery not found.");
                // Any other order status, including Open, may change delivery status.
                if (order.Status is PosOrderStatus.Voided or PosOrderStatus.Abandoned)
                    throw new InvalidOperationException("This delivery is closed.");
                // Delivered is the only status gated on payment, so earlier stages may be set on
                // an unpaid order.
                if (request.Status == PosDeliveryStatus.Delivered && order.Status != PosOrderStatus.Settled)
                    throw new InvalidOperationException("Take the payment before marking it delivered.");
                // A new item has no KOT issue yet and never shows on the ticket — sending the
                // card onward would let the kitchen miss it entirely. Refused at the API, not
                // in the UI, because the screen is only a reflection of state.
                if (request.Status != PosDeliveryStatus.New
                    && await cn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM `TblPosOrderLine` WHERE `OrderId` = @Id AND `KotRound` = 0 AND `Status` = 1;",
                        new { Id = order.Id }, transaction) > 0)
                    throw new InvalidOperationException("Send the new items to the kitchen first.");
                // No ordering of stages is enforced beyond the checks above, so a card can also be
                // moved back, for example to New.
                await cn.ExecuteAsync("UPDATE `TblPosOrder` SET `DeliveryStatus` = @Status, `RowVersion` = `RowVersion` + 1 WHERE `Id` = @Id;",
                    new { Id = order.Id, Status = (int)request.Status }, transaction);
                // The log entry is written in the same transaction, so it is rolled back together
                // with the status change.
                await ActivityLogHelper.LogAsync(cn, transaction, "PosOrder", order.Id, "Delivery",
                    $"Delivery #{order.OrderNo}: {PosDeliveryStatuses.Name(request.Status)}.", userId);
                transaction.Commit();
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// Returns whatever the print queue reports after confirming a delivery order with this id
        /// exists in the branch.
        /// </summary>
        public async Task<bool> PrintDeliverySlipAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            var exists = await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId AND `OrderType` = @Delivery;",
                new { Id = orderId, device.BranchId, Delivery = (int)PosOrderType.Delivery });
            if (exists == 0) throw new InvalidOperationException("Delivery not found.");
            // The queue call gets no transaction, so it commits on its own.
            return await PosPrintQueue.QueueDeliverySlipAsync(cn, null, device.TerminalId, orderId, userId);
        }

        public async Task<PosDeliverySlip?> GetDeliverySlipAsync(string deviceToken, int userId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var device = await ResolveDeviceAsync(cn, null, deviceToken);
            await EnsureUserOnTerminalAsync(cn, null, device, userId);
            // The signed-in user's id is passed through so the unpaid total is built as that user.
            return await BuildDeliverySlipAsync(cn, device, orderId, userId);
        }

        /// <summary>The print agent renders straight from the row it read — there is no bearer
        /// token to authenticate, so the terminal is resolved from the order itself.</summary>
        public async Task<PosDeliverySlip?> GetDeliverySlipForPrintAsync(int branchId, int orderId)
        {
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            // Returns null only when the order is missing from the branch. A non-delivery order
            // here goes on to BuildDeliverySlipAsync, which throws instead.
            var terminalId = await cn.ExecuteScalarAsync<int?>(
                "SELECT `TerminalId` FROM `TblPosOrder` WHERE `Id` = @Id AND `BranchId` = @BranchId;", new { Id = orderId, BranchId = branchId });
            if (terminalId is null) return null;
            var device = await LoadTerminalAsync(cn, null, terminalId.Value);
            // There is no signed-in user on this path, so 0 is passed as the user id.
            return await BuildDeliverySlipAsync(cn, device, orderId, 0);
        }

        /// <summary>
        /// Throws rather than returning null when the delivery is not found in the device's branch.
        /// IsPaid is the SQL comparison Status = Settled, mapped to a bool.
        /// </summary>
        async Task<PosDeliverySlip?> BuildDeliverySlipAsync(IDbConnection cn, DeviceTerminal device, int orderId, int userId)
        {
            var slip = await cn.QuerySingleOrDefaultAsync<PosDeliverySlip>(@"
SELECT o.`OrderNo`, c.`ClientName` AS CustomerName, o.`DeliveryPhone`, o.`DeliveryAddress`, o.`Note`, o.`CreatedAt`, b.`Name` AS BranchName,
       COALESCE(tc.`CompanyRegName`, tc.`Name`) AS CompanyName, (o.`Status` = @Settled) AS IsPaid
FROM `TblPosOrder` o
INNER JOIN `TblBranch` b ON b.`Id` = o.`BranchId`
LEFT JOIN `TblClient` c ON c.`Id` = o.`CustomerId`
LEFT JOIN (SELECT * FROM `TblTenantCompany` LIMIT 1) tc ON 1 = 1
WHERE o.`Id` = @Id AND o.`BranchId` = @BranchId AND o.`OrderType` = @Delivery;",
                new { Id = orderId, device.BranchId, Delivery = (int)PosOrderType.Delivery, Settled = (int)PosOrderStatus.Settled })
                ?? throw new InvalidOperationException("Delivery not found.");
            // Lines come from the print queue's loader and are split into the slip layout there.
            slip.Lines = PosPrintQueue.SplitForSlip(await PosPrintQueue.LoadOrderLinesForPrintAsync(cn, null, device.BranchId, orderId));
            // A paid order shows the sum of its non-cancelled invoices. An unpaid one shows the
            // bill BuildBillAsync would produce now, or 0 when that throws
            // InvalidOperationException.
            if (slip.IsPaid)
                slip.TotalAmount = await cn.ExecuteScalarAsync<decimal>(
                    "SELECT COALESCE(SUM(`TotalAmountWithTax`), 0) FROM `TblInvoiceMaster` WHERE `PosOrderId` = @Id AND `Status` NOT IN @Cancelled;",
                    new { Id = orderId, Cancelled = CancelledInvoice });
            else
                try { slip.TotalAmount = (await BuildBillAsync(cn, device, orderId, userId)).TotalAmount; }
                catch (InvalidOperationException) { slip.TotalAmount = 0; }   // every station already fired — the items are visible on the lines
            return slip;
        }
        /// <summary>
        /// The minutes added to UTC to give the branch's local time. Left at 0, LocalNow is plain
        /// UTC.
        /// </summary>
        public int UtcOffsetMinutes { get; set; }
        /// <summary>
        /// With UtcOffsetMinutes 180, 21:30 UTC reads as 00:30 the next day. That value then feeds
        /// the business-date shift in HoldOrderAsync.
        /// </summary>
        DateTime LocalNow => DateTime.UtcNow.AddMinutes(UtcOffsetMinutes);
    }
}
