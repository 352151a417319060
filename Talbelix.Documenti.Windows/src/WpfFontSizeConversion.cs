/*
 * Converts font sizes between points (72 per inch) and WPF device-independent units (96 per inch),
 * so 12 pt becomes 16 units and back.
 */
#nullable enable
using System;

namespace Talbelix.Documenti.Windows;

/// <summary>Converts WPF's logical device units to Syvolor's canonical point sizes without losing round trips.</summary>
internal static class WpfFontSizeConversion
{
    private const double MaximumFontPoints = 1000d;

    internal static double ToDeviceUnits(double points)
    {
        if (!double.IsFinite(points) || points is <= 0 or > MaximumFontPoints)
        {
            throw new ArgumentOutOfRangeException(nameof(points));
        }
        return points * 96d / 72d;
    }

    internal static double? ToPoints(double? deviceUnits, double? sourcePoints)
    {
        if (deviceUnits is null)
        {
            return null;
        }
        // When the device value equals exactly what the source size produces, the source is
        // returned unchanged to avoid floating-point drift. For example, 11 pt gives 14.666…
        // units, which maps back to exactly 11. An invalid source makes ToDeviceUnits throw.
        if (sourcePoints is { } source && deviceUnits.Value == ToDeviceUnits(source))
        {
            return source;
        }
        return deviceUnits.Value * 72d / 96d;
    }
}
