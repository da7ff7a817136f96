/*
 * Declares an empty admin model class with no members.
 */
namespace FiscalApp.Models.AdminModels
{
    public class Entities
    {

    }
}
