/*
 * Checks that invoice or sales order lines taken from an estimate or sales order stay within the
 * source quantities not yet converted, and links the target headers and lines back to their
 * sources. After an invoice is saved, CommitFulfillmentQuantities adds its line quantities to the
 * converted totals on the source lines. The validate methods read those totals, so they depend on
 * the totals being committed after each saved invoice. Commit changes only the source line objects
 * passed in and writes nothing itself.
 */
using FiscalApp.Models;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.TransactionRep;

public class DocumentConversionService
{
    public void ValidateAndConvertEstimateToSalesOrder(EstimateMaster estimate, SalesOrderMaster targetOrder)
    {
        // A FullyConverted estimate is rejected before any line is read, so nothing on the target
        // is touched in that case.
        if (estimate.Status == EstimateStatus.FullyConverted)
        {
            throw new InvalidOperationException("This Estimate has already been fully invoiced and cannot be converted.");
        }

        // Re-assign source mapping headers onto the output targetOrder master
        targetOrder.SourceEstimateId = estimate.Id;

        foreach (var estLine in estimate.Details)
        {
            // Remaining is what the estimate line has not yet converted; for example, Qty 10 with
            // ConvertedQty 4 leaves 6. Lines with nothing left are skipped and need no order line.
            decimal remainingEstQty = estLine.Qty - estLine.ConvertedQty;
            if (remainingEstQty <= 0) continue;

            // Order lines are matched on both ItemId and LineNo, so an order line whose number
            // differs from the estimate's is treated as missing.
            var correspondingOrderLine = targetOrder.Details.FirstOrDefault(so => so.ItemId == estLine.ItemId && so.LineNo == estLine.LineNo);
            
            // The quantity must equal the remainder exactly: with 6 remaining, an order line of 5
            // or 7 both throw. Order lines with no estimate counterpart are never checked.
            if (correspondingOrderLine == null || correspondingOrderLine.Qty != remainingEstQty)
            {
                throw new InvalidOperationException($"Line {estLine.LineNo} (Item {estLine.ItemId}) must be fully converted to the Sales Order. Missing quantity.");
            }

            // Directly modify the reference-type item property inside the parent list
            correspondingOrderLine.SourceEstimateDetailId = estLine.Id;
        }
    }

    public void ValidateAndConvertSalesOrderToInvoice(SalesOrderMaster order, InvoiceMaster targetInvoice)
    {
        targetInvoice.SourceSalesOrderId = order.Id;

        // Only invoice lines that carry a SourceSalesOrderDetailId matching an order line's Id are
        // checked; all others pass. This path has no status check and allows partial billing.
        foreach (var invLine in targetInvoice.Details)
        {
            if (invLine.SourceSalesOrderDetailId.HasValue)
            {
                var orderLine = order.Details.FirstOrDefault(so => so.Id == invLine.SourceSalesOrderDetailId);
                if (orderLine != null)
                {
                    // With 10 ordered and 7 already invoiced, 3 remain, so billing 3 passes and 4
                    // throws. Each invoice line is compared on its own, so two lines pointing at
                    // the same order line are not summed.
                    decimal remaining = orderLine.Qty - orderLine.ConvertedQtyToDirectInvoice;
                    if (invLine.Qty > remaining)
                    {
                        throw new InvalidOperationException($"Cannot bill {invLine.Qty} for Line {invLine.LineNo}. Only {remaining} units remain un-invoiced on the Sales Order.");
                    }
                }
            }
        }
    }

    public void ValidateAndConvertEstimateToInvoice(EstimateMaster estimate, InvoiceMaster targetInvoice)
    {
        if (estimate.Status == EstimateStatus.FullyConverted)
        {
            throw new InvalidOperationException("This Estimate has already been fully invoiced and cannot be converted.");
        }

        // This is the same per-line ceiling, checked against estimate lines matched by Id, and
        // partial invoicing is allowed. Unlike the sales order conversion, the invoice header is
        // not linked to the estimate here.
        foreach (var invLine in targetInvoice.Details)
        {
            if (invLine.SourceEstimateDetailId.HasValue)
            {
                var estLine = estimate.Details.FirstOrDefault(est => est.Id == invLine.SourceEstimateDetailId);
                if (estLine != null)
                {
                    decimal remaining = estLine.Qty - estLine.ConvertedQty;
                    if (invLine.Qty > remaining)
                    {
                        throw new InvalidOperationException($"Cannot invoice {invLine.Qty} for Line {invLine.LineNo}. Only {remaining} units remain un-invoiced on the Estimate.");
                    }
                }
            }
        }
    }

    public void CommitFulfillmentQuantities(
        InvoiceMaster savedInvoice, 
        List<SalesOrderDetail>? sourceOrderLines, 
        List<EstimateDetail>? sourceEstimateLines)
    {
        foreach (var invLine in savedInvoice.Details)
        {
            // 1. Update Sales Order Details
            if (invLine.SourceSalesOrderDetailId.HasValue && sourceOrderLines != null)
            {
                var orderLine = sourceOrderLines.FirstOrDefault(so => so.Id == invLine.SourceSalesOrderDetailId);
                if (orderLine != null)
                {
                    // This running total is what the sales-order-to-invoice check subtracts from
                    // the ordered Qty.
                    orderLine.ConvertedQtyToDirectInvoice += invLine.Qty;

                    // Cascade Upwards (Drill-down to Estimate from Sales Order)
                    if (orderLine.SourceEstimateDetailId.HasValue && sourceEstimateLines != null)
                    {
                        // When the order line itself came from an estimate, the same invoiced
                        // quantity is also added to that estimate line, if it is in
                        // sourceEstimateLines.
                        var estLine = sourceEstimateLines.FirstOrDefault(e => e.Id == orderLine.SourceEstimateDetailId);
                        if (estLine != null)
                        {
                            estLine.ConvertedQty += invLine.Qty;
                        }
                    }
                }
            }

            // 2. Update Estimate Details directly if invoice converted from Estimate
            if (invLine.SourceEstimateDetailId.HasValue && sourceEstimateLines != null)
            {
                var estLine = sourceEstimateLines.FirstOrDefault(e => e.Id == invLine.SourceEstimateDetailId);
                if (estLine != null)
                {
                    // ConvertedQty is what both estimate checks subtract from Qty, so once this
                    // total reaches Qty the estimate line counts as fully converted.
                    estLine.ConvertedQty += invLine.Qty;
                }
            }
        }
    }
}
