/*
 * Builds a DAISY 2.02 audio-with-full-text book from a document whose paragraphs were each
 * narrated into a separate PCM WAV file. PrepareDocument drops blank paragraphs, guarantees a
 * leading level-one heading and enforces limits. Callers must narrate exactly that prepared
 * paragraph list. Build re-runs PrepareDocument and rejects any document it would change, so WAV i
 * always belongs to paragraph i. Build validates and copies the WAVs into a hidden staging folder,
 * writes content.html, ncc.html and book.smil, then moves the folder to the destination; a failure
 * deletes the staging folder.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Talbelix.Documenti.Core.Audio;

public static class Daisy202Builder
{
    private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";
    /// <summary>
    /// Counted after blank paragraphs are removed and any title heading is inserted.
    /// </summary>
    public const int MaximumParagraphs = 10_000;

    /// <summary>
    /// Returns a copy whose Paragraphs are the non-blank ones, prefixed with a Heading1 when
    /// needed; throws InvalidDataException instead of silently altering content.
    /// </summary>
    public static DocumentContent PrepareDocument(DocumentContent document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // DAISY 2.02 has no stable table model here; never omit or linearize
        // complex content behind the reader's back. Callers that truly choose a
        // text-only export must make it their own prior, reviewed decision.
        if (document.Tables is { Count: > 0 } || document.Notes is { Count: > 0 } || document.Images is { Count: > 0 })
            throw new InvalidDataException("Questa esportazione DAISY supporta paragrafi e titoli. Tabelle, note e immagini richiedono prima una copia testuale completa e verificata, per evitare omissioni silenziose.");
        // Casting to int gives the heading level, so this rejects Heading7 to Heading9; it checks
        // all paragraphs, including blank ones that are dropped later.
        if (document.Paragraphs.Any(p => (int)p.Style > 6))
            throw new InvalidDataException("DAISY 2.02 supporta titoli fino al sesto livello. Il documento contiene titoli più profondi: preparare e verificare una copia con gerarchia ridotta prima della narrazione. Nessun titolo è stato modificato automaticamente.");
        var paragraphs = document.Paragraphs.Where(p => !string.IsNullOrWhiteSpace(p.Text)).ToList();
        if (paragraphs.Count == 0) throw new InvalidDataException("Il documento non contiene testo da narrare.");
        // Example: Title empty and paragraphs [Normal "Ciao"] become [Heading1 "Documento", Normal
        // "Ciao"]. This ensures Build always has at least one heading, so its depth Max never sees
        // an empty sequence.
        if (paragraphs[0].Style != ParagraphStyle.Heading1)
            paragraphs.Insert(0, new Paragraph(string.IsNullOrWhiteSpace(document.Title) ? "Documento" : document.Title,
                ParagraphStyle.Heading1));
        // Runs after the insertion, so the added title counts; lengths are summed as long so a
        // huge total cannot overflow.
        if (paragraphs.Count > MaximumParagraphs || paragraphs.Sum(p => (long)p.Text.Length) > 2_000_000)
            throw new InvalidDataException("Documento oltre il limite DAISY: diecimila paragrafi o due milioni di caratteri.");
        // Catches out-of-range style values, such as negative ones, which pass the depth check
        // above.
        if (paragraphs.Any(p => !Enum.IsDefined(p.Style))) throw new InvalidDataException("Livello di titolo non valido.");
        return document with { Paragraphs = paragraphs.ToArray() };
    }

    public static DaisyBuildResult Build(DocumentContent? preparedDocument, IReadOnlyList<string> paragraphWavPaths, string destination, string narrator = "Sintesi vocale locale", CancellationToken cancellationToken = default)
    {
        // A null argument makes PrepareDocument throw ArgumentNullException. An already prepared
        // document comes back with the same Paragraph instances in the same order, so the
        // comparison passes only for input that needed no changes.
        var document = PrepareDocument(preparedDocument!);
        if (!document.Paragraphs.SequenceEqual(preparedDocument!.Paragraphs))
            throw new InvalidDataException("Preparare il documento con PrepareDocument prima di generare un WAV per ciascun paragrafo.");
        if (paragraphWavPaths.Count != document.Paragraphs.Count)
            throw new InvalidDataException("Ogni paragrafo richiede esattamente un file WAV PCM.");
        destination = Path.GetFullPath(destination);
        // Nothing is ever overwritten, and Directory.Move below also needs a target that does not
        // exist.
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("La destinazione DAISY esiste già. Scegliere una nuova cartella.");
        var parent = Path.GetDirectoryName(destination) ?? throw new InvalidDataException("Destinazione non valida.");
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("La cartella che conterrà il libro non esiste.");
        // Staging sits in the destination's parent so the final Directory.Move stays on one
        // volume; a GUID name avoids collisions with other builds.
        string staging = Path.Combine(parent, ".talbelix-daisy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var durations = new List<TimeSpan>();
            long total = 0;
            // Files are named p00001.wav onward, and the size cap is checked after each copy.
            // Duration is read from the copy rather than the source, so the measured file is the
            // one that ships.
            for (int i = 0; i < paragraphWavPaths.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string dest = Path.Combine(staging, FileName(i));
                File.Copy(paragraphWavPaths[i], dest);
                total += new FileInfo(dest).Length;
                if (total > 4L * 1024 * 1024 * 1024) throw new InvalidDataException("L’audio DAISY supera il limite di quattro gigabyte.");
                durations.Add(ReadPcmWave(dest).Duration);
            }
            var totalTime = TimeSpan.FromTicks(durations.Sum(d => d.Ticks));
            string uid = "urn:uuid:" + Guid.NewGuid();
            string title = string.IsNullOrWhiteSpace(document.Title) ? "Documento" : document.Title;
            // Headings only, paired with their paragraph index, so NCC entries can link to the
            // matching SMIL par.
            var tableItems = document.Paragraphs.Select((p, i) => (p, i)).Where(x => x.p.Style != ParagraphStyle.Normal).ToArray();

            // Each paragraph becomes p or h1 to h6 with id p{i}; the SMIL text elements point at
            // these ids.
            var content = new XElement(Xhtml + "html", new XAttribute("lang", "it"), new XAttribute(XNamespace.Xml + "lang", "it"),
                new XElement(Xhtml + "head", new XElement(Xhtml + "title", title), Ncc("dc:identifier", uid)),
                new XElement(Xhtml + "body", document.Paragraphs.Select((p, i) => new XElement(Xhtml + (p.Style == ParagraphStyle.Normal ? "p" : "h" + (int)p.Style),
                    new XAttribute("id", ID(i)), p.Text))));
            Save(Path.Combine(staging, "content.html"), content);

            // tocItems is the heading count and depth is the deepest heading level. files counts
            // every WAV plus content.html, ncc.html and book.smil.
            var head = new XElement(Xhtml + "head", new XElement(Xhtml + "title", title), Ncc("dc:title", title),
                Ncc("dc:creator", document.Author), Ncc("dc:date", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Ncc("dc:format", "Daisy 2.02"), Ncc("dc:identifier", uid), Ncc("dc:language", "it"),
                Ncc("dc:publisher", "Talbelix"), Ncc("ncc:charset", "utf-8"), Ncc("ncc:generator", "Syvolor"),
                Ncc("ncc:narrator", narrator), Ncc("ncc:multimediaType", "audioFullText"),
                Ncc("ncc:tocItems", tableItems.Length.ToString(CultureInfo.InvariantCulture)),
                Ncc("ncc:totalTime", Clock(totalTime)), Ncc("ncc:pageFront", "0"), Ncc("ncc:pageNormal", "0"), Ncc("ncc:pageSpecial", "0"),
                Ncc("ncc:depth", tableItems.Max(x => (int)x.p.Style).ToString(CultureInfo.InvariantCulture)),
                Ncc("ncc:files", (durations.Count + 3).ToString(CultureInfo.InvariantCulture)));
            var body = new XElement(Xhtml + "body", tableItems.Select(x => new XElement(Xhtml + ("h" + (int)x.p.Style),
                new XAttribute("id", "ncc" + x.i), new XElement(Xhtml + "a", new XAttribute("href", "book.smil#" + Par(x.i)), x.p.Text))));
            Save(Path.Combine(staging, "ncc.html"), new XElement(Xhtml + "html", new XAttribute("lang", "it"), new XAttribute(XNamespace.Xml + "lang", "it"), head, body));

            // One SMIL file with a single seq; each par pairs a paragraph's text fragment with its
            // whole WAV. Example: a 2.5 s clip gets clip-end "npt=2.500s".
            var smil = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XDocumentType("smil", "-//W3C//DTD SMIL 1.0//EN", "http://www.w3.org/TR/REC-smil/SMIL10.dtd", null),
                new XElement("smil", new XElement("head", Smil("dc:format", "Daisy 2.02"), Smil("dc:identifier", uid), Smil("dc:title", title),
                    Smil("ncc:totalElapsedTime", "00:00:00"), Smil("ncc:timeInThisSmil", Clock(totalTime))),
                    new XElement("body", new XElement("seq", new XAttribute("dur", Duration(totalTime)),
                        document.Paragraphs.Select((p, i) => new XElement("par", new XAttribute("id", Par(i)), new XAttribute("endsync", "last"),
                            new XElement("text", new XAttribute("id", "text" + i), new XAttribute("src", "content.html#" + ID(i))),
                            new XElement("audio", new XAttribute("id", "audio" + i), new XAttribute("src", FileName(i)),
                                new XAttribute("clip-begin", "npt=0.000s"), new XAttribute("clip-end", "npt=" + Duration(durations[i])))))))));
            Save(Path.Combine(staging, "book.smil"), smil);
            // Last cancellation point; once the folder has moved, the build is complete.
            cancellationToken.ThrowIfCancellationRequested();
            // After the move the staging path no longer exists, so the finally block deletes
            // nothing.
            Directory.Move(staging, destination);
            return new DaisyBuildResult(destination, totalTime, durations.Count, new[]
            {
                "Pacchetto DAISY 2.02 audioFullText costruito con sincronizzazione per paragrafo. Non è stato eseguito un validatore DAISY esterno.",
                "La riproduzione e la navigazione richiedono prove su lettori DAISY reali. Nessuna certificazione di conformità è dichiarata.",
                "I paragrafi vuoti vengono omessi; se necessario viene aggiunto e narrato un titolo iniziale. La pronuncia può differire dal testo visualizzato."
            });
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
    }

    /// <summary>Validates a local PCM WAV container.</summary>
    public static PcmWaveInfo ReadPcmWave(string path)
    {
        using var input = File.OpenRead(path);
        using var reader = new BinaryReader(input, System.Text.Encoding.ASCII, leaveOpen: true);
        static string fourCC(BinaryReader r) => System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
        // 44 bytes is the smallest canonical header: the RIFF header, a 16-byte fmt chunk and a
        // data chunk header.
        if (input.Length < 44 || fourCC(reader) != "RIFF") throw new InvalidDataException("Il file audio non è RIFF WAV.");
        uint riffSize = reader.ReadUInt32();
        // The declared RIFF size plus its 8 header bytes must fit in the file; ulong prevents uint
        // overflow.
        if (fourCC(reader) != "WAVE" || riffSize + 8UL > (ulong)input.Length) throw new InvalidDataException("Intestazione WAV non valida.");
        ushort channels = 0, bits = 0, blockAlign = 0; uint rate = 0, byteRate = 0; long dataBytes = 0; bool pcm = false, formatSeen = false, dataSeen = false;
        // Chunks are read only up to the declared RIFF end; any trailing bytes are ignored.
        long end = checked((long)(riffSize + 8UL));
        while (input.Position + 8 <= end)
        {
            string id = fourCC(reader); uint size = reader.ReadUInt32(); long body = input.Position; long next = checked(body + size);
            // RIFF pads odd-sized chunks with one byte, so the padded extent must fit too.
            if (next + (size & 1U) > end) throw new InvalidDataException("Chunk WAV troncato.");
            if (id == "fmt ")
            {
                // Sizes above 16 (extended fmt) are accepted; the extra bytes are skipped by the
                // seek below.
                if (size < 16 || formatSeen) throw new InvalidDataException("Formato WAV incompleto o duplicato.");
                // Format tag 1 means integer PCM.
                formatSeen = true; pcm = reader.ReadUInt16() == 1; channels = reader.ReadUInt16(); rate = reader.ReadUInt32(); byteRate = reader.ReadUInt32(); blockAlign = reader.ReadUInt16(); bits = reader.ReadUInt16();
            }
            else if (id == "data") { if (dataSeen) throw new InvalidDataException("I WAV con più blocchi audio non sono supportati."); dataSeen = true; dataBytes = size; }
            // Seeks past the chunk and its pad byte, whatever was consumed.
            input.Position = next + (size & 1U);
        }
        // With no fmt chunk, pcm stays false, and with no data chunk, dataBytes stays 0, so both
        // fail here. Example: 16-bit stereo at 44100 Hz needs blockAlign 4 and byteRate 176400,
        // and the data must be a whole number of 4-byte frames.
        if (!pcm || channels is < 1 or > 2 || bits is not (8 or 16 or 24) || rate is < 8000 or > 192000 || blockAlign != channels * (bits / 8) || byteRate != rate * blockAlign || dataBytes <= 0 || dataBytes % blockAlign != 0)
            throw new InvalidDataException("Serve un WAV PCM valido, mono/stereo, 8/16/24 bit, con durata positiva.");
        // Example: 441000 data bytes at byteRate 176400 give 2.5 seconds.
        return new PcmWaveInfo(channels, checked((int)rate), bits, dataBytes, TimeSpan.FromSeconds((double)dataBytes / byteRate));
    }

    /// <summary>
    /// Index 0 gives p00001.wav.
    /// </summary>
    private static string FileName(int index) => $"p{index + 1:D5}.wav";
    private static string ID(int index) => "p" + index;
    private static string Par(int index) => "par" + index;
    /// <summary>
    /// Hours do not wrap at 24: 25 h 3 min 4 s gives "25:03:04".
    /// </summary>
    private static string Clock(TimeSpan t) => $"{(long)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
    /// <summary>
    /// Invariant culture keeps the decimal point: 2.5 s gives "2.500s".
    /// </summary>
    private static string Duration(TimeSpan t) => t.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "s";
    private static XElement Ncc(string name, string value) => new(Xhtml + "meta", new XAttribute("name", name), new XAttribute("content", value));
    /// <summary>
    /// SMIL meta elements have no namespace, unlike the XHTML ones from Ncc.
    /// </summary>
    private static XElement Smil(string name, string value) => new("meta", new XAttribute("name", name), new XAttribute("content", value));
    /// <summary>
    /// Wraps an XHTML root in an XHTML 1.0 Transitional doctype with a UTF-8 declaration.
    /// </summary>
    private static void Save(string path, XElement root) => Save(path, new XDocument(new XDeclaration("1.0", "utf-8", null),
        new XDocumentType("html", "-//W3C//DTD XHTML 1.0 Transitional//EN", "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd", null), root));
    private static void Save(string path, XDocument document)
    {
        // UTF-8 without a byte-order mark.
        using var writer = XmlWriter.Create(path, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true });
        document.Save(writer);
    }
}
