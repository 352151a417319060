/*
 * Holds the result of replacing a range of paragraphs with a regenerated contents block, frozen as
 * JSON bytes. The constructor copies the counts from the derived update preview, serializes its
 * copy once under a 64 MiB cap and builds a description. CreateCopy deserializes a fresh document
 * on each call, so callers never share or alter the stored result.
 */
using System.Text.Json;

namespace Talbelix.Documenti.Core;

public sealed class DocumentContentsReplacementPreview
{
    private readonly byte[] _result;
    public string SourceSha256 { get; }
    public int FirstParagraph { get; }
    public int ReplacedParagraphs { get; }
    public int Entries { get; }
    public int Cycles { get; }
    public int PaginationMeasurements { get; }
    public string Description { get; }
    internal DocumentContentsReplacementPreview(string sourceSha256,int firstParagraph,int replacedParagraphs,string replacedStart,DocumentDerivedUpdatePreview preview)
    {
        SourceSha256=sourceSha256;FirstParagraph=firstParagraph;ReplacedParagraphs=replacedParagraphs;Cycles=preview.Cycles;PaginationMeasurements=preview.PaginationMeasurements;
        // Entries leaves out row 0 of the embedded contents block and counts only the entry rows.
        var result=preview.CreateCopy();Entries=DocumentEmbeddedContents.Read(result).ParagraphCount-1;_result=JsonSerializer.SerializeToUtf8Bytes(result);
        if(_result.Length>67_108_864)throw new InvalidDataException("Documento ricostruito oltre64MiB.");
        // Paragraph numbers are shown 1-based: first paragraph 0 with 3 replaced gives "da 1 a 3".
        Description="Sostituzione dei paragrafi da "+(firstParagraph+1)+" a "+(firstParagraph+replacedParagraphs)+" con un sommario aggiornabile di "+Entries+" voci, ricostruite dagli stili Titolo del corpo. Il testo e il formato del blocco selezionato vengono rigenerati. La sorgente rimane aperta con la sua cronologia; il risultato è una copia da salvare separatamente. Nessuna istruzione Word viene interpretata o dedotta dal testo.\n\nInizio del blocco sostituito:\n"+replacedStart+"\n\n"+preview.Description;
    }
    /// <summary>
    /// Each call returns a new instance, so editing one copy cannot affect later copies.
    /// </summary>
    public DocumentContent CreateCopy()=>JsonSerializer.Deserialize<DocumentContent>(_result)??throw new InvalidDataException("Anteprima della ricostruzione assente.");
}
