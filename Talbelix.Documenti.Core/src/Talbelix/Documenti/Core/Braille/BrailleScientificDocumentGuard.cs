/*
 * Stops Braille preparation when a document still carries markers for unverified LaTeX formulas or
 * tables, or images without alternative text, by throwing BraillePreparationException. Body
 * paragraphs, table cell paragraphs and note paragraphs are checked together, and a null Tables or
 * Notes collection counts as empty.
 */
namespace Talbelix.Documenti.Core.Braille;

public static class BrailleScientificDocumentGuard
{
    public static void RequireVerifiedFormulas(DocumentContent document)
    {
        // The query is lazy, so it is enumerated again by each of the two checks below.
        var allParagraphs = document.Paragraphs
            .Concat((document.Tables ?? Array.Empty<DocumentTable>()).SelectMany(table => table.Rows).SelectMany(row => row.Cells)
                .SelectMany(cell => cell.Paragraphs))
            .Concat((document.Notes ?? Array.Empty<DocumentNote>()).SelectMany(note => note.Paragraphs));
        // Formulas are checked first, so a document with both problems gets the formula message.
        // The marker must match exactly, because the comparison is ordinal.
        if (allParagraphs.Any(paragraph =>
                paragraph.Text.Contains("[Formula LaTeX da verificare", StringComparison.Ordinal) ||
                paragraph.Text.Contains("[Tabella LaTeX da verificare", StringComparison.Ordinal)))
        {
            throw new BraillePreparationException(
                "Il documento contiene formule o tabelle LaTeX da verificare. La lettura resta disponibile. Prepara il Braille da una copia in cui questi contenuti siano stati verificati.");
        }

        // An image whose AltText is null, empty or whitespace fails on its own. Because && binds
        // tighter than ||, a LaTeX figure marker only counts when the same paragraph also holds
        // the missing-description sentence.
        if ((document.Images ?? Array.Empty<DocumentImage>()).Any(image => string.IsNullOrWhiteSpace(image.AltText)) ||
            allParagraphs.Any(paragraph =>
                paragraph.Text.Contains("[Immagine senza descrizione alternativa]", StringComparison.Ordinal) ||
                paragraph.Text.Contains("[Figura LaTeX ", StringComparison.Ordinal) &&
                paragraph.Text.Contains("Descrizione dell’immagine assente.", StringComparison.Ordinal)))
        {
            throw new BraillePreparationException(
                "Il documento contiene immagini senza descrizione. Per preparare il Braille completo aggiungi il testo alternativo o crea una copia in cui le figure siano descritte.");
        }
    }
}
