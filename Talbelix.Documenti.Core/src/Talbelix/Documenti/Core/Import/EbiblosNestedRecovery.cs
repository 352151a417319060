/*
 * Records nested eBiblos content that could not be resolved as a text block in a document's custom
 * metadata. The block is a header line followed by one tab-separated line per item. Any block
 * already stored is carried over after the new header. HasUnresolved looks only at whether the key
 * is present, and RequireAutomaticPreparationAllowed throws while it is.
 */
using System.Globalization; using System.Text; using System.Text.Json; using Talbelix.Documenti.Core.Braille;
namespace Talbelix.Documenti.Core.Import;
public sealed record EbiblosNestedUnresolved(int RecordNumber, int RecordType, int SourceByteOffset, string Reason);
/// <summary>Trasporta segnalazioni eBiblos annidate nei metadati globali e vieta la preparazione Braille automatica finché rimangono.</summary>
public static class EbiblosNestedRecovery {
 /// <summary>
 /// throwOnInvalidBytes makes byte counting throw EncoderFallbackException on unpaired surrogates.
 /// </summary>
 public const string MetadataKey="talbelix.source.ebiblos.nested-unresolved-v1"; public const int MaximumItems=2048; public const int MaximumReasonCharacters=4096; public const int MaximumStoredBytes=262144; private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,throwOnInvalidBytes:true);
 /// <summary>
 /// An empty list returns the document unchanged, without adding the key.
 /// </summary>
 public static DocumentContent Attach(DocumentContent document, IReadOnlyList<EbiblosNestedUnresolved> unresolved){ ArgumentNullException.ThrowIfNull(document); ArgumentNullException.ThrowIfNull(unresolved); if(unresolved.Count>MaximumItems) throw new InvalidDataException("Troppi contenuti eBiblos annidati non risolti."); if(unresolved.Count==0) return document;
  // Works on an ordinal copy of the custom entries. An existing block is checked and appended
  // whole, header included.
  StringBuilder sb=new("eBiblos nested unresolved 1\n"); var custom=document.Metadata?.Custom is {} source?new Dictionary<string,string>(source,StringComparer.Ordinal):new Dictionary<string,string>(StringComparer.Ordinal); if(custom.TryGetValue(MetadataKey,out string? existing)){ if(existing is null) sb.AppendLine("Precedente segnalazione priva di contenuto."); else { Validate(existing); sb.Append(existing).Append('\n'); } }
  foreach(EbiblosNestedUnresolved item in unresolved){ if(item is null||item.RecordNumber<1||item.SourceByteOffset<0||item.Reason is null||item.Reason.Length>MaximumReasonCharacters) throw new InvalidDataException("Segnalazione eBiblos annidata non valida o oltre i limiti."); try{Utf8.GetByteCount(item.Reason);}catch(EncoderFallbackException ex){throw new InvalidDataException("Motivo del recupero annidato non Unicode valido.",ex);} sb.Append(item.RecordNumber.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(item.RecordType.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(item.SourceByteOffset.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(JsonSerializer.Serialize(item.Reason)).Append('\n'); if(sb.Length>MaximumStoredBytes) throw new InvalidDataException("Segnalazioni annidate oltre il limite di conservazione."); }
  // A document without metadata gets a new DocumentMetadata built with the argument "it".
  string combined=sb.ToString(); Validate(combined); custom[MetadataKey]=combined; return document with {Metadata=(document.Metadata??new DocumentMetadata("it")) with {Custom=custom}}; }
 /// <summary>
 /// Only the presence of the key matters, whatever its content.
 /// </summary>
 public static bool HasUnresolved(DocumentContent document){ ArgumentNullException.ThrowIfNull(document); return document.Metadata?.Custom?.ContainsKey(MetadataKey)==true; }
 /// <summary>Rifiuta la preparazione automatica quando un rapporto eBiblos annidato è presente.</summary>
 public static void RequireAutomaticPreparationAllowed(DocumentContent document){ if(HasUnresolved(document)) throw new BraillePreparationException("Il documento conserva contenuti eBiblos annidati non risolti. Verificare e ricostruire i contenuti prima della preparazione Braille automatica."); }
 /// <summary>
 /// Checks the character length first, then the UTF-8 byte count, both against 262144.
 /// </summary>
 private static void Validate(string text){ try{ if(text.Length>MaximumStoredBytes||Utf8.GetByteCount(text)>MaximumStoredBytes) throw new InvalidDataException("Segnalazioni annidate oltre il limite di conservazione."); }catch(EncoderFallbackException ex){throw new InvalidDataException("Segnalazioni annidate non Unicode valide.",ex);} }
}
/// <summary>Origine auditabile dei parametri eBiblos applicati alla geometria di una pagina.</summary>
public sealed record EbiblosPageGeometryOrigin(int Schema, string ParentSourceSha256, int RecordNumber, string RecordSha256, IReadOnlyList<string> Parameters);
