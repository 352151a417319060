/*
 * Translates one line of label text into six-dot Braille cells and stores them in a label element
 * with a text hash, a translation report and dot metrics. Validate is checked first by every other
 * public method. As a result, bounds, dot centres and the spoken description only come from labels
 * whose cells, hash and provenance agree. Sizes are in millimetres from the top-left corner.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Security.Cryptography; using System.Text; using Talbelix.Documenti.Core.Braille;
namespace Talbelix.Documenti.Core.Tactile{
public static class TactileBrailleLabels{public const int MaximumSourceUnits=120,MaximumCells=80,MaximumLabels=200,MaximumSceneCells=10000;
/// <summary>
/// Bad metrics fail before the translator runs. The finished element is then fully validated, so
/// report or cell limits also throw here.
/// </summary>
public static TactileElement Translate(string name,string source,double x,double y,LibLouisConfiguration configuration,TactileBrailleMetrics?metrics=null){Source(source);ValidateMetrics(metrics??new(1.5,2.5,6,3));var p=new BraillePreparationService().Prepare(source,configuration);var e=new TactileElement(Guid.NewGuid(),name,TactileKind.BrailleLabel,x,y,20,20,20,20,2,source,0.5){Braille=new TactileBrailleLabel(p.UnicodeText,Hash(source),p.Report,metrics??new(1.5,2.5,6,3))};Validate(e);return e;}
/// <summary>
/// Gives uppercase hexadecimal; Validate compares stored hashes without regard to case.
/// </summary>
public static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
/// <summary>
/// Length counts UTF-16 units. Rejecting surrogates and control characters also excludes line
/// breaks and characters above U+FFFF. The XML check catches the remaining characters that SVG
/// cannot hold.
/// </summary>
static void Source(string? c){if(string.IsNullOrWhiteSpace(c)||c.Length>MaximumSourceUnits||c.Any(x=>char.IsSurrogate(x)||char.IsControl(x)))throw new ArgumentException("Etichetta: inserire da uno a centoventi caratteri su una sola riga, senza controlli o caratteri oltre U+FFFF.");try{System.Xml.XmlConvert.VerifyXmlChars(c);}catch(System.Xml.XmlException e){throw new ArgumentException("Etichetta con caratteri non esportabili in SVG.",e);}}
/// <summary>
/// The pitch rules keep 0.5 mm between dot edges. For example, with diameter 1.5, dot pitch 2.5
/// must reach 2.0, and cell pitch must reach 2.5 + 1.5 + 0.5 = 4.5.
/// </summary>
public static void ValidateMetrics(TactileBrailleMetrics metrics){ArgumentNullException.ThrowIfNull(metrics);if(new double[]{metrics.DotDiameterMm,metrics.DotPitchMm,metrics.CellPitchMm,metrics.ClearanceMm}.Any(c=>!double.IsFinite(c))||metrics.DotDiameterMm<0.8||metrics.DotDiameterMm>2||metrics.DotPitchMm<1.5||metrics.DotPitchMm>3.5||metrics.CellPitchMm<5||metrics.CellPitchMm>8||metrics.DotPitchMm<metrics.DotDiameterMm+0.5||metrics.CellPitchMm<metrics.DotPitchMm+metrics.DotDiameterMm+0.5||metrics.ClearanceMm<1||metrics.ClearanceMm>10)throw new ArgumentException("Misure Braille non valide: diametro da0,8a2mm, passo punti da1,5a3,5mm, passo celle da5a8mm, margine di rispetto da1a10mm; almeno0,5mm liberi fra punti distinti.");}
/// <summary>
/// Cells must be six-dot patterns (U+2800–U+283F) and not all blank. The report must cover one line
/// of matching cell count and at most 32 warnings. Its main table must be among at most 32 distinct
/// hashed tables.
/// </summary>
public static void Validate(TactileElement element){if(element.Kind!=TactileKind.BrailleLabel||element.Braille is not{} b)throw new ArgumentException("Dati dell'etichetta Braille mancanti.");Source(element.Text);ValidateMetrics(b.Metrics);if(b.Cells==null||b.Cells.Length is<1 or>MaximumCells||b.Cells.Any(c=>c is<'\u2800' or>'\u283F')||b.Cells.All(c=>c=='\u2800')||!string.Equals(b.SourceSha256,Hash(element.Text),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Celle Braille a sei punti, testo o impronta dell'etichetta non validi. Tradurre nuovamente dopo aver cambiato il testo.");var r=b.Report;if(r?.LibraryVersion is{Length:>0 and<=MaximumCells}&&r.NativeCharacterSize is 2 or 4&&IsSha256Hex(r.LibrarySha256)&&r.MainTable is{Length:>0 and<=MaximumLabels}&&!r.MainTable.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='.'&&c!='-'&&c!='_')&&r.SourceLines==1&&r.MaximumCellsInLine==b.Cells.Length&&r.Tables is not null&&r.Tables.Count is>=1 and<= 32&&!r.Tables.Any(t=>t is null||t.FileName is not {Length:>0 and<=MaximumLabels}||t.FileName.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='.'&&c!='-'&&c!='_')||!IsSha256Hex(t.Sha256))&&r.Tables.Select(t=>t.FileName).Distinct(StringComparer.Ordinal).Count()==r.Tables.Count&&r.Tables.Any(t=>t.FileName==r.MainTable)&&r.Warnings!=null&&r.Warnings.Count<=32&&!r.Warnings.Any(w=>w is null||w.Length>2000))return;
throw new ArgumentException("Provenienza della trascrizione Braille mancante o oltre i limiti. Le celle salvate non certificano da sole una convenzione editoriale.");}
/// <summary>
/// The box ends at the outer dot edges and leaves out clearance. For example, three cells with
/// diameter 1.5, dot pitch 2.5 and cell pitch 6 give 16 × 6.5 mm.
/// </summary>
public static TactileBounds Bounds(TactileElement element){Validate(element);var b=element.Braille!;var m=b.Metrics;return new(element.X,element.Y,element.X+(b.Cells.Length-1)*m.CellPitchMm+m.DotPitchMm+m.DotDiameterMm,element.Y+2*m.DotPitchMm+m.DotDiameterMm);}
/// <summary>
/// Bit p−1 of the offset from U+2800 marks point p. Points 1–3 form the left column and points 4–6
/// the right, top to bottom. Centres sit one radius in from the corner.
/// </summary>
public static IReadOnlyList<TactileBrailleDot>Dots(TactileElement element){Validate(element);var o=new List<TactileBrailleDot>();var b=element.Braille!;var m=b.Metrics;var e=m.DotDiameterMm/2;for(int c=0;c<b.Cells.Length;c++)for(int p=1;p<=6;p++)if((b.Cells[c]-0x2800&1<<(p-1))!=0){int X=p>3?1:0,Y=(p-1)%3;o.Add(new(c+1,p,element.X+e+c*m.CellPitchMm+X*m.DotPitchMm,element.Y+e+Y*m.DotPitchMm,e));}
return o.AsReadOnly();}
/// <summary>
/// With cells set, each cell is listed by its raised points, such as "punti 1,4." for U+2809, or as
/// a space.
/// </summary>
public static string Describe(TactileElement element,bool cells=false){Validate(element);var b=element.Braille!;var y=Bounds(element);var t=$"Testo: {element.Text}. {b.Cells.Length} celle a sei punti. Ingombro {FormatMillimetres(y.Width)} per {FormatMillimetres(y.Height)} millimetri, dall'angolo superiore sinistro X{FormatMillimetres(element.X)}, Y{FormatMillimetres(element.Y)}. Diametro {FormatMillimetres(b.Metrics.DotDiameterMm)}, passo punti {FormatMillimetres(b.Metrics.DotPitchMm)}, passo celle {FormatMillimetres(b.Metrics.CellPitchMm)}, margine di rispetto {FormatMillimetres(b.Metrics.ClearanceMm)} millimetri. Liblouis {b.Report.LibraryVersion}, tabella {b.Report.MainTable}. Profilo letterario italiano: convenzioni delle etichette, indicatori e leggibilità richiedono revisione. ";if(cells)t+=string.Join(" ",b.Cells.Select((c,n)=>$"Cella{n+1}: "+(c=='\u2800'?"spazio.":"punti "+string.Join(',',Enumerable.Range(1,6).Where(p=>(c-0x2800&1<<(p-1))!=0))+".")));return t;}
/// <summary>
/// The hash check needs exactly 64 hex digits in either case. Millimetres show up to three decimals
/// in the current culture.
/// </summary>
internal static bool IsSha256Hex(string? c)=>c!=null&&c.Length==64&&c.All(Uri.IsHexDigit);internal static string FormatMillimetres(double c)=>c.ToString("0.###",CultureInfo.CurrentCulture);
}
/// <summary>
/// Cell and Point are 1-based, and X and Y give the dot centre.
/// </summary>
public sealed record TactileBrailleDot(int Cell, int Point, double X, double Y, double Radius);
public sealed record TactileBounds(double Left, double Top, double Right, double Bottom){public double Width=>Right-Left;public double Height=>Bottom-Top;}
}
