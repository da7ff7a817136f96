/*
 * A saved description text with its use count, last-use time, adding user id and creation time.
 */
namespace FiscalApp.Models.CommonModels
{
    public class SavedDescription
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public int UseCount { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public int? UserIdAdd { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
