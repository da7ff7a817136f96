/*
 * Recomputes a transaction document's money figures in place and works out an invoice due date
 * from a payment term. The main calculation runs one pipeline over the master's detail lines. It
 * rounds quantity, rate and line amount, clamps line discounts, settles a document-level discount
 * and spreads it across lines by share. It then splits out or adds tax per line and sums the
 * results back onto the master. Each step reads fields written by earlier steps on the same master
 * and line objects, so the steps must stay in this order.
 */
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.MasterModels; 
using System;
using System.Collections.Generic;
using System.Linq;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    
    /// <summary>
    /// Holds no state; each method works only on the arguments passed in.
    /// </summary>
    public static class FiscalCalculationEngine
    {
        /// <summary>
        /// Mutates master and its lines and returns the same instance. Lines need only
        /// IFinancialLine. Lines that also implement IItemLine get quantity-times-rate pricing and
        /// a DiscRate, while other lines keep their supplied LineAmount, rounded.
        /// </summary>
        public static TMaster CalculateTransactionTotals<TMaster, TDetail>(
           TMaster master,
           Preference preference)
           where TMaster : class, ITransactionMaster<TDetail>
           where TDetail : class, IFinancialLine
        {
            if (master == null) return null;

            List<TDetail> details = master.Details;
            // A null or empty detail list returns master untouched, so master totals keep whatever
            // values they already had.
            if (details == null || details.Count == 0) return master;

            // Decimal places from preference are forced into fixed ranges: quantity 0 to 4, rate
            // and amount 2 to 4. A rate setting of 0 still rounds rates to 2 places, and an amount
            // setting of 6 rounds to 4.
            int qtyDecimals = Math.Clamp(preference.QtyDecimalPlaces, 0, 4);
            int rateDecimals = Math.Clamp(preference.RateDecimalPlaces, 2, 4);
            int amountDecimals = Math.Clamp(preference.AmountDecimalPlaces, 2, 4);

            // Sum of each line's amount after its own line discount. It is the base for the
            // percentage discount and for the allocation ratios below.
            decimal grossBeforeDocumentDiscount = 0m;

            // 1. Recalculate raw line amounts and line discounts
            foreach (TDetail line in details)
            {
                if (line is IItemLine itemLine)
                {
                    // Qty and Rate are rounded and written back before multiplying, so LineAmount
                    // matches the stored rounded figures. For example, Rate 10.005 at 2 places
                    // becomes 10.01, and Qty 3 then gives 30.03.
                    itemLine.Qty = Math.Round(itemLine.Qty, qtyDecimals, MidpointRounding.AwayFromZero);
                    itemLine.Rate = Math.Round(itemLine.Rate, rateDecimals, MidpointRounding.AwayFromZero);
                    line.LineAmount = Math.Round(itemLine.Qty * itemLine.Rate, amountDecimals, MidpointRounding.AwayFromZero);
                }
                else
                {
                    line.LineAmount = Math.Round(line.LineAmount, amountDecimals, MidpointRounding.AwayFromZero);
                }

                // The line discount is clamped to the range 0 to LineAmount before rounding. For a
                // non-negative LineAmount this keeps LineAmountAfterDiscount between zero and
                // LineAmount. Because LineAmount is already rounded, rounding the clamped discount
                // cannot lift it above LineAmount.
                if (line.LineDiscount < 0) line.LineDiscount = 0;
                if (line.LineDiscount > line.LineAmount) line.LineDiscount = line.LineAmount;

                line.LineDiscount = Math.Round(line.LineDiscount, amountDecimals, MidpointRounding.AwayFromZero);
                line.LineAmountAfterDiscount = line.LineAmount - line.LineDiscount;

                grossBeforeDocumentDiscount += line.LineAmountAfterDiscount;
            }

            // Summed after the loop from the rounded line values, so the master totals equal what
            // is stored on the lines.
            master.TotalAmount = details.Sum(x => x.LineAmount);
            master.TotalLineDiscount = details.Sum(x => x.LineDiscount);

            // 2. Calculate the exact rupee value of the Invoice-Level Discount
            if (master.DocumentDiscountValue > 0 && grossBeforeDocumentDiscount > 0)
            {
                // Check if it is flat value or percentage
                if (master.DocumentDiscountType == DiscountType.Fixed)
                {
                    // A fixed discount larger than the discounted gross is capped and written back
                    // into DocumentDiscountValue itself. For example, 500 off a gross of 300
                    // leaves both value and amount at 300. A zero or negative value, or a zero
                    // gross, takes the outer else branch and sets the amount to 0.
                    if (master.DocumentDiscountValue > grossBeforeDocumentDiscount)
                        master.DocumentDiscountValue = grossBeforeDocumentDiscount;
                    master.DocumentDiscountAmount = master.DocumentDiscountValue;
                }
                else
                {
                    // Any DiscountType other than Fixed is treated as a percentage, capped at 100
                    // and also written back. For example, 12.5 on a gross of 300 gives 37.5 before
                    // rounding.
                    if (master.DocumentDiscountValue > 100m) master.DocumentDiscountValue = 100m;
                    master.DocumentDiscountAmount = grossBeforeDocumentDiscount * master.DocumentDiscountValue / 100m;
                }

                master.DocumentDiscountAmount = Math.Round(master.DocumentDiscountAmount, amountDecimals, MidpointRounding.AwayFromZero);
            }
            else
            {
                master.DocumentDiscountAmount = 0m;
            }

            // TotalAmountAfterDiscount therefore equals TotalAmount minus both the line discounts
            // and the document discount.
            master.TotalDiscountAmount = master.TotalLineDiscount + master.DocumentDiscountAmount;
            master.TotalAmountAfterDiscount = master.TotalAmount - master.TotalDiscountAmount;

            // 3. Apportion the Invoice Discount proportionally across lines for dynamic stock / cost tracking
            decimal distributedDocDiscount = 0m;

            // Allocation example at 2 amount places: a discount of 10 over three lines of 100 each
            // gives 3.33 and 3.33 to the first two lines. The last line then takes 10 - 6.66 =
            // 3.34, so the allocations sum exactly to DocumentDiscountAmount.
            for (int i = 0; i < details.Count; i++)
            {
                TDetail line = details[i];

                // Calculate apportioned discount: (lineAmtAfterLineDisc / totalGrossAfterLineDisc) * docDiscountTotal
                if (master.DocumentDiscountAmount > 0 && grossBeforeDocumentDiscount > 0)
                {
                    if (i == details.Count - 1) // Force on last item to clear out rounding penny discrepancies
                    {
                        line.DocumentDiscountAllocated = master.DocumentDiscountAmount - distributedDocDiscount;
                    }
                    else
                    {
                        decimal lineRatio = line.LineAmountAfterDiscount / grossBeforeDocumentDiscount;
                        line.DocumentDiscountAllocated = Math.Round(master.DocumentDiscountAmount * lineRatio, amountDecimals, MidpointRounding.AwayFromZero);
                        distributedDocDiscount += line.DocumentDiscountAllocated;
                    }
                }
                else
                {
                    // Reset explicitly so that allocations from an earlier run do not survive once
                    // the document discount is removed.
                    line.DocumentDiscountAllocated = 0m;
                }

                // Absolute total line-level factual discount (line basic discount + allocated document discount)
                line.TotalDiscount = line.LineDiscount + line.DocumentDiscountAllocated;
                // AmountAfterDiscount includes this line's share of the document discount and is
                // the base for the tax calculation below.
                line.AmountAfterDiscount = line.LineAmount - line.TotalDiscount;

                // 4. Isolate Tax Slab details and layer GST structures
                decimal taxRate = line.SelectedTax?.Rate ?? 0m;
                // A line with no SelectedTax gets rate 0 and type None, which falls to the default
                // branch.
                TaxType calculationType = line.SelectedTax?.Type ?? TaxType.None;

                switch (calculationType)
                {
                    // Tax is taken out of the price: 118 at 18% gives taxable 118 / 1.18 = 100 and
                    // tax 18. Tax is computed as the difference, not as a separate product, so
                    // taxable plus tax equals AmountAfterDiscount exactly.
                    case TaxType.Inclusive:
                        // Extrapolate backwards: Amount / (1 + Rate/100)
                        line.LineTaxableAmount = Math.Round(line.AmountAfterDiscount / (1m + (taxRate / 100m)), amountDecimals, MidpointRounding.AwayFromZero);
                        line.LineTaxAmount = Math.Round(line.AmountAfterDiscount - line.LineTaxableAmount, amountDecimals, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;

                    // Taxable 100 at 18% gives tax 18 and LineAmountWithTax 118.
                    case TaxType.Exclusive:
                        // Direct layering on top
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = Math.Round(line.LineTaxableAmount * (taxRate / 100m), amountDecimals, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.LineTaxableAmount + line.LineTaxAmount;
                        break;

                    // Any other type, including None, carries no tax, and the taxable amount
                    // equals the discounted amount.
                    default:
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = 0m;
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;
                }

                // DiscRate is the net per-unit price after all discounts, excluding tax. For
                // example, taxable 100 over Qty 4 gives 25. A zero or negative quantity falls back
                // to Rate, which avoids dividing by zero.
                if (line is IItemLine itemLine)
                {
                    itemLine.DiscRate = itemLine.Qty > 0
                        ? Math.Round(line.LineTaxableAmount / itemLine.Qty, rateDecimals, MidpointRounding.AwayFromZero)
                        : itemLine.Rate;
                }
            }

            // 5. Aggregate summary parameters into master fields
            master.TotalTaxableAmount = details.Sum(l => l.LineTaxableAmount);
            // Master tax totals come from the already rounded line values. TotalAmountWithTax is
            // then rounded once more to amount places.
            master.TotalTaxAmount = details.Sum(l => l.LineTaxAmount);

            decimal grossTotalBeforeRounding = master.TotalTaxableAmount + master.TotalTaxAmount;
            master.TotalAmountWithTax = Math.Round(grossTotalBeforeRounding, amountDecimals, MidpointRounding.AwayFromZero);

            return master;
        }

        /// <summary>
        /// Rules are checked in a fixed order and the first match wins: EOM_PLUS_EOM of 'y' or 'Y',
        /// then a positive EOM_PLUS_DAYS, then EOM of 'y' or 'Y', then plain DAYS after the invoice
        /// date. A null term returns the invoice date unchanged. The end-of-month branches return
        /// midnight with Unspecified kind, dropping the invoice's time of day, while the DAYS
        /// fallback keeps it.
        /// </summary>
        public static DateTime CalculateDueDate(DateTime invoiceDate, PaymentTerm? term)
        {
            if (term == null)
                return invoiceDate;

            // ==========================================
            // ONLY GOTO END OF MONTH PLUS ANOTHER MONTH END
            // ==========================================
            if (char.ToUpper(term.EOM_PLUS_EOM) == 'Y')
            {
                // 1. Find the end of the current invoice month
                DateTime endOfCurrentMonth = EndOfMonth(invoiceDate);

                // 2. At the same time, move one day forward to find the next month 
                //    and find the end of that month as well
                return EndOfMonth(endOfCurrentMonth.AddDays(1));
            }

            // ==========================================
            // END OF MONTH CHECK + SPECIFIC SHIFT DAYS
            // ==========================================
            if (term.EOM_PLUS_DAYS > 0)
            {
                // Goes to month end first, then applies the offset. An invoice in a 30-day month
                // with 15 days lands on the 15th of the next month.
                return EndOfMonth(invoiceDate).AddDays(term.EOM_PLUS_DAYS);
            }

            // ==========================================
            // STRAIGHT END OF CURRENT INVOICE MONTH CHECK
            // ==========================================
            if (char.ToUpper(term.EOM) == 'Y')
            {
                return EndOfMonth(invoiceDate);
            }

            // ==========================================
            // STANDARD FALLBACK (DAYS AFTER INVOICE DATE)
            // ==========================================
            return invoiceDate.AddDays(term.DAYS);
        }

        // Helper method to calculate the absolute end of any given month
        private static DateTime EndOfMonth(DateTime date)
        {
            // DaysInMonth accounts for leap years, so February of a leap year ends on day 29.
            int daysInMonth = DateTime.DaysInMonth(date.Year, date.Month);
            return new DateTime(date.Year, date.Month, daysInMonth);
        }


        /// <summary>
        /// Same pipeline as the method above, but restricted to lines that are all IItemLine. It
        /// differs in two places. Non-final document discount shares are rounded to 4 places
        /// whatever the amount setting is. The rounding difference of the final total is recorded
        /// in RoundOffAmount.
        /// </summary>
        private static TMaster CalculateItemBasedTransactionTotalsNotUsing<TMaster, TDetail>(
           TMaster master,
           Preference preference)
           where TMaster : class, ITransactionMaster<TDetail>
           where TDetail : class, IItemLine
        {
            if (master == null) return null;

            List<TDetail> details = master.Details;
            if (details == null || details.Count == 0) return master;

            int qtyDecimals = Math.Clamp(preference.QtyDecimalPlaces, 0, 4);
            int rateDecimals = Math.Clamp(preference.RateDecimalPlaces, 2, 4);
            int amountDecimals = Math.Clamp(preference.AmountDecimalPlaces, 2, 4);

            decimal grossBeforeDocumentDiscount = 0m;

            // 1. Recalculate raw line amounts and line discounts
            foreach (TDetail line in details)
            {
                // Every line here is item-priced, so no supplied LineAmount is kept.
                line.Qty = Math.Round(line.Qty, qtyDecimals, MidpointRounding.AwayFromZero);
                line.Rate = Math.Round(line.Rate, rateDecimals, MidpointRounding.AwayFromZero);
                line.LineAmount = Math.Round(line.Qty * line.Rate, amountDecimals, MidpointRounding.AwayFromZero);

                if (line.LineDiscount < 0) line.LineDiscount = 0;
                if (line.LineDiscount > line.LineAmount) line.LineDiscount = line.LineAmount;

                line.LineDiscount = Math.Round(line.LineDiscount, amountDecimals, MidpointRounding.AwayFromZero);
                line.LineAmountAfterDiscount = line.LineAmount - line.LineDiscount;

                grossBeforeDocumentDiscount += line.LineAmountAfterDiscount;
            }

            master.TotalAmount = details.Sum(x => x.LineAmount);
            master.TotalLineDiscount = details.Sum(x => x.LineDiscount);

            // 2. Calculate the exact rupee value of the Invoice-Level Discount
            if (master.DocumentDiscountValue > 0 && grossBeforeDocumentDiscount > 0)
            {
                // Check if it is flat value or percentage
                if (master.DocumentDiscountType == DiscountType.Fixed)
                {
                    if (master.DocumentDiscountValue > grossBeforeDocumentDiscount)
                        master.DocumentDiscountValue = grossBeforeDocumentDiscount;
                    master.DocumentDiscountAmount = master.DocumentDiscountValue;
                }
                else
                {
                    if (master.DocumentDiscountValue > 100m) master.DocumentDiscountValue = 100m;
                    master.DocumentDiscountAmount = grossBeforeDocumentDiscount * master.DocumentDiscountValue / 100m;
                }

                master.DocumentDiscountAmount = Math.Round(master.DocumentDiscountAmount, amountDecimals, MidpointRounding.AwayFromZero);
            }
            else
            {
                master.DocumentDiscountAmount = 0m;
            }

            master.TotalDiscountAmount = master.TotalLineDiscount + master.DocumentDiscountAmount;
            master.TotalAmountAfterDiscount = master.TotalAmount - master.TotalDiscountAmount;

            // 3. Apportion the Invoice Discount proportionally across lines for dynamic stock / cost tracking
            decimal distributedDocDiscount = 0m;

            for (int i = 0; i < details.Count; i++)
            {
                TDetail line = details[i];

                // Calculate apportioned discount: (lineAmtAfterLineDisc / totalGrossAfterLineDisc) * docDiscountTotal
                if (master.DocumentDiscountAmount > 0 && grossBeforeDocumentDiscount > 0)
                {
                    if (i == details.Count - 1) // Force on last item to clear out rounding penny discrepancies
                    {
                        line.DocumentDiscountAllocated = master.DocumentDiscountAmount - distributedDocDiscount;
                    }
                    else
                    {
                        decimal lineRatio = line.LineAmountAfterDiscount / grossBeforeDocumentDiscount;
                        // With 4-place shares, a discount of 10 over three equal lines gives
                        // 3.3333, 3.3333 and a last share of 3.3334. Line amounts after discount
                        // can therefore carry more places than the amount setting.
                        line.DocumentDiscountAllocated = Math.Round(master.DocumentDiscountAmount * lineRatio, 4, MidpointRounding.AwayFromZero);
                        distributedDocDiscount += line.DocumentDiscountAllocated;
                    }
                }
                else
                {
                    line.DocumentDiscountAllocated = 0m;
                }

                // Absolute total line-level factual discount (line basic discount + allocated document discount)
                line.TotalDiscount = line.LineDiscount + line.DocumentDiscountAllocated;
                line.AmountAfterDiscount = line.LineAmount - line.TotalDiscount;

                // 4. Isolate Tax Slab details and layer GST structures
                decimal taxRate = line.SelectedTax?.Rate ?? 0m;
                TaxType calculationType = line.SelectedTax?.Type ?? TaxType.None;

                switch (calculationType)
                {
                    case TaxType.Inclusive:
                        // Extrapolate backwards: Amount / (1 + Rate/100)
                        line.LineTaxableAmount = Math.Round(line.AmountAfterDiscount / (1m + (taxRate / 100m)), amountDecimals, MidpointRounding.AwayFromZero);
                        line.LineTaxAmount = Math.Round(line.AmountAfterDiscount - line.LineTaxableAmount, amountDecimals, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;

                    case TaxType.Exclusive:
                        // Direct layering on top
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = Math.Round(line.LineTaxableAmount * (taxRate / 100m), amountDecimals, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.LineTaxableAmount + line.LineTaxAmount;
                        break;

                    default:
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = 0m;
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;
                }
                // Uses the same fallback to Rate when quantity is not positive.
                line.DiscRate = line.Qty > 0
                    ? Math.Round(line.LineTaxableAmount / line.Qty, rateDecimals, MidpointRounding.AwayFromZero)
                    : line.Rate;
            }

            // 5. Aggregate summary parameters into master fields
            master.TotalTaxableAmount = details.Sum(l => l.LineTaxableAmount);
            master.TotalTaxAmount = details.Sum(l => l.LineTaxAmount);

            decimal grossTotalBeforeRounding = master.TotalTaxableAmount + master.TotalTaxAmount;
            decimal roundedNetPayable = Math.Round(grossTotalBeforeRounding, amountDecimals, MidpointRounding.AwayFromZero);

            // RoundOffAmount is the rounded payable minus the unrounded sum, so TotalTaxableAmount
            // plus TotalTaxAmount plus RoundOffAmount equals TotalAmountWithTax.
            master.RoundOffAmount = roundedNetPayable - grossTotalBeforeRounding;
            master.TotalAmountWithTax = roundedNetPayable;

            return master;
        }
    }
}
