/*
 * Describes an item subcategory with names, a description and an active flag; CatId is nullable,
 * so a subcategory may have no parent category.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemSubCategory
    {
        public int? CatId { get; set; }
        public string? Description { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
    }
}
