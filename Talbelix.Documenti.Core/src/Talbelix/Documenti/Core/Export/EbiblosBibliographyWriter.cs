/*
 * Writes edited title, author and five metadata fields into the XML embedded in an eBiblos source.
 * The body goes through EbiblosSourceWriter with the original bibliographic values. The public
 * method checks the changed fields and reads the XML from a 4-byte little-endian length at offset
 * 10, with the text starting at offset 14. Analyze's character spans then turn each change into a
 * TextPatch that touches only the affected elements. Patches are applied in start order, the
 * length prefix is rewritten and every byte after the XML is copied unchanged; the copy is then
 * re-read and rejected unless body, records, fragments and field values come back as expected.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

public static class EbiblosBibliographyWriter
{
    /// <summary>
    /// Name is the slash-joined element path from the root, e.g. "Biblos/Bibliography/title". Start
    /// and OpenEnd index the '&lt;' and '&gt;' of the opening tag, CloseStart the '&lt;' of the
    /// closing tag and End one past its '&gt;'. For a self-closing tag CloseStart equals OpenEnd
    /// and Empty is true.
    /// </summary>
    private sealed record BibliographySpan(string Name, int Start, int OpenEnd, int CloseStart, int End, bool Empty);
    /// <summary>
    /// Replaces Length characters of the XML text from Start with Value; a Length of zero is a pure
    /// insertion.
    /// </summary>
    private sealed record TextPatch(int Start, int Length, string Value);
    /// <summary>
    /// No byte-order mark, and it throws on invalid input: unpaired surrogates fail when encoding,
    /// and malformed bytes fail when the XML is decoded.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Null and whitespace-only both become "", so a field going from null to "  " does not count
    /// as changed.
    /// </summary>
    internal static string BlankToEmpty(string value) => string.IsNullOrWhiteSpace(value) ? "" : value;

    public static EbiblosBibliographicRewriteResult FromEditedDocument(byte[] originalBytes, DocumentContent edited)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        if (originalBytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        // Works on a private copy, so changes the caller makes to the array later do not reach the
        // parsed or written data.
        var source = originalBytes.ToArray();
        var original = EbiblosTextRecovery.FromBytes(source, true);
        var before = original.Document;
        DocumentModel.Validate(edited);
        var editedMetadata = edited.Metadata ?? throw new InvalidDataException("Conservare i metadati e la provenienza della sorgente.");
        var beforeMetadata = before.Metadata;
        // The seven bibliographic values are reset to the originals, so the body writer sees only
        // body edits; those fields are patched into the XML below.
        var bodyInput = edited with
        {
            Title = before.Title, Author = before.Author,
            Metadata = editedMetadata with
            {
                Language = beforeMetadata.Language, Subject = beforeMetadata.Subject, Description = beforeMetadata.Description,
                Publisher = beforeMetadata.Publisher, Copyright = beforeMetadata.Copyright
            }
        };
        var body = EbiblosSourceWriter.FromEditedDocument(source, bodyInput);

        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = BlankToEmpty(edited.Title), ["creator"] = BlankToEmpty(edited.Author),
            ["subject"] = BlankToEmpty(editedMetadata.Subject), ["description"] = BlankToEmpty(editedMetadata.Description),
            ["publisher"] = BlankToEmpty(editedMetadata.Publisher), ["copyright"] = BlankToEmpty(editedMetadata.Copyright),
            ["language"] = BlankToEmpty(editedMetadata.Language),
        };
        var beforeFields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = BlankToEmpty(before.Title), ["creator"] = BlankToEmpty(before.Author),
            ["subject"] = BlankToEmpty(beforeMetadata.Subject), ["description"] = BlankToEmpty(beforeMetadata.Description),
            ["publisher"] = BlankToEmpty(beforeMetadata.Publisher), ["copyright"] = BlankToEmpty(beforeMetadata.Copyright),
            ["language"] = BlankToEmpty(beforeMetadata.Language),
        };
        var changed = fields.Where(field => field.Value != beforeFields[field.Key]).ToArray();

        foreach (var field in changed)
        {
            // Only changed fields are checked, so unchanged original values pass even if they
            // would fail these checks.
            if (field.Value.Length > 20000) throw new InvalidDataException("Campo bibliografico oltre20000caratteri.");
            // VerifyXmlChars rejects characters XML cannot carry, and the strict encoder rejects
            // unpaired surrogates; both become InvalidDataException.
            try
            {
                XmlConvert.VerifyXmlChars(field.Value);
                Utf8.GetByteCount(field.Value);
            }
            catch (Exception ex) when (ex is XmlException or EncoderFallbackException)
            {
                throw new InvalidDataException("Metadato con caratteri Unicode non validi.", ex);
            }
            if (field.Key == "language" && field.Value.Length > 0)
            {
                try
                {
                    // The code must round-trip: "it-it" resolves to a culture named "it-IT", which
                    // differs, so it is rejected. It must also appear among the enumerated
                    // cultures.
                    if (CultureInfo.GetCultureInfo(field.Value).Name != field.Value ||
                        !CultureInfo.GetCultures(CultureTypes.AllCultures).Any(culture => culture.Name == field.Value))
                        throw new InvalidDataException("Usare un codice lingua canonico, per esempio it-IT.");
                }
                catch (CultureNotFoundException ex)
                {
                    throw new InvalidDataException("Lingua bibliografica non riconosciuta.", ex);
                }
            }
        }

        // With nothing changed, the body writer's bytes are returned as they are, with a count of
        // zero.
        if (changed.Length == 0) return BuildResult(body.Bytes, body.Recovery, 0);

        // The first ten bytes are kept as they are, followed by the XML length and the XML. The
        // checked cast throws if the stored length exceeds int.MaxValue.
        var oldLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(body.Bytes.AsSpan(10, 4)));
        var xml = Utf8.GetString(body.Bytes, 14, oldLength);
        var xmlText = EbiblosMetadataBuilder.OpenTextReader(xml);
        using var reader = XmlReader.Create(xmlText, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 * 1024 * 1024
        });
        // Only direct Bibliography children of the root count; two or more throw, because there is
        // no way to pick one.
        var roots = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root!
            .Elements("Bibliography").ToArray();
        if (roots.Length > 1) throw new InvalidDataException("Bibliografie originali multiple: nessuna scelta automatica.");

        // XDocument gives the structure checks, Analyze the text offsets. Single throws unless
        // exactly one element has the path "Biblos", so the root must carry that name.
        var spans = Analyze(xml);
        var bibliosSpan = spans.Single(span => span.Name == "Biblos");
        var bibliographySpan = spans.SingleOrDefault(span => span.Name == "Biblos/Bibliography");
        var patches = new List<TextPatch>();
        var appended = new StringBuilder();
        foreach (var field in changed)
        {
            // element is null when there is no Bibliography, which leaves fieldElements empty and
            // sends every changed field to appended.
            var element = roots.SingleOrDefault();
            var fieldElements = element?.Elements(field.Key).ToArray() ?? [];
            // Only a single plain-text element may be rewritten. Attributes, child elements,
            // comments or processing instructions make it throw, while CDATA passes because XCData
            // derives from XText.
            if (fieldElements.Length > 1 || fieldElements.Any(item => item.HasAttributes || item.HasElements || item.Nodes().Any(node => node is not XText)))
                throw new InvalidDataException("Campo bibliografico originale duplicato, strutturato o annotato: conservato senza riscrittura.");
            var escaped = Escape(field.Value);
            if (fieldElements.Length == 0)
            {
                // Missing fields are gathered and inserted together in one patch below.
                appended.Append('<').Append(field.Key).Append('>').Append(escaped).Append("</").Append(field.Key).Append('>');
                continue;
            }
            var span = spans.Single(item => item.Name == "Biblos/Bibliography/" + field.Key);
            // In `<title/>`, OpenEnd-1 is the '/', so "/>" becomes ">value</title>". Otherwise
            // only the inner text is replaced: for `<title>Old</title>` at 0, OpenEnd 6 and
            // CloseStart 10 give start 7 and length 3, covering "Old".
            if (span.Empty) patches.Add(new TextPatch(span.OpenEnd - 1, 2, ">" + escaped + "</" + field.Key + ">"));
            else patches.Add(new TextPatch(span.OpenEnd + 1, span.CloseStart - span.OpenEnd - 1, escaped));
        }
        // New elements go just before the existing Bibliography's closing tag, or, when none
        // exists, inside a new Bibliography at the end of Biblos.
        if (appended.Length > 0)
        {
            if (bibliographySpan is not null) AddPatch(bibliographySpan, appended.ToString(), "Bibliography");
            else AddPatch(bibliosSpan, "<Bibliography>" + appended + "</Bibliography>", "Biblos");
        }

        var patched = new StringBuilder(xml.Length);
        var at = 0;
        // at marks the end of the last replaced range; a patch starting before it overlaps and
        // throws.
        foreach (var patch in patches.OrderBy(item => item.Start))
        {
            if (patch.Start < at) throw new InvalidDataException("Intervalli XML bibliografici sovrapposti.");
            patched.Append(xml, at, patch.Start - at).Append(patch.Value);
            at = patch.Start + patch.Length;
        }
        patched.Append(xml, at, xml.Length - at);
        var xmlBytes = Utf8.GetBytes(patched.ToString());
        // Caps the rewritten XML at 2 MiB and the whole result at the same 32 MiB allowed for the
        // input.
        if (xmlBytes.Length > 2 * 1024 * 1024 || (long)body.Bytes.Length - oldLength + xmlBytes.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("La copia eBiblos supera i limiti XML o archivio.");

        using var output = new MemoryStream();
        output.Write(body.Bytes.AsSpan(0, 10));
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, checked((uint)xmlBytes.Length));
        output.Write(length);
        output.Write(xmlBytes);
        output.Write(body.Bytes.AsSpan(14 + oldLength));
        var bytes = output.ToArray();
        var reloaded = EbiblosTextRecovery.FromBytes(bytes, true);
        EbiblosRecoveryLedgerService.Validate(reloaded.Document, reloaded.Ledger);
        // Everything after the XML must match the body writer's output byte for byte.
        if (!bytes.AsSpan(14 + xmlBytes.Length).SequenceEqual(body.Bytes.AsSpan(14 + oldLength)))
            throw new InvalidDataException("Il corpo RVF non è stato conservato byte per byte.");
        // The reloaded title, author and metadata are copied onto the body result before the JSON
        // comparison, so those are the only parts allowed to differ.
        if (JsonSerializer.Serialize(body.Recovery.Document with {
                Title = reloaded.Document.Title, Author = reloaded.Document.Author,
                Metadata = reloaded.Document.Metadata
            }) != JsonSerializer.Serialize(reloaded.Document) || body.Recovery.Records != reloaded.Records ||
            body.Recovery.TextFragments != reloaded.TextFragments)
            throw new InvalidDataException("Struttura o contenuto RVF modificati dall’aggiornamento bibliografico.");
        var d = reloaded.Document; var m = d.Metadata;
        // Reloaded values are compared position by position with fields.Values; title and author
        // are not blank-normalized on this side.
        if (!new[] { d.Title, d.Author, BlankToEmpty(m.Subject), BlankToEmpty(m.Description), BlankToEmpty(m.Publisher), BlankToEmpty(m.Copyright), BlankToEmpty(m.Language) }
                .SequenceEqual(fields.Values)) throw new InvalidDataException("La copia non restituisce i metadati bibliografici attesi.");
        return BuildResult(bytes, reloaded, changed.Length);

        // An empty target has its "/>" replaced. Otherwise the content is inserted with zero
        // length at CloseStart, so it lands after any existing children.
        void AddPatch(BibliographySpan target, string content, string name)
        {
            if (target.Empty)
            {
                patches.Add(new TextPatch(target.OpenEnd - 1, 2, ">" + content + "</" + name + ">"));
                return;
            }
            patches.Add(new TextPatch(target.CloseStart, 0, content));
        }

        // Pairs the original source hash with the hash from the given recovery and adds the body
        // writer's changed fragments plus three fixed notes.
        EbiblosBibliographicRewriteResult BuildResult(byte[] resultBytes, EbiblosRecoveryResult recovery, int changedCount) =>
            new(resultBytes, original.SourceSha256, recovery.SourceSha256, body.ChangedFragments, changedCount, recovery,
                new[]
                {
                    "Campi bibliografici modificati: " + changedCount + ". Modifiche XML circoscritte ai campi richiesti e alla loro struttura bibliografica; lunghezza XML aggiornata e altri dati originali conservati.",
                    "Nel corpo sono ammesse correzioni Unicode o ASCII stampabili a lunghezza e griglia di caratteri invariate. Il resto del corpo RVF rimane identico.",
                    "La copia è stata riletta da Talbelix e il registro di provenienza rigenerato. Non è una certificazione di compatibilità completa con Biblos; dati derivati e riferimenti al vecchio titolo non vengono ricalcolati."
                });
    }

    /// <summary>
    /// '&amp;' goes first so the entities added by later replacements are not escaped again. '\r'
    /// becomes a character reference because XML parsers turn a literal CR into LF. Quotes stay,
    /// since values go only into element content.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\r", "&#xD;", StringComparison.Ordinal);

    /// <summary>
    /// Scans raw text for tags without resolving entities. A span is added when its element closes,
    /// so children come before their parents.
    /// </summary>
    private static List<BibliographySpan> Analyze(string text)
    {
        var spans = new List<BibliographySpan>();
        var stack = new Stack<(string Name, string Path, int Start, int OpenEnd)>();
        var index = 0;
        while (index < text.Length)
        {
            if (text[index] != '<') { index++; continue; }
            // Comments, CDATA and processing instructions are skipped whole; Find returns the
            // index just after the marker. Any other "<!" form, such as a DOCTYPE, throws.
            if (text.AsSpan(index).StartsWith("<!--")) { index = Find("-->", index + 4); continue; }
            if (text.AsSpan(index).StartsWith("<![CDATA[")) { index = Find("]]>", index + 9); continue; }
            if (text.AsSpan(index).StartsWith("<?")) { index = Find("?>", index + 2); continue; }
            if (text.AsSpan(index).StartsWith("<!")) throw new InvalidDataException("Dichiarazione XML non rappresentabile.");
            var close = index + 1 < text.Length && text[index + 1] == '/';
            var nameStart = index + (close ? 2 : 1);
            var scan = nameStart;
            while (scan < text.Length && !char.IsWhiteSpace(text[scan]) && text[scan] is not ('/' or '>')) scan++;
            var name = text[nameStart..scan];
            var end = scan;
            var quote = '\0';
            // Tracks quotes while looking for '>', so a '>' inside an attribute value does not end
            // the tag.
            for (; end < text.Length; end++)
            {
                var item = text[end];
                if (quote != 0) { if (item == quote) quote = '\0'; continue; }
                if (item is '"' or '\'') { quote = item; continue; }
                if (item == '>') break;
            }
            if (end >= text.Length) throw new InvalidDataException("Tag XML non terminato.");
            if (close)
            {
                // A closing tag must match the innermost open element.
                if (stack.Count == 0 || stack.Peek().Name != name) throw new InvalidDataException("Tag XML non corrispondenti.");
                var opened = stack.Pop();
                spans.Add(new BibliographySpan(opened.Path, opened.Start, opened.OpenEnd, index, end + 1, false));
            }
            else
            {
                var path = stack.Count == 0 ? name : stack.Peek().Path + "/" + name;
                // A '/' just before '>' marks a self-closing tag, which gets its span at once and
                // is never pushed.
                if (text[end - 1] == '/') spans.Add(new BibliographySpan(path, index, end, end, end + 1, true));
                else stack.Push((name, path, index, end));
            }
            index = end + 1;
        }
        // Elements still open at the end of the text throw.
        if (stack.Count != 0) throw new InvalidDataException("XML bibliografico incompleto.");
        return spans;
        int Find(string marker, int from)
        {
            var found = text.IndexOf(marker, from, StringComparison.Ordinal);
            if (found < 0) throw new InvalidDataException("Struttura XML non terminata.");
            return found + marker.Length;
        }
    }
}
