/*
 * Gives each delivery stage its display text for screens and logs.
 */
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo;

/// <summary>The names a delivery's stage is shown and logged under.</summary>
public static class PosDeliveryStatuses
{
    /// <summary>
    /// Only OutForDelivery is reworded; an unlisted value falls back to the enum's ToString, which
    /// is its name or number.
    /// </summary>
    public static string Name(PosDeliveryStatus status) => status switch
    {
        PosDeliveryStatus.New => "New",
        PosDeliveryStatus.Preparing => "Preparing",
        PosDeliveryStatus.Ready => "Ready",
        PosDeliveryStatus.OutForDelivery => "Out for delivery",
        PosDeliveryStatus.Delivered => "Delivered",
        _ => status.ToString()
    };
}
