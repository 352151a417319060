/*
 * Records describe chapter numbering rows, saved state and heading positions, while
 * ChapterNumberingPreview holds a numbered document and its change list. The result is serialized
 * to JSON once at construction, and each CreateCopy call deserializes it into a new, independent
 * DocumentContent.
 */
namespace Talbelix.Documenti.Core;

public sealed record ChapterNumberingRow(string Marker,string Prefix,int Level,bool OriginalPlain);
public sealed record ChapterNumberingState(int Schema,ChapterNumberingOptions Options,IReadOnlyList<ChapterNumberingRow> Rows);
public sealed record ChapterNumberingHeading(int ParagraphIndex,ChapterNumberingRow Row);
public sealed record ChapterNumberingLocation(ChapterNumberingState State,IReadOnlyList<ChapterNumberingHeading> Headings);
public sealed class ChapterNumberingPreview{readonly byte[]_result;public string SourceSha256{get;}public bool Removed{get;}public bool IndexesUpdated{get;}
 public IReadOnlyList<string>Changes{get;}
 /// <summary>
 /// The Italian summary adds sentences depending on Removed and IndexesUpdated, then lists at most
 /// 200 changes; with 250 changes, the first 200 appear plus a note that the copy includes all.
 /// </summary>
 public string Description=>"Numerazione dei capitoli in una copia completa da salvare con un nome nuovo. "+
  "La sorgente e la cronologia restano disponibili. Aggiornamento esplicito; i numeri restano testo leggibile negli esportati. "+
  (Removed?"Numerazione gestita rimossa. ":"")+(IndexesUpdated?"Indici inseriti ricalcolati congiuntamente. ":"Aggiornare gli eventuali indici inseriti dopo questa modifica. ")+
  "\n\n"+string.Join("\n",Changes.Take(200))+(Changes.Count>200?"\nAnteprima limitata alle prime200modifiche; la copia le include tutte.":"");
 /// <summary>
 /// Changes is copied into an array, and the constructor throws if the JSON exceeds 67108864 bytes
 /// (64 MiB).
 /// </summary>
 internal ChapterNumberingPreview(string sha,DocumentContent result,IReadOnlyList<string>changes,bool removed=false,bool indexesUpdated=false){SourceSha256=sha;Removed=removed;IndexesUpdated=indexesUpdated;Changes=Array.AsReadOnly(changes.ToArray());_result=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result);if(_result.Length>67108864)throw new InvalidDataException("Documento numerato oltre64MiB.");}
 public DocumentContent CreateCopy()=>System.Text.Json.JsonSerializer.Deserialize<DocumentContent>(_result)??throw new InvalidDataException("Documento numerato non leggibile.");}
