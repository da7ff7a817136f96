using FiscalApp.Models;
using FiscalApp.Models.AssetModels;

namespace FiscalApp.Lib.Helpers
{
    /// <summary>
    /// Straight-line depreciation schedule, cent-exact.
    /// Monthly = cost - residual spread over the useful life, rounded to the cent;
    /// the exact remainder lands on the final line. Under
    /// FirstOfMonthAfterService the clock starts the following month with no
    /// prorated time; under ProratedByDay a partly used first month adds a
    /// prorated first line.
    /// </summary>
    public static class AssetDepreciationEngine
    {
        public static List<AssetDepreciationLine> BuildSchedule(FixedAsset asset)
        {
            var lines = new List<AssetDepreciationLine>();
            var months = asset.UsefulLifeMonths;
            // Rounded first so the final remainder line makes the schedule sum to exactly this
            // cent amount.
            var total = Math.Round(asset.Cost - asset.ResidualValue, 2);

            // Returns an empty schedule for a non-positive life or when the residual is at least
            // the cost.
            if (months <= 0 || total <= 0) return lines;

            var anchor = asset.InServiceDate.Date;
            var firstMonthStart = new DateTime(anchor.Year, anchor.Month, 1);

            // With an opening accumulated depreciation the schedule restarts the
            // month after the opening date; the months already passed since the
            // clock start are taken as depreciated and the rest of the amount is
            // spread over the remaining life.
            if (asset.OpeningAsOfDate is { } commissionedOn && asset.OpeningAccumDep > 0)
            {
                var cDate = commissionedOn.Date;
                var commissionStart = new DateTime(cDate.Year, cDate.Month, 1).AddMonths(1);
                var clockStart = asset.FirstMonthRule == AssetFirstMonthRule.FirstOfMonthAfterService
                    ? firstMonthStart.AddMonths(1)
                    : firstMonthStart;
                // Clamped at zero. For example, service in March under FirstOfMonthAfterService
                // starts the clock in April, and an opening date in December restarts in January,
                // so 9 months have passed.
                var passedMonths = Math.Max(0, (commissionStart.Year - clockStart.Year) * 12 + commissionStart.Month - clockStart.Month);
                var remainMonths = months - passedMonths;
                var opening = Math.Round(asset.OpeningAccumDep, 2);
                var remaining = total - opening;
                if (remainMonths <= 0 || remaining <= 0) return lines;

                // The opening amount seeds the accumulated value, so Accumulated and BookValue
                // include it. This branch never adds a prorated first line.
                return EqualMonths(asset, commissionStart, remainMonths, remaining,
                    Math.Round(remaining / remainMonths, 2), opening, lines, null);
            }

            var monthly = Math.Round(total / months, 2);

            switch (asset.FirstMonthRule)
            {
                case AssetFirstMonthRule.LumpInYearEnd:
                    EqualMonths(asset, firstMonthStart, months, total, monthly, 0, lines, null);
                    break;

                case AssetFirstMonthRule.FirstOfMonthAfterService:
                    EqualMonths(asset, firstMonthStart.AddMonths(1), months, total, monthly, 0, lines, null);
                    break;

                default: // ProratedByDay — service day counts, so an asset put in on July 15 gets 17/31 of a month
                    var daysInMonth = DateTime.DaysInMonth(anchor.Year, anchor.Month);
                    var inUseDays = daysInMonth - anchor.Day + 1;

                    // Service on day 1 uses the whole month, so no extra partial line is added.
                    if (inUseDays == daysInMonth)
                    {
                        EqualMonths(asset, firstMonthStart, months, total, monthly, 0, lines, null);
                    }
                    else
                    {
                        // Uses the unrounded monthly amount, so 1200 over 12 months from July 15
                        // gives 100 * 17/31 = 54.84.
                        var firstAmount = Math.Round((total / months) * inUseDays / daysInMonth, 2);
                        // Produces months + 1 lines. In the example the lines are 54.84, then 11
                        // lines of 100, then 1200 - 54.84 - 1100 = 45.16 on the final line.
                        EqualMonths(asset, firstMonthStart, months + 1, total, monthly, 0, lines, (firstAmount, anchor));
                    }
                    break;
            }

            return lines;
        }

        private static List<AssetDepreciationLine> EqualMonths(FixedAsset asset, DateTime startMonth, int months,
            decimal amount, decimal monthly, decimal accumulated, List<AssetDepreciationLine> lines,
            (decimal Amount, DateTime PeriodStart)? firstPartial)
        {
            decimal consumed = 0;

            for (var i = 0; i < months; i++)
            {
                var period = startMonth.AddMonths(i);
                var periodEnd = period.AddMonths(1).AddDays(-1);
                var isLast = i == months - 1;

                decimal lineAmount;
                var lineStart = period;

                switch (i)
                {
                    case 0 when firstPartial.HasValue:
                        lineAmount = firstPartial.Value.Amount;
                        lineStart = firstPartial.Value.PeriodStart;
                        break;
                    default:
                        // For example, 1000 over 3 months gives 333.33, 333.33 and 333.34.
                        lineAmount = isLast ? amount - consumed : monthly; // exact remainder on final line
                        break;
                }

                // When the rounded monthly amount overshoots, the final remainder can go negative.
                // Here it is floored at zero.
                if (lineAmount < 0) lineAmount = 0;
                consumed += lineAmount;
                accumulated += lineAmount;

                // LineNo continues after any lines already in the list, such as the lines kept by
                // RebuildFrom. BookValue is cost minus accumulated, so it reaches the residual
                // value once the full amount is depreciated.
                lines.Add(new AssetDepreciationLine
                {
                    AssetId = asset.Id,
                    LineNo = lines.Count + 1,
                    PeriodStart = lineStart,
                    PeriodEnd = periodEnd,
                    Amount = lineAmount,
                    Accumulated = accumulated,
                    BookValue = asset.Cost - accumulated
                });
            }

            return lines;
        }

        /// <summary>
        /// Regenerates a schedule over all lines sorted by period: lines
        /// before <paramref name="fromMonth"/> (first day of a month) are kept as-is,
        /// lines from that month on are replaced by an equal spread of the
        /// remaining amount. <paramref name="extraMonths"/> changes the number of
        /// replaced months; <paramref name="accumulatedBefore"/> is added to the
        /// kept lines' sum when working out the remaining amount.
        /// </summary>
        public static List<AssetDepreciationLine> RebuildFrom(FixedAsset asset, List<AssetDepreciationLine> current,
            DateTime fromMonth, int extraMonths, decimal accumulatedBefore)
        {
            var lines = current.OrderBy(l => l.PeriodStart).ToList();
            // Lines are compared by their month, so a prorated first line that starts mid-month
            // still falls in its month.
            var kept = lines.Where(l => MonthOf(l.PeriodStart) < fromMonth).ToList();
            var replaced = lines.Where(l => MonthOf(l.PeriodStart) >= fromMonth).ToList();

            // Replacement starts at the first replaced month. With no replaced lines, the schedule
            // continues from fromMonth.
            var months = (replaced.Count > 0 ? MonthOf(replaced[0].PeriodStart) : fromMonth);
            // A negative extraMonths shortens the schedule. A count of zero or less leaves only
            // the kept lines.
            var count = replaced.Count + extraMonths;
            // Kept Amounts never include an opening balance, so it has to come in through
            // accumulatedBefore.
            var accumulated = Math.Round(accumulatedBefore + kept.Sum(l => l.Amount), 2);
            var remaining = Math.Round(asset.Cost - asset.ResidualValue - accumulated, 2);

            var result = new List<AssetDepreciationLine>(kept);
            if (count <= 0 || remaining <= 0) return result;

            EqualMonths(asset, months, count, remaining, Math.Round(remaining / count, 2), accumulated, result, null);
            return result;
        }

        public static DateTime MonthOf(DateTime periodStart) => new(periodStart.Year, periodStart.Month, 1);

        /// <summary>
        /// Replays a sequence of adjustments into a schedule: the original
        /// schedule is built first, then each non-correction adjustment adds its
        /// depreciation adjustment to the accumulated balance and rebuilds the
        /// schedule from its effective month with the new values.
        /// </summary>
        public static List<AssetDepreciationLine> Replay(FixedAsset asset, IReadOnlyList<AssetAdjustment> adjustments)
        {
            // Values as of each stage boundary: [0] = original, [i] = after adjustment i.
            var values = new List<(decimal Cost, decimal Residual, int Life)>
            {
                // Stage 0 uses the first adjustment's old values. The asset's own values are used
                // only when there are no adjustments.
                adjustments.Any()
                    ? (adjustments[0].OldCost, adjustments[0].OldResidual, adjustments[0].OldLifeMonths)
                    : (asset.Cost, asset.ResidualValue, asset.UsefulLifeMonths)
            };
            values.AddRange(adjustments.Select(a => (a.NewCost, a.NewResidual, a.NewLifeMonths)));

            // Correction adjustments never redo the schedule: their value diffs
            // are folded back into every stage up to and including their own
            // starting values.
            for (var i = 0; i < adjustments.Count; i++)
            {
                var adj = adjustments[i];
                if (adj.Mode != AssetCorrectionMode.Adjust) continue;

                var dCost = adj.NewCost - adj.OldCost;
                var dResidual = adj.NewResidual - adj.OldResidual;

                // Only cost and residual are folded in, not life. For example, a correction from
                // 1000 to 1100 at index 0 makes the original schedule use 1100.
                for (var k = 0; k <= i; k++)
                    values[k] = (values[k].Cost + dCost, values[k].Residual + dResidual, values[k].Life);
            }

            var lines = BuildSchedule(WithValues(asset, values[0]));
            var accumBefore = asset.OpeningAccumDep;

            for (var i = 0; i < adjustments.Count; i++)
            {
                var adj = adjustments[i];
                if (adj.Mode == AssetCorrectionMode.Adjust) continue; // data-only, schedule untouched

                // Cumulative, so each rebuild counts every earlier depreciation adjustment.
                accumBefore += adj.DepAdjustment;
                // The life change between stages extends or shortens the replaced span. For
                // example, a change from 60 to 72 months adds 12 lines.
                lines = RebuildFrom(WithValues(asset, values[i + 1]), lines,
                    adj.EffectiveMonth, values[i + 1].Life - values[i].Life, accumBefore);
            }

            return lines;
        }

        /// <summary>
        /// Builds a new instance carrying only these members, so the caller's asset is left
        /// unchanged.
        /// </summary>
        public static FixedAsset WithValues(FixedAsset a, (decimal Cost, decimal Residual, int Life) v) =>
            new()
            {
                Id = a.Id, InServiceDate = a.InServiceDate, FirstMonthRule = a.FirstMonthRule,
                OpeningAccumDep = a.OpeningAccumDep, OpeningAsOfDate = a.OpeningAsOfDate,
                Cost = v.Cost, ResidualValue = v.Residual, UsefulLifeMonths = v.Life
            };
    }
}
