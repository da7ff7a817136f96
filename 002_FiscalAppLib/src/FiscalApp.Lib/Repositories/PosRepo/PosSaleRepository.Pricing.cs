namespace FiscalApp.Lib.Repositories.PosRepo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.SalesModels;

/// <summary>
/// Turning a <see cref="PosOrder"/> into a sales invoice: the order's lines are priced
/// from the terminal's menu, then carried onto one invoice for the whole order.
/// </summary>
public partial class PosSaleRepository : ItemTransactionRepoBase, IPosSaleRepository
{
    // Item types as stored on the item.
    private const int PortionedItemTypeId = 5;
    private const int ComboItemTypeId = 6;

    private static List<PricedLine> PriceOrder(
        PosOrder order,
        PosScreenMenu menu,
        List<ModifierGroup> modifierGroups,
        Dictionary<int, ItemFacts> items)
    {
        // An empty or missing line list is rejected before anything is priced.
        if (order.Lines == null || !order.Lines.Any()) throw new InvalidOperationException("The order has no items.");

        // An item placed on several buttons keeps only its first button, so that button's
        // variants, combo groups and modifier groups are the ones used; grouping first keeps
        // ToDictionary from throwing on a repeated item.
        var buttons = menu.Categories.SelectMany(c => c.Buttons)
            .GroupBy(b => b.ItemId)
            .ToDictionary(g => g.Key, g => g.First());

        var mains = new List<PricedLine>();
        var byKey = new Dictionary<string, PricedLine>();

        // Mains first, so children can find their parent.
        foreach (var line in order.Lines.Where(l => l.ParentLineKey == null))
        {
            // A line without a parent must be a main; a parentless modifier or note is refused.
            if (line.LineKind != PosLineKind.Main) throw new InvalidOperationException("A modifier or note must belong to an item.");
            if (line.Qty <= 0) throw new InvalidOperationException("Every quantity must be more than zero.");
            if (line.ItemId is not { } itemId || !buttons.TryGetValue(itemId, out var button))
                throw new InvalidOperationException("One of the items is not on this terminal's menu.");

            // Items must hold every item on the order, including combo choices and modifier items;
            // a missing one throws KeyNotFoundException.
            var fact = items[itemId];

            var main = new PricedLine
            {
                Line = line,
                ItemTypeId = fact.TypeId,
                TaxId = fact.DefSalesTaxId ?? 0,
                TotalQty = line.Qty,
            };

            // The button carries the offer for every kind of item - its variants
            // are the portions, the units or the prices it is sold at.
            PosScreenVariant variant;
            switch (fact.TypeId)
            {
                case PortionedItemTypeId:
                    // This item is sold by its portions, so the line names one.
                    variant = button.Variants.FirstOrDefault(v => v.PortionId == line.PortionId)
                              ?? throw new InvalidOperationException(
                                  $"Choose a portion of {fact.ItemName} that this menu sells.");
                    // The line takes the item's base unit.
                    line.UnitId = fact.BaseUnitId;
                    // Pack is set only for unit-based items, so portioned and combo lines keep its
                    // default.
                    main.UnitId = fact.BaseUnitId;
                    main.Description = button.Variants.Count > 1
                        ? $"{fact.ItemName} - {variant.Name}"
                        : fact.ItemName;
                    break;

                // Variants[0] throws if the combo's button has no variant.
                case ComboItemTypeId:
                {
                    // A combo is sold as a whole at its first variant's price, in the
                    // item's base unit. Its chosen contents come in below as component
                    // lines, each at a zero price.
                    variant = button.Variants[0];
                    // Any portion sent with a combo or unit-based line is dropped, so it cannot
                    // reach the invoice.
                    line.PortionId = null;
                    line.UnitId = fact.BaseUnitId;
                    main.UnitId = fact.BaseUnitId;
                    main.Description = fact.ItemName;
                    break;
                }

                default:
                    variant = button.Variants.FirstOrDefault(v => v.UnitId == line.UnitId)
                              ?? throw new InvalidOperationException(
                                  $"Choose a unit of {fact.ItemName} that this menu sells.");
                    line.PortionId = null;
                    main.UnitId = variant.UnitId;
                    main.Pack = variant.Pack;
                    main.Description = button.Variants.Count > 1
                        ? $"{fact.ItemName} ({variant.Name})"
                        : fact.ItemName;
                    break;
            }

            // The price always comes from the menu, replacing whatever price came with the line.
            line.Price = variant.Price;
            mains.Add(main);
            byKey[line.LineKey] = main;

            var kids = order.Lines.Where(c => c.ParentLineKey == line.LineKey).ToList();

            foreach (var child in kids)
            {
                if (child.Qty <= 0) throw new InvalidOperationException("Every quantity must be more than zero.");

                // The invoice quantity is per main times the main's quantity: 2 burgers with 1
                // extra cheese each post 2 cheese.
                var childLine = new PricedLine { Line = child, Parent = main, TotalQty = child.Qty * line.Qty };

                switch (child.LineKind)
                {
                    case PosLineKind.Component:
                        // Components are accepted only under a combo.
                        if (fact.TypeId != ComboItemTypeId)
                            throw new InvalidOperationException("Only a combo has components.");

                        // The combo price is raised later by looking up the same option with
                        // First, which cannot fail because every component line passed this
                        // lookup.
                        var comboOption = button.ComboGroups
                            .SelectMany(g => g.Options)
                            .FirstOrDefault(o => o.Id == child.ComboOptionId)
                            ?? throw new InvalidOperationException($"A choice of {fact.ItemName} is not part of this combo.");

                        var choice = items[comboOption.ItemId];
                        // The option names the component's item, portion and unit.
                        child.ItemId = comboOption.ItemId;
                        child.PortionId = comboOption.PortionId;
                        // An option without its own unit takes the component item's base unit.
                        child.UnitId = comboOption.UnitId ?? choice.BaseUnitId;
                        child.Price = 0m;

                        childLine.ItemTypeId = choice.TypeId;
                        childLine.TaxId = choice.DefSalesTaxId ?? 0;
                        childLine.UnitId = child.UnitId!.Value;
                        childLine.Description = $"- {comboOption.DisplayText}";
                        break;

                    case PosLineKind.Modifier or PosLineKind.Note:
                        // A modifier line, or a note with an option, names one of the
                        // parent's groups; a note without one is free text - never
                        // priced, never posted.
                        if (child.LineKind == PosLineKind.Modifier || child.ModifierOptionId is > 0)
                        {
                            // Only the groups of the chosen variant are searched, so an option
                            // from another variant's group is rejected.
                            var option = modifierGroups
                                .Where(g => variant.ModifierGroupIds.Contains(g.Id))
                                .SelectMany(g => g.Options)
                                .FirstOrDefault(o => o.Id == child.ModifierOptionId)
                                ?? throw new InvalidOperationException($"A modifier chosen for {fact.ItemName} is not offered with it.");

                            // Breaking here leaves the switch: the child is still added to the
                            // main's Children, but without an item or unit, and InvoiceLines never
                            // posts it.
                            if (option.OptionType == ModifierOptionType.Note)
                            {
                                // A preset kitchen note: no item and no price.
                                child.LineKind = PosLineKind.Note;
                                child.ItemId = null;
                                child.PortionId = null;
                                child.UnitId = null;
                                child.Price = 0m;
                                child.NoteText = option.NoteText;   // exactly what was preset
                                break;
                            }

                            // A non-note option needs a menu item; a null one throws here.
                            var optionFact = items[option.MenuItemId!.Value];

                            // A note line whose option is not a note is priced and posted as a
                            // modifier.
                            child.LineKind = PosLineKind.Modifier;
                            child.ItemId = option.MenuItemId;
                            child.PortionId = option.PortionId;
                            child.UnitId = optionFact.BaseUnitId;
                            // EffectivePrice is per unit; the invoice multiplies it by the total
                            // quantity.
                            child.Price = option.EffectivePrice;

                            childLine.ItemTypeId = optionFact.TypeId;
                            childLine.TaxId = optionFact.DefSalesTaxId ?? 0;
                            childLine.UnitId = optionFact.BaseUnitId;
                            childLine.Description = $"+ {option.DisplayText}";
                            childLine.ReplacesIngredientItemId = option.ReplacesIngredientItemId;
                        }
                        else
                        {
                            child.ItemId = null;
                            child.PortionId = null;
                            child.UnitId = null;
                            child.Price = 0m;
                            // A free note is trimmed, rejected when blank, and cut to 200
                            // characters.
                            child.NoteText = (child.NoteText ?? "").Trim();
                            if (child.NoteText.Length == 0) throw new InvalidOperationException("A note cannot be empty.");
                            if (child.NoteText.Length > 200) child.NoteText = child.NoteText[..200];
                        }
                        break;

                    default:
                        throw new InvalidOperationException("Unknown line type.");
                }

                main.Children.Add(childLine);
                byKey[child.LineKey] = childLine;
            }

            // Every modifier group of the chosen variant gets at least its minimum
            // of choices, and a group cannot be overfilled.
            foreach (var groupId in variant.ModifierGroupIds)
            {
                var group = modifierGroups.FirstOrDefault(g => g.Id == groupId);
                // A group that is not among the loaded modifier groups is not enforced.
                if (group is null) continue;

                var optionIds = group.Options.Select(o => o.Id).ToHashSet();
                // Counts each line's own quantity, not its total, so the limits apply per single
                // main; preset-note lines with an option of this group count too.
                var chosen = (decimal)kids
                    .Where(c => c.ModifierOptionId is { } oid && optionIds.Contains(oid))
                    .Sum(c => c.Qty);

                if (chosen < group.MinSelect)
                    throw new InvalidOperationException($"{fact.ItemName}: choose at least {group.MinSelect} from {group.Name}.");
                // A MaxSelect of zero means the group has no upper limit.
                if (group.MaxSelect > 0 && chosen > group.MaxSelect)
                    throw new InvalidOperationException($"{fact.ItemName}: choose at most {group.MaxSelect} from {group.Name}.");
            }

            // A combo's choices have to make the combo whole.
            if (fact.TypeId == ComboItemTypeId)
            {
                foreach (var group in button.ComboGroups)
                {
                    var optionIds = group.Options.Select(o => o.Id).ToHashSet();
                    var chosen = kids
                        .Where(c => c.ComboOptionId is { } oid && optionIds.Contains(oid))
                        .ToList();

                    var count = (decimal)chosen.Sum(c => c.Qty);

                    if (count < group.MinSelect)
                        throw new InvalidOperationException($"{fact.ItemName}: choose {group.MinSelect} from {group.Name}.");
                    if (group.MaxSelect > 0 && count > group.MaxSelect)
                        throw new InvalidOperationException($"{fact.ItemName}: choose at most {group.MaxSelect} from {group.Name}.");
                    // AllowRepeat is checked per line only, by its quantity above one.
                    if (!group.AllowRepeat && chosen.Any(c => c.Qty > 1))
                        throw new InvalidOperationException($"{fact.ItemName}: each choice of {group.Name} can be picked once.");
                }

                // The combo's price is its own price plus the extra price of each
                // chosen component; the component lines themselves stay at zero.
                line.Price += kids
                    .Where(c => c.LineKind == PosLineKind.Component)
                    .Sum(c => button.ComboGroups
                        .SelectMany(g => g.Options)
                        .First(o => o.Id == c.ComboOptionId).ExtraPrice * c.Qty);
            }
        }

        // Runs after every main has been priced, because byKey is only complete then; a child
        // whose parent key is not among the lines fails here.
        if (order.Lines.FirstOrDefault(l => l.ParentLineKey != null && !byKey.ContainsKey(l.ParentLineKey)) is { } orphan)
            throw new InvalidOperationException("A modifier or note lost its item. Remove it and add it again.");

        return mains;
    }

    /// <summary>
    /// Priced main line, plus its modifier and component lines, as they appear on the invoice:
    /// main first, then its children. Notes are not billable, so they are skipped.
    /// </summary>
    private static IEnumerable<PricedLine> InvoiceLines(List<PricedLine> mains)
    {
        // Lazily evaluated; both callers walk the same PricedLine objects in the same order, main
        // then its children.
        foreach (var main in mains)
        {
            yield return main;

            foreach (var child in main.Children.Where(c =>
                     c.Line.LineKind is PosLineKind.Modifier or PosLineKind.Component))
            {
                yield return child;
            }
        }
    }

    private async Task<InvoiceMaster> BuildInvoiceAsync(
        System.Data.IDbConnection cn,
        System.Data.IDbTransaction? transaction,
        DeviceTerminal device,
        PosOrder order,
        List<PricedLine> mains,
        PosSetting setting,
        Preference preference,
        int userId,
        IReadOnlyList<PosDiscount>? presets = null,
        List<decimal>? amountsOut = null,
        Dictionary<int, ItemFacts>? items = null)
    {
        // The tenant's base currency, or else the company's.
        var currencyId = await cn.ExecuteScalarAsync<int?>(
            "SELECT `CurrencyId` FROM `TblTenantCurrency` WHERE `IsBaseCurrency` = 1 LIMIT 1;",
            transaction: transaction)
            ?? await cn.ExecuteScalarAsync<int?>(
                "SELECT `BaseCurrencyId` FROM `TblTenantCompany` LIMIT 1;", transaction: transaction)
            ?? throw new InvalidOperationException("The base currency is not set up.");

        // One invoice for the whole order, whoever added which item.
        var invoice = new InvoiceMaster
        {
            VchTypeId = device.VchTypeId,
            VchDateTime = DateTime.Now,
            BranchId = device.BranchId,
            WarehouseId = device.WarehouseId,
            CustomerId = order.CustomerId ?? setting.WalkInCustomerId ?? 0,
            InvoiceMode = InvoiceMode.POS,
            Status = InvoiceStatus.Completed,
            PaymentStatus = PaymentStatus.Paid,
            CurrencyId = currencyId,
            ExchangeRate = 1m,
            UserIdAdd = userId,
            PosTerminalId = device.TerminalId,
            Details = new List<InvoiceDetail>(),
        };

        // Without a chosen customer or a walk-in customer the id is zero and the sale is refused.
        if (invoice.CustomerId <= 0)
            throw new InvalidOperationException("Set the walk-in customer in POS Settings, or choose a customer.");

        foreach (var pl in InvoiceLines(mains))
        {
            // Every line yielded here has an item: mains were matched to a menu button, components
            // took their option's item, and modifiers took a required menu item.
            var detail = new InvoiceDetail
            {
                ItemId = pl.Line.ItemId!.Value,
                Description = pl.Description,
                UnitId = pl.UnitId,
                WarehouseId = device.WarehouseId,
                TaxId = pl.TaxId,
                Qty = pl.TotalQty,                       // a child's qty times its main's
                Rate = pl.Line.Price,                    // a modifier's extra price rides on its option line
                PortionId = pl.Line.PortionId,
                // Which kind of line this is, so a component or a modifier can be
                // recognised on the saved invoice.
                LineKind = (int)pl.Line.LineKind,
                ModifierOptionId = pl.Line.ModifierOptionId,
                ComboOptionId = pl.Line.ComboOptionId,
            };

            // Every line needs a sales tax that still exists.
            if (detail.TaxId <= 0)
                throw new InvalidOperationException($"{pl.Description.TrimStart('+', '-', ' ')} has no sales tax set.");

            // The tax template is fetched per line, one at a time, and a deleted tax stops the
            // sale.
            detail.SelectedTax = await GetTransactionItemTaxTemplateAsync(detail.TaxId) ??
                                 throw new InvalidOperationException(
                                     $"The sales tax of {pl.Description.TrimStart('+', '-', ' ')} no longer exists.");

            invoice.Details.Add(detail);
        }

        // The cashier's preset discounts reduce the invoice; the amounts they come to
        // are handed back to the caller.
        if (presets is { Count: > 0 })
        {
            // Presets run after all details exist and before the totals, so the totals see the
            // discounted lines; items defaults to empty when not given.
            var amounts = ApplyPresets(invoice, InvoiceLines(mains).ToList(), presets, items ?? new Dictionary<int, ItemFacts>(), preference);
            amountsOut?.AddRange(amounts);
        }

        // Totals from the lines.
        CalculateTotals(invoice, preference);

        // Cash rounding: the gross is rounded to the terminal's step and the difference
        // is kept as the round-off.
        invoice.RoundOffAmount = 0m;
        // Rounding is skipped when it is off, when the step is not positive, or under e-invoice
        // regime 2.
        if (setting.EnableCashRounding && setting.CashRoundingStep > 0m && preference.EInvoiceRegime != 2)
        {
            var gross = invoice.TotalTaxableAmount + invoice.TotalTaxAmount;
            // Gross 12.37 with step 0.05 gives 247.4, which becomes 247 and then 12.35, a
            // round-off of -0.02; 12.375 is a midpoint and goes up to 12.40.
            var rounded = Math.Round(gross / setting.CashRoundingStep, 0, MidpointRounding.AwayFromZero) * setting.CashRoundingStep;
            // The round-off is stored to four decimal places.
            invoice.RoundOffAmount = Math.Round(rounded - gross, 4);
            // This overwrites the total that CalculateTotals set, so rounding must come after it.
            invoice.TotalAmountWithTax = rounded;
        }

        return invoice;
    }
}
