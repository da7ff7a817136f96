/*
 * Pairs a locked flag with an optional name, which may be null.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosLockResult
    {
        public bool Locked { get; set; }
        public string? LockedByName { get; set; }
    }
}
