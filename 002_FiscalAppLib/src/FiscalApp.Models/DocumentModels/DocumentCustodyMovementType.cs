/*
 * Custody movement kinds: received, temporarily withdrawn, returned, released, numbered 1 to 4.
 */
namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentCustodyMovementType
    {
        Received = 1,
        TemporarilyWithdrawn = 2,
        Returned = 3,
        Released = 4,
    }
}
