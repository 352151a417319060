using System.Globalization;
using Talbelix.Documenti.Core;

namespace CompoundFile;

internal sealed partial class StyleCollection
{
    /// <summary>
    /// One text style row: font name, size (SizeDouble in half points, else Size in points), the
    /// fsBold/fsItalic/fsUnderline set, BGR colour and language LCID; other fields are audited.
    /// </summary>
    private InlineFormatting Font(Dictionary<string, object?> values)
    {
        Audit(values, FontFields, "Carattere.");
        var style = values.GetValueOrDefault("Style") as string[] ?? [];
        double? size = values.GetValueOrDefault("SizeDouble") is long half ? half / 2d : ToNullableDouble(values.GetValueOrDefault("Size"));
        string? language = null;
        if (values.GetValueOrDefault("Language") is long lcid and > 0 and <= ushort.MaxValue)
        {
            try { language = CultureInfo.GetCultureInfo((int)lcid).Name; } catch (CultureNotFoundException) { _omitted.Add("Carattere.Language"); }
        }
        return new InlineFormatting(style.Contains("fsBold"), style.Contains("fsItalic"), style.Contains("fsUnderline"),
            values.GetValueOrDefault("FontName") as string, size, Color(values.GetValueOrDefault("Color")), string.IsNullOrEmpty(language) ? null : language);
    }
}
