/*
 * Pairs an account id with its name, offered as a choice.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAccountOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
