namespace Talbelix.Documenti.Core;

/// <summary>Limits of the images imported into the document (bytes and side in pixels).</summary>
public static class DocumentLimits
{
    public const long MaxImageBytes = 8 * 1024 * 1024;
    public const int MaxImageDimension = 10_000;
}
