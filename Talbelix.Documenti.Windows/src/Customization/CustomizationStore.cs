/*
 * Defines the saved command customizations (toolbar ids, personal shortcuts and hidden menus) and
 * the rules for them: size limits, cleanup of menu header text, and checking of shortcut text.
 * TryGesture accepts only Ctrl+Shift with F2 or F4 to F12 and returns a normalized spelling that
 * uses the English modifier names.
 */
using System.Globalization;
using System.Windows.Input;

namespace Talbelix.Documenti.Windows.Customization;

internal sealed record PersonalShortcut(string CommandId, string Gesture);
internal sealed record CustomCommandSettings(
    int Version,
    IReadOnlyList<string> Toolbar,
    IReadOnlyList<PersonalShortcut> Shortcuts,
    IReadOnlyList<string> HiddenMenus)
{
    public static CustomCommandSettings Empty => new(1, [], [], []);
}

internal static class CustomCommandRules
{
    public const int MaximumToolbarItems = 24;
    public const int MaximumConfigurationBytes = 1_000_000;

    /// <summary>
    /// Single underscores are access-key markers and are dropped, while doubled ones become a
    /// literal underscore; for example "Salva __tutto…" becomes "Salva _tutto". A null header
    /// yields an empty string.
    /// </summary>
    public static string CleanHeader(object? header) => Convert.ToString(header, CultureInfo.CurrentCulture)?
        .Replace("__", "\u0001", StringComparison.Ordinal)
        .Replace("_", "", StringComparison.Ordinal)
        .Replace("\u0001", "_", StringComparison.Ordinal)
        .Trim().TrimEnd('…', '.') ?? "";

    public static bool TryGesture(string text, out KeyGesture? gesture, out string normalized, out string error)
    {
        gesture = null; normalized = "";
        error = "Usa Ctrl+Maiusc+F2 oppure Ctrl+Maiusc+F4 fino a F12. F1, F3 e i comandi esistenti sono riservati.";
        if (string.IsNullOrWhiteSpace(text) || text.Length > 80) return false;
        try
        {
            // Italian modifier names are mapped and spaces removed so the invariant converter can
            // parse them: "Ctrl + Maiusc + F5" becomes "Ctrl+Shift+F5".
            var invariant = text.Replace("Maiusc", "Shift", StringComparison.OrdinalIgnoreCase)
                .Replace("Controllo", "Ctrl", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", "", StringComparison.Ordinal);
            var converted = new KeyGestureConverter().ConvertFromInvariantString(invariant) as KeyGesture;
            // The modifiers must be exactly Control plus Shift, so adding Alt or leaving out Shift
            // is rejected.
            if (converted is null || converted.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return false;
            var key = converted.Key;
            if (key != Key.F2 && !(key is >= Key.F4 and <= Key.F12)) return false;
            gesture = converted;
            normalized = $"Ctrl+Shift+{key}";
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException) { return false; }
    }
}
