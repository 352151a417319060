#nullable enable
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

/// <summary>Gives back the model's own run segmentation when the editor only regrouped unchanged text.</summary>
internal static class WpfNativeRangeHints
{
    /// <summary>
    /// Runs read from the editor that hold the same text with the same formatting as the model
    /// paragraph, only cut at other places, return the model runs, so exact point sizes and run
    /// boundaries survive. Font sizes are compared in device units, one explicit size per read Run;
    /// when a size cannot be lined up with its run the read runs are kept.
    /// </summary>
    internal static IReadOnlyList<InlineSpan> Restore(Core.Paragraph? initial, IReadOnlyList<InlineSpan> runs,
        IReadOnlyList<double?> deviceSizes)
    {
        if (initial?.Runs is not { Count: > 0 } source || runs.Count != deviceSizes.Count) return runs;
        var read = Merge(runs.Select((run, index) => (run, deviceSizes[index])));
        var model = Merge(source.Select(run => (run, run.Formatting?.FontSize is double size ? (double?)WpfFontSizeConversion.ToDeviceUnits(size) : null)));
        return read.SequenceEqual(model) ? source : runs;
    }

    // Adjacent pieces equal in everything but their text are joined; the point size is replaced by
    // the device size, so 10.4 pt and its rendered size compare equal.
    private static List<(InlineSpan Key, string Text)> Merge(IEnumerable<(InlineSpan Run, double? Device)> runs)
    {
        var result = new List<(InlineSpan Key, string Text)>();
        foreach (var (run, device) in runs)
        {
            var formatting = run.Formatting is null ? null : run.Formatting with { FontSize = null };
            var key = run with { Text = device is double size ? size.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "", Formatting = formatting };
            if (result.Count > 0 && result[^1].Key == key && run.Text.Length > 0 && result[^1].Text.Length > 0)
                result[^1] = (key, result[^1].Text + run.Text);
            else result.Add((key, run.Text));
        }
        return result;
    }
}
