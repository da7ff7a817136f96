/*
 * Everything a till loads to draw its screen: terminal, branch, settings, a menu for each mode,
 * tenders, discounts, modifier groups, reasons, cash movement accounts and any open shift. Its
 * lists have no initialiser, so each is null until it is set.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosTerminalScreen
    {
        public string BranchName { get; set; }
        public List<PosAccountOption> CashMovementAccounts { get; set; }
        public PosScreenMenu? DeliveryMenu { get; set; }
        public List<PosDiscount> Discounts { get; set; }
        public List<ModifierGroup> ModifierGroups { get; set; }
        public PosShift? OpenShift { get; set; }
        public PosScreenMenu? QsMenu { get; set; }
        public List<PosReason> Reasons { get; set; }
        public PosSetting Settings { get; set; }
        public List<PosTender> Tenders { get; set; }
        public PosTerminal Terminal { get; set; }
        public PosScreenMenu? TsMenu { get; set; }
    }
}
