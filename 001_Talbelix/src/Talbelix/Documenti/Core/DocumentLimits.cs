namespace Talbelix.Documenti.Core;

/// <summary>Limiti delle immagini importate nel documento (byte e lato in pixel).</summary>
public static class DocumentLimits
{
    public const long MaxImageBytes = 8 * 1024 * 1024;
    public const int MaxImageDimension = 10_000;
}
