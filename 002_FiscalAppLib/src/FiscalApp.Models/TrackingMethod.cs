/*
 * Item stock tracking methods: Normal (1) or Batch (2).
 */
namespace FiscalApp.Models
{
    public enum TrackingMethod
    {
        Normal = 1,
        Batch = 2,
    }
}
