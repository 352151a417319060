/*
 * Reads uncompressed partwise MusicXML and turns one part into Unicode braille music text, or
 * lists the parts it finds. Every entry point goes through ReadParts, which buffers at most 2 MiB,
 * parses the XML and matches each part to its part-list entry. ConvertScore then walks the
 * measures in order and keeps divisions, beats and key fifths as state. For each note it calls
 * AppendNote, passing by reference the voice, previous pitch and pending tie, which carry over
 * between notes and measures. Any element or value outside the small supported subset raises
 * BraillePreparationException with a context string naming part, measure and note. Finally each
 * measure becomes one line, and the lines are grouped into pages.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Braille;

public static class MusicXmlBraille
{
    /// <summary>
    /// Size, measure and part limits; the checks themselves use the equal literals 2097152, 2048
    /// and 128 (MaximumParts is the only one referenced by name).
    /// </summary>
    public const int MaximumBytes = 2 * 1024 * 1024;
    public const int MaximumMeasures = 2048;
    public const int MaximumParts = 128;

    /// <summary>
    /// Step is an index 0–6 into "CDEFGAB" and Alteration is in semitones from -2 to 2; value
    /// equality of the whole record is what ties are checked with.
    /// </summary>
    private readonly record struct NotePitch(int Octave, int Step, int Alteration);

    /// <summary>
    /// Whether a note starts and/or ends a tie, merged from the note's tie and tied elements by
    /// ReadTies.
    /// </summary>
    private readonly record struct NoteTie(bool Start, bool Stop);

    /// <summary>
    /// Pairs the public part metadata with the part element whose measures get converted.
    /// </summary>
    private sealed record ScorePart(MusicXmlPart Info, XElement Data);

    private const char Blank = '⠀';
    /// <summary>
    /// Parts come back in part-list order, numbered from 1, or as a single default entry when the
    /// score has one undeclared part.
    /// </summary>
    public static IReadOnlyList<MusicXmlPart> Parts(Stream source)
    {
        return ReadParts(source).Select(part => part.Info)
            .ToArray();
    }

    /// <summary>
    /// Works only when the score holds exactly one part; otherwise ConvertScore throws and
    /// ConvertPart must be used.
    /// </summary>
    public static string Convert(Stream source, int columns = 40, int rows = 25)
    {
        return ConvertScore(source, null, columns, rows);
    }

    public static string ConvertPart(Stream source, string partId, int columns = 40, int rows = 25)
    {
        ArgumentException.ThrowIfNullOrEmpty(partId);
        return ConvertScore(source, partId, columns, rows);
    }

    /// <summary>
    /// Produces one line per measure, plus an extra first line for key and time, and separates
    /// pages of rows lines with form feeds.
    /// </summary>
    private static string ConvertScore(Stream source, string? partId, int columns, int rows)
    {
        // Page geometry is checked before any parsing, so bad sizes fail even on invalid input.
        if (columns < 16 || columns > 120 || rows < 4 || rows > 80)
        {
            throw new BraillePreparationException("Per lo spartito scegliere 16–120 celle per riga e 4–80 righe per pagina.");
        }
        ScorePart[] scoreParts = ReadParts(source);
        ScorePart scorePart;
        if (partId != null)
        {
            scorePart = scoreParts.FirstOrDefault(part => part.Info.Id == partId) ?? throw new BraillePreparationException("La parte selezionata è assente nello spartito MusicXML.");
        }
        else
        {
            if (scoreParts.Length != 1)
            {
                throw new BraillePreparationException("Scegli una parte dello spartito MusicXML.");
            }
            scorePart = scoreParts[0];
        }
        XElement data = scorePart.Data;
        EnsureChildren(data, scorePart.Info.Label, "measure");
        // Taking 2049 is enough to detect more than 2048 measures without materialising a longer
        // list.
        XElement[] measures = data.Elements("measure")
            .Take(2049)
            .ToArray();
        if (measures.Length > 2048 || measures.Length == 0)
        {
            throw Error(scorePart.Info.Label, "la parte deve contenere da 1 a 2048 battute.");
        }
        List<string> lines = new List<string>();
        // Zero means not yet set; the first measure's attributes must set divisions and beats, or
        // the check below throws.
        int divisions = 0;
        int beats = 0;
        int fifths = 0;
        string? voice = null;
        // Pitch of a note whose tie has started but not yet ended; it crosses measure boundaries
        // and must be cleared by the matching next note.
        NotePitch? pendingTie = null;
        for (int measureIndex = 0; measureIndex < measures.Length; measureIndex++)
        {
            XElement measure = measures[measureIndex];
            string context = $"{scorePart.Info.Label}, battuta {measureIndex + 1}";
            EnsureChildren(measure, context, "attributes", "note", "print", "barline");
            XElement? attributes = Optional(measure, "attributes", context);
            if (attributes != null)
            {
                // Attributes must come before every note in document order, because divisions and
                // time apply to the whole measure being checked.
                if (measure.Elements("note")
                    .Any(note => XNode.CompareDocumentOrder(note, attributes) < 0))
                {
                    throw Error(context, "le impostazioni musicali devono precedere le note.");
                }
                ReadAttributes(attributes, context, measureIndex == 0, ref divisions, ref beats, ref fifths);
            }
            if (divisions == 0 || beats == 0)
            {
                throw Error(context, "mancano divisioni e tempo in quarti.");
            }
            if (measureIndex == 0)
            {
                // The heading line is the key signature followed by three cells for the time; e.g.
                // 3/4 in D major (fifths 2) gives two Cell(41) signs then Cell(60), NumberCell(3)
                // = Cell(9) and Cell(50).
                lines.Add(KeySignature(fifths) + string.Create(3, beats, delegate (Span<char> span, int count)
                {
                    span[0] = Cell(60);
                    span[1] = NumberCell(count);
                    span[2] = Cell(50);
                }));
            }
            StringBuilder line = new StringBuilder();
            // When a tie is still open and this line will be the first on a new page (lines.Count
            // is a multiple of rows), the tie cells are repeated at the start of the line.
            if (pendingTie.HasValue && lines.Count % rows == 0)
            {
                AppendTie(line);
            }
            long measureDuration = 0L;
            (int Octave, int Step)? previous = null;
            Dictionary<(int Octave, int Step), int> measureAccidentals = new Dictionary<(int Octave, int Step), int>();
            int noteCount = 0;
            XElement[] notes = measure.Elements("note")
                .ToArray();
            // One flag per note; a true entry drops the value dots from that sixteenth's cell.
            bool[] groupedSixteenths = FindSixteenthGroups(notes, divisions);
            foreach (XElement note in notes)
            {
                // The pre-increment makes noteCount the 1-based number in messages and noteCount -
                // 1 the index into groupedSixteenths.
                string noteContext = $"{context}, nota o pausa {++noteCount}";
                AppendNote(note, noteContext, divisions, fifths, groupedSixteenths[noteCount - 1], measureAccidentals, ref voice, ref previous, ref pendingTie, line, ref measureDuration);
                // Width is checked after each note, so an overlong measure fails at the note that
                // overflows it.
                if (line.Length > columns)
                {
                    throw Error(context, "la battuta supera la larghezza della riga. Aumenta il numero di celle.");
                }
            }
            // Beat-type is always 4, so a full measure lasts beats quarters of divisions units;
            // e.g. 3/4 with divisions 4 must total 12.
            if (noteCount == 0 || measureDuration != (long)beats * divisions)
            {
                throw Error(context, "la durata della battuta non corrisponde al tempo indicato. Le battute incomplete non sono supportate.");
            }
            XElement? barline = Optional(measure, "barline", context);
            if (barline != null)
            {
                EnsureChildren(barline, context, "bar-style");
                string? barStyle = Optional(barline, "bar-style", context)?.Value.Trim();
                // The barline must be on the right (the default when location is absent), and its
                // style must be absent, regular or light-heavy; light-heavy is allowed only on the
                // last measure.
                if ((((string?)barline.Attribute("location")) ?? "right") != "right" || barStyle != null && barStyle != "regular" && barStyle != "light-heavy" || barStyle == "light-heavy" && measureIndex != measures.Length - 1)
                {
                    throw Error(context, "il tipo di stanghetta non è supportato.");
                }
            }
            // A tie still open after the last measure has no target note; otherwise the two
            // closing cells are appended and count toward the width checked next.
            if (measureIndex == measures.Length - 1)
            {
                if (pendingTie.HasValue)
                {
                    throw Error(context, "rimane una legatura di valore senza la nota di arrivo.");
                }
                line.Append(Cell(35)).Append(Cell(5));
            }
            if (line.Length > columns)
            {
                throw Error(context, "la battuta e il segno di fine brano superano la larghezza scelta.");
            }
            lines.Add(line.ToString());
        }
        // E.g. 30 lines with rows 25 gives a page of 25 lines joined by '\n', a '\f', then a page
        // of 5.
        return string.Join('\f',
            lines.Chunk(rows)
                .Select(page => string.Join('\n', page)));
    }

    private static ScorePart[] ReadParts(Stream source)
    {
        // The whole input is copied first, so the size limit holds before the XML parser sees any
        // data.
        ArgumentNullException.ThrowIfNull(source);
        using MemoryStream buffer = CopyLimited(source);
        XmlReaderSettings settings = new XmlReaderSettings();
        // DTDs are skipped and no resolver is set, so external entities and DTD files are never
        // fetched; the character cap bounds the parsed text as well.
        settings.DtdProcessing = DtdProcessing.Ignore;
        settings.XmlResolver = null;
        settings.MaxCharactersInDocument = 2097152L;
        using XmlReader reader = XmlReader.Create(buffer, settings);
        XDocument document;
        try
        {
            document = XDocument.Load(reader, LoadOptions.None);
        }
        catch (XmlException ex)
        {
            throw new BraillePreparationException("MusicXML non valido: " + ex.Message);
        }
        XElement root = document.Root ?? throw new BraillePreparationException("Il file MusicXML è vuoto.");
        if (root.Name != "score-partwise")
        {
            throw new BraillePreparationException("Scegli un file MusicXML partwise non compresso.");
        }
        // Only these top-level children are accepted; metadata such as work or credit is allowed
        // but never read.
        EnsureChildren(root, "Spartito", "work", "movement-number", "movement-title", "identification", "defaults", "credit", "part-list", "part");
        XElement[] parts = root.Elements("part")
            .Take(129)
            .ToArray();
        if (parts.Length > MaximumParts || parts.Length == 0)
        {
            throw Error("Spartito", $"il numero di parti deve essere compreso tra 1 e {MaximumParts}.");
        }
        XElement? partList = Optional(root, "part-list", "Spartito");
        // A single part with no score-part entries is accepted as is, taking its id attribute or
        // "P1" and the name "Strumento".
        if (parts.Length == 1 && (partList == null || !partList.Elements("score-part")
                .Any()))
        {
            string? id = (string?)parts[0].Attribute("id");
            return new ScorePart[1]
            {
                new ScorePart(new MusicXmlPart(string.IsNullOrEmpty(id) ? "P1" : id, "Strumento", 1), parts[0])
            };
        }
        if (partList == null)
        {
            throw Error("Spartito", "manca l’elenco delle parti.");
        }
        // Ordinal keys make ids case-sensitive; a duplicate part id stops conversion here.
        Dictionary<string, XElement> partsById = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (XElement part in parts)
        {
            string key = GetPartId(part);
            if (!partsById.TryAdd(key, part))
            {
                throw Error("Spartito", "due parti hanno lo stesso identificativo.");
            }
        }
        List<ScorePart> result = new List<ScorePart>(parts.Length);
        foreach (XElement scorePart in partList.Elements("score-part"))
        {
            XElement? data;
            // Removing each matched id means a second score-part with the same id finds nothing
            // and throws; any ids left over after the loop are undeclared parts.
            if (!partsById.Remove(GetPartId(scorePart), out data))
            {
                throw Error("Spartito", "l’elenco dichiara una parte doppia o assente.");
            }
            int number = result.Count + 1;
            // Whitespace runs in the part name collapse to single spaces; names longer than 160
            // are cut to 159 characters plus an ellipsis, giving exactly 160.
            string name = string.Join(' ', (scorePart.Element("part-name")?.Value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (name.Length > 160)
            {
                name = name.Substring(0, 159) + "…";
            }
            result.Add(new ScorePart(new MusicXmlPart(GetPartId(scorePart), name.Length != 0 ? name : "Strumento", number), data));
        }
        if (partsById.Count != 0)
        {
            throw Error("Spartito", "almeno una parte musicale non è dichiarata nell’elenco.");
        }
        return result.ToArray();
    }

    /// <summary>
    /// Updates the score-wide state in place; elements that are absent leave the previous values
    /// untouched.
    /// </summary>
    private static void ReadAttributes(XElement attributes, string context, bool firstMeasure, ref int divisions, ref int beats, ref int fifths)
    {
        EnsureChildren(attributes, context, "divisions", "key", "time", "staves", "clef");
        XElement? divisionsElement = Optional(attributes, "divisions", context);
        if (divisionsElement != null)
        {
            divisions = ParseInt(divisionsElement, context, 1, 100000);
        }
        XElement? staves = Optional(attributes, "staves", context);
        // More than one staff is rejected; a staves value of 1 passes.
        if (staves != null && ParseInt(staves, context, 1, 64) != 1)
        {
            throw Error(context, "sono presenti più righi musicali.");
        }
        XElement? key = Optional(attributes, "key", context);
        if (key != null)
        {
            EnsureChildren(key, context, "fifths", "mode");
            int keyFifths = ParseInt(Required(key, "fifths", context), context, -7, 7);
            // The key may be set in the first measure, or repeated later with the same fifths; any
            // other later value throws.
            if (!firstMeasure && keyFifths != fifths)
            {
                throw Error(context, "un cambio di armatura in corso di brano non è ancora supportato.");
            }
            fifths = keyFifths;
        }
        XElement? clef = Optional(attributes, "clef", context);
        if (clef != null)
        {
            EnsureChildren(clef, context, "sign", "line");
            string sign = Required(clef, "sign", context).Value.Trim();
            if (sign != "G" && sign != "F" && sign != "C")
            {
                throw Error(context, "la chiave musicale non è supportata.");
            }
        }
        XElement? time = Optional(attributes, "time", context);
        if (time == null)
        {
            return;
        }
        EnsureChildren(time, context, "beats", "beat-type");
        int timeBeats = ParseInt(Required(time, "beats", context), context, 2, 4);
        bool unsupported;
        // Beat-type must be 4, and once beats is set a later time element must repeat the same
        // count; only the symbol attribute's default or "normal" form passes.
        if (ParseInt(Required(time, "beat-type", context), context, 4, 4) != 4 || beats != 0 && timeBeats != beats)
        {
            unsupported = true;
        }
        else
        {
            string? symbol = (string?)time.Attribute("symbol");
            unsupported = !(symbol == null || symbol == "normal");
        }
        if (unsupported)
        {
            throw Error(context, "sono supportati 2/4, 3/4 e 4/4, senza cambi di tempo.");
        }
        beats = timeBeats;
    }

    /// <summary>
    /// Appends the cells for one note or rest to line, adds its duration to measureDuration, and
    /// updates the cross-note state passed by reference.
    /// </summary>
    private static void AppendNote(XElement note, string context, int divisions, int fifths, bool inSixteenthGroup, Dictionary<(int Octave, int Step), int> measureAccidentals, ref string? currentVoice, ref (int Octave, int Step)? previous, ref NotePitch? pendingTie, StringBuilder line, ref long measureDuration)
    {
        EnsureChildren(note, context, "pitch", "rest", "duration", "voice", "staff", "type", "dot", "stem", "beam", "accidental", "tie", "notations");
        if ((string?)note.Attribute("print-object") == "no")
        {
            throw Error(context, "eventi musicali nascosti non supportati.");
        }
        // A missing voice counts as "1"; the first voice seen fixes the voice for the whole part,
        // since currentVoice persists across measures.
        string voice = (Optional(note, "voice", context)
            ?.Value.Trim()) ??
"1";
        if (currentVoice == null)
        {
            currentVoice = voice;
        }
        if (currentVoice != voice || Optional(note, "staff", context) is XElement staff && ParseInt(staff, context, 1, 64) != 1)
        {
            throw Error(context, "è presente una seconda voce o un secondo rigo.");
        }
        int units;
        int valueDots;
        int restCell;
        // units is the written value in sixteenths; valueDots is a dot mask later ORed into the
        // step cell; restCell is the cell used when the event is a rest.
        switch (Required(note, "type", context).Value.Trim())
        {
            case "whole":
                (units, valueDots, restCell) = (16, 36, 13);
                break;
            case "half":
                (units, valueDots, restCell) = (8, 4, 37);
                break;
            case "quarter":
                (units, valueDots, restCell) = (4, 32, 39);
                break;
            case "eighth":
                (units, valueDots, restCell) = (2, 0, 45);
                break;
            case "16th":
                (units, valueDots, restCell) = (1, 36, 13);
                break;
            default:
                throw Error(context, "durata supportata: intera, metà, quarto, croma o semicroma.");
        }
        bool dotted = Optional(note, "dot", context) != null;
        int duration = ParseInt(Required(note, "duration", context), context, 1, 1000000);
        // duration must equal units × divisions / 4, times 1.5 if dotted; with divisions 4 a
        // quarter needs 8·d = 4·4·2, so d = 4, and a dotted quarter needs 48, so d = 6.
        if (8L * duration != (long)units * divisions * (dotted ? 3 : 2))
        {
            throw Error(context, "durata numerica e durata scritta non concordano.");
        }
        measureDuration += duration;
        // In a recognised sixteenth group, every note but the first is written with the bare step
        // cell.
        if (inSixteenthGroup)
        {
            valueDots = 0;
        }
        XElement? pitch = Optional(note, "pitch", context);
        XElement? rest = Optional(note, "rest", context);
        XElement? accidental = Optional(note, "accidental", context);
        NoteTie tie = ReadTies(note, context);
        // Exactly one of pitch or rest must be present; both or neither throws.
        if (pitch == null == (rest == null))
        {
            throw Error(context, "serve una nota con altezza o una pausa.");
        }
        if (rest != null)
        {
            // Rests cannot carry ties or accidentals, and they cannot fall between two tied notes.
            if (tie.Start || tie.Stop || pendingTie.HasValue || accidental != null)
            {
                throw Error(context, "una pausa non può ricevere un’alterazione o interrompere una legatura di valore.");
            }
            EnsureChildren(rest, context, "display-step", "display-octave");
            if ((string?)rest.Attribute("measure") == "yes")
            {
                throw Error(context, "le pause di battuta intera richiedono la trascrizione specialistica.");
            }
            line.Append(Cell(restCell));
        }
        else
        {
            EnsureChildren(pitch!, context, "step", "octave", "alter");
            string stepName = Required(pitch!, "step", context).Value.Trim();
            // step is the index in "CDEFGAB"; lowercase or multi-letter names give -1 and are
            // rejected.
            int step = ((stepName.Length == 1) ? "CDEFGAB".IndexOf(stepName[0]) : (-1));
            if (step < 0)
            {
                throw Error(context, "altezza della nota non valida.");
            }
            int octave = ParseInt(Required(pitch!, "octave", context), context, 1, 7);
            XElement? alter = Optional(pitch!, "alter", context);
            int alteration = alter != null ? ParseAlter(alter, context) : 0;
            NotePitch current = new NotePitch(octave, step, alteration);
            // A stopping note must have the same pitch as the pending one, and a missing pending
            // tie also fails the comparison; a note that does not stop a tie is rejected if one is
            // pending.
            if (tie.Stop ? pendingTie != current : pendingTie.HasValue)
            {
                throw Error(context, "la legatura di valore deve unire due note consecutive della stessa altezza.");
            }
            int keyAlteration = KeyAlteration(stepName[0], fifths);
            // The expected alteration is the last accidental for this octave and step earlier in
            // the measure, else the one from the key signature.
            int expectedAlteration = CollectionExtensions.GetValueOrDefault(measureAccidentals, (octave, step), keyAlteration);
            if (accidental != null)
            {
                if (ParseAccidental(accidental, context) != alteration)
                {
                    throw Error(context, "l’alterazione scritta non concorda con l’altezza MusicXML.");
                }
                // A written accidental is always printed and then applies to later notes of the
                // same octave and step in this measure.
                line.Append(AccidentalSign(alteration));
                measureAccidentals[(octave, step)] = alteration;
            }
            else if ((!tie.Stop && alteration != expectedAlteration) || (tie.Stop && !previous.HasValue && alteration != keyAlteration))
            {
                line.Append(Cell(16)).Append(AccidentalSign(alteration));
                measureAccidentals[(octave, step)] = alteration;
            }
            // The first note of each measure always gets an octave cell; later notes get one only
            // when NeedsOctaveMark asks for it.
            if (!previous.HasValue || NeedsOctaveMark(previous.GetValueOrDefault(), octave, step))
            {
                int octaveCell;
                switch (octave)
                {
                    case 1:
                        octaveCell = 8;
                        break;
                    case 2:
                        octaveCell = 24;
                        break;
                    case 3:
                        octaveCell = 56;
                        break;
                    case 4:
                        octaveCell = 16;
                        break;
                    case 5:
                        octaveCell = 40;
                        break;
                    case 6:
                        octaveCell = 48;
                        break;
                    default:
                        octaveCell = 32;
                        break;
                }
                line.Append(Cell(octaveCell));
            }
            int stepCell;
            switch (step)
            {
                case 0:
                    stepCell = 25;
                    break;
                case 1:
                    stepCell = 17;
                    break;
                case 2:
                    stepCell = 11;
                    break;
                case 3:
                    stepCell = 27;
                    break;
                case 4:
                    stepCell = 19;
                    break;
                case 5:
                    stepCell = 10;
                    break;
                default:
                    stepCell = 26;
                    break;
            }
            // Step and value masks combine by OR; e.g. C (25) as a quarter (32) gives Cell(57).
            line.Append(Cell(stepCell | valueDots));
            previous = (octave, step);
            // A tie that starts here becomes pending for the next note; otherwise any pending tie
            // was consumed above and is cleared.
            pendingTie = tie.Start ? current : null;
        }
        // The dot cell comes after the note or rest, and tie cells come after the dot.
        if (dotted)
        {
            line.Append(Cell(4));
        }
        if (tie.Start)
        {
            AppendTie(line);
        }
    }

    /// <summary>
    /// Marks notes that are the second to fourth of a group of four plain sixteenths starting on a
    /// beat.
    /// </summary>
    private static bool[] FindSixteenthGroups(XElement[] notes, int divisions)
    {
        bool[] grouped = new bool[notes.Length];
        // With divisions not a multiple of 4, a sixteenth has no whole-number duration, so no
        // group is formed.
        if (divisions % 4 != 0 || notes.Length < 4)
        {
            return grouped;
        }
        (string? Type, int Duration, bool IsRest, bool Dot)[] events = notes.Select(note => (Type: note.Element("type")
                ?.Value.Trim(), Duration: (int.TryParse(note.Element("duration")
                ?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0), IsRest: note.Element("rest") != null, Dot: note.Element("dot") != null))
            .ToArray();
        long position = 0L;
        for (int i = 0; i < events.Length; i++)
        {
            // A group may start only at a position that is a multiple of divisions (on a beat),
            // and only when the note after it is not an eighth.
            if (position % divisions == 0L && i <= events.Length - 4 && (i + 4 == events.Length || events[i + 4].Type != "eighth"))
            {
                bool isGroup = true;
                for (int j = 0; j < 4; j++)
                {
                    var (type, duration, rest, dot) = events[i + j];
                    // All four events must be undotted sixteenths of divisions / 4 units; only the
                    // first of them may be a rest.
                    if (type != "16th" || duration != divisions / 4 || dot || (j != 0 && rest))
                    {
                        isGroup = false;
                        break;
                    }
                }
                if (isGroup)
                {
                    // The first note of the group is left unmarked, so it keeps its value dots.
                    grouped[i + 1] = (grouped[i + 2] = (grouped[i + 3] = true));
                }
            }
            position += events[i].Duration;
        }
        return grouped;
    }

    /// <summary>
    /// Merges the tie elements (stored as performed) with the tied elements under notations (stored
    /// as written); when both say something they must agree, and written wins otherwise.
    /// </summary>
    private static NoteTie ReadTies(XElement note, string context)
    {
        List<XElement> tied = new List<XElement>();
        foreach (XElement notations in note.Elements("notations"))
        {
            EnsureChildren(notations, context, "tied");
            tied.AddRange(notations.Elements("tied"));
        }
        NoteTie performed = ReadTieElements(note.Elements("tie"), context);
        NoteTie written = ReadTieElements(tied, context);
        if (performed != default(NoteTie) && written != default(NoteTie) && performed != written)
        {
            throw Error(context, "le legature scritte e quelle di esecuzione non concordano.");
        }
        if (!(written == default(NoteTie)))
        {
            return written;
        }
        return performed;
    }

    private static int ParseAlter(XElement alter, string context)
    {
        decimal result;
        // Accepts whole-number decimals from -2 to 2, so "1.0" gives 1, while "0.5" or "3" throws.
        if (decimal.TryParse(alter.Value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result) && result >= -2 && result <= 2 && result == decimal.Truncate(result))
        {
            return (int)result;
        }
        throw Error(context, "sono supportate solo alterazioni da due bemolli a due diesis, senza microtoni.");
    }

    private static int ParseAccidental(XElement accidental, string context)
    {
        // Accidentals with child elements, or with cautionary, editorial, parentheses or bracket
        // set to "yes", are rejected.
        if (accidental.HasElements || accidental.Attributes()
            .Any(attribute => attribute.Value == "yes" && attribute.Name.LocalName is "cautionary" or "editorial" or "parentheses" or "bracket"))
        {
            throw Error(context, "l’alterazione di cortesia o editoriale non è ancora supportata.");
        }
        int result;
        switch (accidental.Value.Trim())
        {
            case "flat-flat":
                result = -2;
                break;
            case "flat":
                result = -1;
                break;
            case "natural":
                result = 0;
                break;
            case "sharp":
                result = 1;
                break;
            case "double-sharp":
            case "sharp-sharp":
                result = 2;
                break;
            default:
                throw Error(context, "il segno di alterazione non è supportato.");
        }
        return result;
    }

    private static int KeyAlteration(char step, int fifths)
    {
        // Sharps fall on the first fifths letters of "FCGDAEB"; e.g. fifths 2 makes F and C sharp,
        // since IndexOf('C') = 1 < 2.
        if (fifths > 0 && "FCGDAEB".IndexOf(step) < fifths)
        {
            return 1;
        }
        // Flats use the reverse order "BEADGCF"; e.g. fifths -1 flattens only B.
        if (fifths < 0 && "BEADGCF".IndexOf(step) < -fifths)
        {
            return -1;
        }
        return 0;
    }

    private static string AccidentalSign(int alteration)
    {
        // A nonzero alteration repeats one sign cell once per semitone, e.g. -2 gives two
        // Cell(35); zero gives the single Cell(33).
        if (alteration != 0)
        {
            return new string(Cell((alteration > 0) ? 41 : 35), Math.Abs(alteration));
        }
        return Cell(33).ToString();
    }

    private static string KeySignature(int fifths)
    {
        // Up to three sharps or flats are written as repeated sign cells; zero gives an empty
        // string.
        if (Math.Abs(fifths) <= 3)
        {
            if (fifths != 0)
            {
                return new string(Cell((fifths > 0) ? 41 : 35), Math.Abs(fifths));
            }
            return "";
        }
        // Four to seven sharps or flats use three cells: Cell(60), the count as a NumberCell, then
        // the sign.
        return string.Create(3, fifths, delegate (Span<char> span, int count)
        {
            span[0] = Cell(60);
            span[1] = NumberCell(Math.Abs(count));
            span[2] = Cell((count > 0) ? 41 : 35);
        });
    }

    /// <summary>
    /// Only 1 to 7 are mapped, which covers the time counts 2–4 and key counts 4–7 that callers
    /// pass.
    /// </summary>
    private static char NumberCell(int number)
    {
        int dots;
        switch (number)
        {
            case 1:
                dots = 1;
                break;
            case 2:
                dots = 3;
                break;
            case 3:
                dots = 9;
                break;
            case 4:
                dots = 25;
                break;
            case 5:
                dots = 17;
                break;
            case 6:
                dots = 11;
                break;
            case 7:
                dots = 27;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(number));
        }
        return Cell(dots);
    }

    private static void AppendTie(StringBuilder line)
    {
        // The same two cells serve both after a starting note and at the start of a new page while
        // a tie is open.
        line.Append(Cell(8)).Append(Cell(9));
    }

    /// <summary>
    /// Works on the diatonic distance between the two notes, with seven steps per octave.
    /// </summary>
    private static bool NeedsOctaveMark((int Octave, int Step) prior, int octave, int step)
    {
        // E.g. G4 to C5 is |7 + 0 - 4| = 3, which crosses an octave and needs a mark; C4 to G4 is
        // 4 within one octave and does not.
        int distance = Math.Abs((octave - prior.Octave) * 7 + step - prior.Step);
        if (distance < 5)
        {
            if (distance >= 3)
            {
                return octave != prior.Octave;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unicode braille patterns start at U+2800 (10240), and the low bits give dots 1 to 8, so dots
    /// must be a mask from 0 to 255.
    /// </summary>
    private static char Cell(int dots)
    {
        return (char)(10240 + dots);
    }

    private static XElement? Optional(XElement parent, string name, string context)
    {
        // Taking two children is enough to tell none, one or a repeated element apart.
        XElement[] found = parent.Elements(name)
            .Take(2)
            .ToArray();
        XElement? result;
        switch (found.Length)
        {
            case 0:
                result = null;
                break;
            case 1:
                result = found[0];
                break;
            default:
                throw Error(context, "elemento ripetuto: " + name + ".");
        }
        return result;
    }

    private static XElement Required(XElement parent, string name, string context)
    {
        return Optional(parent, name, context) ?? throw Error(context, "manca l’elemento MusicXML " + name + ".");
    }

    /// <summary>
    /// Leading and trailing whitespace and a sign are accepted; values outside minimum..maximum
    /// throw, with the range in the message.
    /// </summary>
    private static int ParseInt(XElement element, string context, int minimum, int maximum)
    {
        if (int.TryParse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result >= minimum && result <= maximum)
        {
            return result;
        }
        throw Error(context, $"valore di {element.Name.LocalName} non supportato ({minimum}–{maximum}).");
    }

    private static void EnsureChildren(XElement element, string context, params string[] allowed)
    {
        foreach (XElement child in element.Elements())
        {
            // Any child in a namespace, or with a local name outside the list, stops conversion;
            // the names are compared ordinally.
            if (child.Name.Namespace != XNamespace.None || !allowed.Contains(child.Name.LocalName, StringComparer.Ordinal))
            {
                throw Error(context, "l’elemento MusicXML " + child.Name.LocalName + " non è supportato. Conversione interrotta.");
            }
        }
    }

    private static MemoryStream CopyLimited(Stream source)
    {
        MemoryStream memoryStream = new MemoryStream();
        byte[] buffer = new byte[8192];
        while (true)
        {
            // Reads in 8 KiB chunks until the source returns 0.
            int read = source.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }
            // 2097152 is 2 × 1024 × 1024, the same value as MaximumBytes; a file of exactly that
            // size is accepted, and one byte more throws after the buffer is disposed.
            if (memoryStream.Length + read > 2097152)
            {
                memoryStream.Dispose();
                throw new BraillePreparationException("Il file MusicXML supera 2 MiB.");
            }
            memoryStream.Write(buffer, 0, read);
        }
        // The copy is rewound so the XML reader starts at the first byte.
        memoryStream.Position = 0L;
        return memoryStream;
    }

    private static BraillePreparationException Error(string context, string message)
    {
        return new BraillePreparationException(context + ": " + message);
    }

    internal static string GetPartId(XElement part)
    {
        string? id = (string?)part.Attribute("id");
        // Ids must be non-blank and at most 240 characters; the value is returned untrimmed, so
        // ids differing only in whitespace stay distinct.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 240)
        {
            throw Error("Spartito", "identificativo della parte assente o troppo lungo.");
        }
        return id;
    }

    private static NoteTie ReadTieElements(IEnumerable<XElement> elements, string context)
    {
        bool start = false;
        bool stop = false;
        foreach (XElement item in elements)
        {
            // Each element must be empty and visible, with no time-only attribute.
            if (item.HasElements || item.Value.Trim()
                .Length != 0 || item.Attribute("time-only") != null || (string?)item.Attribute("print-object") == "no")
            {
                throw Error(context, "la legatura di valore contiene opzioni non supportate.");
            }
            // At most one start and one stop are accepted; a stop after a start in the same list,
            // a repeated type, or any other or missing type throws.
            switch ((string?)item.Attribute("type"))
            {
                case "start":
                    if (!start)
                    {
                        start = true;
                        continue;
                    }
                    break;
                case "stop":
                    if (!stop && !start)
                    {
                        stop = true;
                        continue;
                    }
                    break;
            }
            throw Error(context, "sono ammesse solo legature di valore semplici, da una nota alla successiva.");
        }
        return new NoteTie(start, stop);
    }
}
