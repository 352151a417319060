/*
 * Holds the options, paragraph origins and results of a reading-order copy of a document, and
 * turns a result into an Italian summary whose sentences depend on the chosen table and note
 * modes.
 */
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Without arguments, tables are read by coordinates and notes are gathered at the document end.
/// </summary>
public sealed record BrailleReadingCopyOptions(
    BrailleTableReadingMode Tables = BrailleTableReadingMode.Coordinates,
    BrailleNotePlacement Notes = BrailleNotePlacement.DocumentEnd);

public sealed record BrailleCopyOrigin(int ResultParagraph, string SourceLocation)
{
    /// <summary>
    /// Stays null unless set with an initializer.
    /// </summary>
    public int? BodyParagraph { get; init; }
}

public sealed record BrailleReadingCopyPreview(
    DocumentContent Original,
    DocumentContent Document,
    IReadOnlyList<BrailleCopyOrigin> Origins,
    IReadOnlyList<string> Warnings,
    int Tables,
    int Notes,
    int ImageDescriptions,
    int Formulas)
{
    /// <summary>
    /// Defaults to the default options, so Describe reports coordinate tables and end notes when
    /// none are set.
    /// </summary>
    public BrailleReadingCopyOptions Options { get; init; } = new();
    /// <summary>
    /// Shows at most five warnings: with 8 warnings, the first 5 are joined by spaces and a closing
    /// sentence counts the other 3.
    /// </summary>
    public string Describe() =>
        $"Copia in ordine di lettura: {Document.Paragraphs.Count} paragrafi, {Tables} tabelle, {Notes} note, {ImageDescriptions} descrizioni immagine, {Formulas} formule conservate. " +
        (Options.Tables == BrailleTableReadingMode.RepeatColumnHeaders
            ? "La copia ripete le intestazioni semplici accanto ai valori. Per le intestazioni con una sola formula riconosciuta usa la lettura italiana. Le celle con intestazioni ambigue mantengono le coordinate. "
            : "Le tabelle sono rese per righe e celle con etichette. ") +
        (Options.Notes == BrailleNotePlacement.AfterSourceBlock
            ? "Le note sono raccolte dopo il primo blocco che le richiama, una sola volta. "
            : "Le note sono raccolte alla fine e richiamate nel testo. ") +
        "Nessuna impaginazione tabellare a colonne o convenzione editoriale certificata. L'originale resta separato. " +
        string.Join(" ", Warnings.Take(5)) + (Warnings.Count > 5 ? $" Altri {Warnings.Count - 5} avvisi nel rapporto completo." : "");
}
