/*
 * Immutable records describing an available OCR language and the outcome of an OCR import.
 */
using Core = Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows.Media;

public sealed record OcrLanguageInfo(string Tag, string Name);
public sealed record OcrImportResult(Core.DocumentContent Document, int Pages, IReadOnlyList<string> Warnings);
