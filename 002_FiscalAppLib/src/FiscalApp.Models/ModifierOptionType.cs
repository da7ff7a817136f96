/*
 * Tells whether a modifier option is an item or a note.
 */
namespace FiscalApp.Models
{
    public enum ModifierOptionType
    {
        Item = 1,
        Note = 2,
    }
}
