/*
 * One user entry, id and name, in a counter's user list.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterPinUser
    {
        public int UserId { get; set; }
        public string Name { get; set; }
    }
}
