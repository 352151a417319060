/*
 * Recovers page size, margins and orientation from the one preserved eBiblos page record in a
 * document's recovery ledger and stages the result as a reviewable copy. Preview decodes the
 * record's raw bytes into "key=value" parameters and converts them to millimetres. It merges them
 * into the page layout and writes a JSON provenance entry into the custom metadata. It then reads
 * that entry back and checks it against the ledger before returning. The preview keeps the result
 * serialized and the hash of its input, and Apply returns a copy only while the current document
 * still hashes to that value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Talbelix.Documenti.Core.Import{public sealed record EbiblosPageGeometry(double PhysicalWidth,double PhysicalHeight,double Left,double Right,double Top,double Bottom,double OriginalHeaderBandHeight,double OriginalFooterBandHeight,int NativeUnits,bool Landscape,bool FacingPages,bool TitlePage){[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]public bool MirrorMargins{get;init;}}
/// <summary>
/// The hash is taken from the input document, not the result. The result is exported to Tadoc bytes
/// at once, so each CreateCopy imports a separate document and edits to one copy cannot reach the
/// preview or other copies.
/// </summary>
public sealed class EbiblosPageGeometryPreview{readonly byte[]_result;public string DocumentSha256{get;}public string Description{get;}public EbiblosPageGeometry Geometry{get;}internal EbiblosPageGeometryPreview(DocumentContent original,DocumentContent result,EbiblosPageGeometry geometry,string description){DocumentSha256=EbiblosPageStoryReconstruction.ComputeDocumentHash(original);Description=description;Geometry=geometry;using var stream=new MemoryStream();RichDocumentFormats.ExportTadoc(result,stream);_result=stream.ToArray();}public DocumentContent CreateCopy(){using var stream=new MemoryStream(_result,false);return RichDocumentFormats.ImportTadoc(stream).Document;}}
/// <summary>
/// Unknown members are disallowed and required or non-nullable members are enforced, so a
/// provenance entry with extra or missing fields fails as a whole. Utf8 throws on invalid bytes
/// instead of substituting characters.
/// </summary>
public static class EbiblosPageGeometryRecovery{public const string OriginKey="talbelix.reconstruction.ebiblos.page-geometry-v1";static readonly JsonSerializerOptions Json=new(){MaxDepth=8,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,RespectNullableAnnotations=true,RespectRequiredConstructorParameters=true};static readonly UTF8Encoding Utf8=new(false,true);
/// <summary>
/// Exactly 64 hex digits of either case; matching elsewhere uses ordinal equality, so an upper-case
/// hash never equals a lower-case one.
/// </summary>
static bool IsSha(string? value)=>value is {Length:64} && value.All(Uri.IsHexDigit);
/// <summary>
/// This returns null only when the key is absent. A key that is present but malformed throws. The
/// parent hash must equal the document's own talbelix.source.sha256 entry, which ties the
/// provenance to that source.
/// </summary>
public static EbiblosPageGeometryOrigin? ReadOrigin(DocumentContent document){ArgumentNullException.ThrowIfNull(document);if(document.Metadata?.Custom?.TryGetValue(OriginKey,out var json)is not true)return null;if(json is null||json.Length>128*1024)throw new InvalidDataException("Provenienza della pagina assente o oltre il limite.");EbiblosPageGeometryOrigin record;try{record=JsonSerializer.Deserialize<EbiblosPageGeometryOrigin>(json,Json)??throw new InvalidDataException("Provenienza della pagina vuota.");}catch(JsonException ex){throw new InvalidDataException("Provenienza della pagina non valida.",ex);}if(record.Schema!=1||!IsSha(record.ParentSourceSha256)||!IsSha(record.RecordSha256)||record.ParentSourceSha256!=document.Metadata.Custom.GetValueOrDefault("talbelix.source.sha256")||record.RecordNumber is <1 or>100000||record.Parameters is null||record.Parameters.Count is <1 or>64||record.Parameters.Any(p=>p is null||p.Length>4096))throw new InvalidDataException("Identità o parametri della provenienza della pagina non validi.");return record;}
/// <summary>
/// Returns without checking when no provenance key exists. Otherwise exactly one ledger entry with
/// type -9, subtype 7 and the same record number and hash must exist. Its freshly decoded
/// parameters must equal the stored ones in order, and they must still parse as geometry.
/// </summary>
internal static void VerifyAgainstLedger(DocumentContent document,EbiblosRecoveryLedger ledger){var origin=ReadOrigin(document);if(origin is null)return;var entry=ledger.Entries.SingleOrDefault(e=>e.RecordNumber==origin.RecordNumber&&e.RecordType==-9&&e.Subtype==7&&e.SourceSha256==origin.RecordSha256)??throw new InvalidDataException("Provenienza della pagina non corrispondente al registro sorgente.");if(origin.ParentSourceSha256!=ledger.SourceSha256||!RawParameters(entry).SequenceEqual(origin.Parameters))throw new InvalidDataException("Parametri della pagina diversi dall'originale conservato.");_=ParsePageGeometry(origin.Parameters);}
/// <summary>
/// Expects CRLF-terminated UTF-8 lines, "-9 N 0 0 0 0 7" followed by N parameters. For example, N=2
/// gives "-9 2 0 0 0 0 7\r\nUnits=1\r\nPageWidth=21\r\n", which splits into 4 parts with an empty
/// last one, matching N+2. NumberStyles.None rejects signs and spaces in N.
/// </summary>
static string[] RawParameters(EbiblosRecoveryEntry entry){if(entry.RawBase64 is null||entry.SourceByteLength>64*1024)throw new InvalidDataException("Record originale della pagina non disponibile o oltre sessantaquattro KiB.");byte[] raw;try{raw=Convert.FromBase64String(entry.RawBase64);}catch(FormatException ex){throw new InvalidDataException("Record pagina non valido.",ex);}string text;try{text=Utf8.GetString(raw);}catch(DecoderFallbackException ex){throw new InvalidDataException("Record pagina non UTF-8 valido.",ex);}var lines=text.Split("\r\n",StringSplitOptions.None);if(lines.Length<3||lines[^1].Length!=0)throw new InvalidDataException("Record pagina incompleto.");var header=lines[0].Split(' ',StringSplitOptions.None);if(header.Length!=7||header[0]!="-9"||!int.TryParse(header[1],NumberStyles.None,CultureInfo.InvariantCulture,out var count)||count is <1 or>64||header[2]!="0"||header[3]!="0"||header[4]!="0"||header[5]!="0"||header[6]!="7"||lines.Length!=count+2||lines.Skip(1).Any(l=>l.Length>4096))throw new InvalidDataException("Intestazione o quantità dei parametri pagina fuori dal sottoinsieme verificato.");return lines.Skip(1).Take(count).ToArray();}
/// <summary>
/// At most four digits with no sign or spaces, so results fall between 0 and 9999.
/// </summary>
internal static int ParseInt32Field(string raw,string key){if(raw.Length>4||!int.TryParse(raw,NumberStyles.None,CultureInfo.InvariantCulture,out var v))throw new InvalidDataException("Valore intero della pagina non valido: "+key+".");return v;}
/// <summary>
/// Splits at the first '=', so a value may itself contain '='. A missing '=', an empty name or a
/// repeated name throws rather than keeping either value.
/// </summary>
static EbiblosPageGeometry ParsePageGeometry(IReadOnlyList<string> raw){var values=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var p in raw){var i=p.IndexOf('=');if(i<=0||!values.TryAdd(p[..i],p[(i+1)..]))throw new InvalidDataException("Proprietà pagina senza nome/valore o duplicata: nessuna scelta arbitraria.");}
// Only absence throws; a present but empty value is returned and fails later parsing.
static string get(string key,Dictionary<string,string> values)=>values.GetValueOrDefault(key)??throw new InvalidDataException("Proprietà pagina esplicita mancante: "+key+".");
// Allows a sign, decimal point and exponent, but no spaces or group separators. Negative values
// are rejected, and the converted product must stay finite: 1e308 with factor 25.4 overflows to
// infinity and throws.
static double value(string key,Dictionary<string,string> values,double factor){var raw=get(key,values);if(raw.Length>80||!double.TryParse(raw,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint|NumberStyles.AllowExponent,CultureInfo.InvariantCulture,out var v)||!double.IsFinite(v)||v<0||!double.IsFinite(v*factor))throw new InvalidDataException("Misura pagina non valida: "+key+".");return v*factor;}
// An absent key is false; any value other than exactly "0", including an empty one, is true.
static bool flag(string key,Dictionary<string,string> values)=>values.TryGetValue(key,out var v)&&v!="0";
// The factor multiplies every measure; for example, Units=1 and PageWidth=21 give 210, and Units=5
// with PageWidth=595 gives about 209.9028. Units 4 and unlisted codes throw. A missing Orientation
// counts as 0, and only 0 or 1 is accepted.
var units=ParseInt32Field(get("Units",values),"Units");var factor=units switch{0=>25.4,1=>10,2=>1,3=>4.233333333333333,5=>0.35277777777777775,4=>throw new InvalidDataException("Pagina in pixel: risolvere prima la scala DPI originale; nessun valore DPI viene assunto."),_=>throw new InvalidDataException("Unità di misura pagina non rappresentata.")};var orientation=values.TryGetValue("Orientation",out var orientationRaw)?ParseInt32Field(orientationRaw,"Orientation"):0;if(orientation is not (0 or 1))throw new InvalidDataException("Orientamento originale non rappresentato.");return new EbiblosPageGeometry(value("PageWidth",values,factor),value("PageHeight",values,factor),value("LeftMargin",values,factor),value("RightMargin",values,factor),value("TopMargin",values,factor),value("BottomMargin",values,factor),value("HeaderY",values,factor),value("FooterY",values,factor),units,orientation==1,flag("FacingPages",values),flag("TitlePage",values)){MirrorMargins=flag("MirrorMargins",values)};}
/// <summary>
/// Up to eight decimals with trailing zeros dropped and a dot separator, e.g. 209.902777… becomes
/// "209.90277778".
/// </summary>
internal static string FormatMeasure(double value)=>value.ToString("0.########",CultureInfo.InvariantCulture);
/// <summary>
/// Exactly one page record must exist. Without an existing layout, a 210 by 297 default with 20 mm
/// margins is the base. For landscape, layout width takes the physical height. Existing header and
/// footer distances are kept; otherwise they become 10 capped by the margin, so Top=8 gives 8.
/// HeaderY and FooterY are not applied.
/// </summary>
public static EbiblosPageGeometryPreview Preview(DocumentContent document){var ledger=EbiblosPageStoryReconstruction.ReadRecoveryLedger(document);var matches=ledger.Entries.Where(e=>e.RecordType==-9&&e.Subtype==7).ToArray();if(matches.Length!=1)throw new InvalidDataException(matches.Length==0?"Nessun record pagina originale disponibile.":"Più record pagina originali: occorre ricostruirne il contesto prima di applicarli.");var entry=matches[0];var raw=RawParameters(entry);var geometry=ParsePageGeometry(raw);var original=document.PageLayout;var updated=(original??new(210,297,false,20,20,20,20,10,10,false,false,null,null,null,null,null,null))with{WidthMillimeters=geometry.Landscape?geometry.PhysicalHeight:geometry.PhysicalWidth,HeightMillimeters=geometry.Landscape?geometry.PhysicalWidth:geometry.PhysicalHeight,Landscape=geometry.Landscape,MarginLeft=geometry.Left,MarginRight=geometry.Right,MarginTop=geometry.Top,MarginBottom=geometry.Bottom,MirrorMargins=geometry.MirrorMargins,HeaderDistance=original?.HeaderDistance ?? Math.Min(10,geometry.Top),FooterDistance=original?.FooterDistance ?? Math.Min(10,geometry.Bottom)};DocumentPages.Validate(updated);
// Custom metadata is copied into a new ordinal sorted dictionary with the origin key added or
// replaced, leaving the input's dictionary unchanged. The candidate is then validated and its
// provenance read back. ReadOrigin requires the ledger hash written as parent to equal the
// document's talbelix.source.sha256 entry, so a mismatch fails here.
var origin=new EbiblosPageGeometryOrigin(1,ledger.SourceSha256,entry.RecordNumber,entry.SourceSha256,raw);var metadata=document.Metadata;var custom=new SortedDictionary<string,string>(metadata.Custom.ToDictionary(p=>p.Key,p=>p.Value),StringComparer.Ordinal){[OriginKey]=JsonSerializer.Serialize(origin,Json)};var next=document with{PageLayout=updated,Metadata=metadata with{Custom=custom}};DocumentModel.Validate(next);VerifyAgainstLedger(next,ledger);
// The note tells whether header and footer distances were synthesized, which happens only when the
// document had no layout.
var notePageText=original is null?"Le distanze proprie delle testate sono inizializzate con il valore Talbelix di10mm, limitato al rispettivo margine; non sono valori originali recuperati.\n":"Testi, distanze e attivazione delle varianti già scelti restano quelli della copia corrente. Distanze incompatibili con i nuovi margini richiedono prima una modifica esplicita della pagina.\n";
// The physical sheet is reported unswapped. The band heights from HeaderY and FooterY are only
// reported, matching their omission from the layout.
var description="Geometria ricostruita dal record originale "+entry.RecordNumber+". Unità originali: "+geometry.NativeUnits+".\nFoglio fisico: "+FormatMeasure(geometry.PhysicalWidth)+" per "+FormatMeasure(geometry.PhysicalHeight)+" mm.\nMargini sinistro/destro/superiore/inferiore sulle pagine dispari: "+FormatMeasure(geometry.Left)+", "+FormatMeasure(geometry.Right)+", "+FormatMeasure(geometry.Top)+", "+FormatMeasure(geometry.Bottom)+" mm.\nMargini speculari: "+(geometry.MirrorMargins?"attivi, sinistro e destro scambiati sulle pagine pari":"non attivi")+".\n\nHeaderY e FooterY originali descrivono bande rispetto al corpo: "+FormatMeasure(geometry.OriginalHeaderBandHeight)+" e "+FormatMeasure(geometry.OriginalFooterBandHeight)+" mm. Restano conservati e NON sono applicati alle distanze dal bordo pagina.\n"+notePageText+"Flag originali conservati, senza attivazione di testate: FacingPages="+(geometry.FacingPages?1:0)+", TitlePage="+(geometry.TitlePage?1:0)+".\nZoom, autore, titolo, commenti e altre proprietà restano nei dati originali senza sovrascrivere bibliografia o preferenze. Corpo e controlli eBiblos sono conservati; il registro delle posizioni originali non viene ricalcolato sulla pagina ricostruita. La revisione apre una nuova copia.";return new EbiblosPageGeometryPreview(document,next,geometry,description);}
/// <summary>
/// Any change to the document since Preview alters its hash and throws. On success, a fresh copy
/// from the preview is returned and current itself is left untouched.
/// </summary>
public static DocumentContent Apply(DocumentContent current,EbiblosPageGeometryPreview preview){ArgumentNullException.ThrowIfNull(preview);if(EbiblosPageStoryReconstruction.ComputeDocumentHash(current)!=preview.DocumentSha256)throw new InvalidDataException("Documento modificato dopo l'anteprima di pagina. Ripetere il comando.");return preview.CreateCopy();}}}
