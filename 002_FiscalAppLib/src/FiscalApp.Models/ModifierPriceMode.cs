/*
 * Chooses between Flat and Custom pricing for modifiers, stored as 1 and 2.
 */
namespace FiscalApp.Models
{
    public enum ModifierPriceMode
    {
        Flat = 1,
        Custom = 2,
    }
}
