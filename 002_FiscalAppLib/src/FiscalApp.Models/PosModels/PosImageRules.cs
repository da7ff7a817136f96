namespace FiscalApp.Models.PosModels
{
    /// <summary>
    /// This class holds only a static list and no instance state.
    /// </summary>
    public class PosImageRules
    {
        // The picture types a menu accepts: JPG, PNG or WebP
        public static readonly string[] ContentTypes = { "image/jpeg", "image/png", "image/webp" };
    }
}
