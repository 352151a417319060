/*
 * Turns a document's embedded table of contents, plus any analytic index, into metadata for a
 * native Word TOC field. Preview builds the field instruction from the contents options and
 * reports the paragraph range that holds the current result. It also lists every paragraph of both
 * blocks so they are kept out of the body headings. Read failures of the three caught kinds become
 * a disabled projection with a warning instead of an exception.
 */
namespace Talbelix.Documenti.Core;

/// <summary>Metadati verificati del campo sommario nativo Word.</summary>
public sealed record WordContentsProjection(bool HasManagedContents, bool Enabled, int FirstResultParagraph, int LastResultParagraph, string Instruction, IReadOnlyList<int> ExcludedBodyHeadings, IReadOnlyList<string> Warnings);

/// <summary>Proietta il sommario gestito sul campo TOC nativo di Word.</summary>
public static class DocumentWordContents
{
  /// <summary>Stile serializzato di titoli che non devono comparire nel sommario.</summary>
  public const string ExcludedStylePrefix = "TaNonTocHeading";

  /// <summary>Non forza aggiornamenti di pagina che Word potrebbe ricalcolare con margini diversi.</summary>
  public static WordContentsProjection Preview(DocumentContent source)
  {
    try
    {
      var toc = DocumentEmbeddedContents.Read(source);
      // Without embedded contents nothing is managed, so both flags are false and the lists are
      // empty.
      if (toc is null) return new(false, false, -1, -1, "", [], []);
      var index = DocumentEmbeddedIndex.Read(source);
      var paragraphs = Enumerable.Range(toc.StartParagraphIndex, toc.ParagraphCount).Concat(index is null ? [] : Enumerable.Range(index.StartParagraphIndex, index.ParagraphCount)).ToArray();
      var options = toc.State.Options;
      // Example: levels 1 to 3 without page numbers give TOC \o "1-3" \h \n "1-9"; when page
      // numbers are included, the \n switch is left out.
      var instruction = " TOC \\o \"" + options.MinimumLevel + "-" + options.MaximumLevel + "\" \\h" + (options.IncludePageNumbers ? "" : " \\n \"1-9\"") + " ";
      // The result range skips the first paragraph of the block, so a start of 10 with 5
      // paragraphs gives 11 to 14.
      return new(true, true, toc.StartParagraphIndex + 1, toc.StartParagraphIndex + toc.ParagraphCount - 1, instruction, Array.AsReadOnly(paragraphs),
        Array.AsReadOnly(["Il DOCX contiene un campo sommario nativo Word con il risultato corrente già leggibile. Aggiornare esplicitamente il campo in Word per ricalcolare titoli e pagine secondo la sua impaginazione; non viene forzato l'aggiornamento automatico all'apertura."]));
    }
    catch (Exception e) when (e is System.IO.InvalidDataException or ArgumentException or InvalidOperationException)
    {
      // HasManagedContents stays true here, so the embedded contents are still reported even
      // though no field is produced.
      return new(true, false, -1, -1, "", [], [$"Campo sommario Word non generato: configurazione del sommario o dell'indice analitico non verificabile. Il testo corrente resta conservato. {e.Message}"]);
    }
  }
}
