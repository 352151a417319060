namespace Talbelix.Documenti.Core;

/// <summary>Immagine raster incorporata nel documento.</summary>
public sealed record DocumentImage(string Id, string MediaType, byte[] Data, string AltText = "", double Width = 320, double Height = 240, int AnchorParagraphIndex = -1);
