/*
 * Runs the engine's document operations end to end through JSON requests: encoding and decoding
 * across formats, edits, text tools, accessibility and indexes. A four-paragraph fixture is
 * encoded in a format and decoded back. Opened gives each test its own snapshot and hash, and
 * WithoutEntry removes the embedded model copy from zip packages, so the decoder must read the
 * format's own body. Each document request carries the hash of the snapshot it acts on, and a
 * stale hash is refused. Chained edits therefore pass on the snapshot and hash from each reply.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Talbelix.Tests;

/// <summary>The Mac engine's document jobs (GUIDE jobs 1-5): open and save in every format, edit, text tools, accessibility, indexes.</summary>
public class DocumentsTests
{
    /// <summary>
    /// The styles are 1, 0, 2, 0, and the second paragraph has an italic middle run. The round-trip
    /// tests index paragraph 2 for style 2 and paragraph 1, run 1 for italic.
    /// </summary>
    private static readonly object[] Paragraphs =
    [
        new { text = "Capitolo uno", style = 1, alignment = 0, runs = new object[] { new { text = "Capitolo uno" } } },
        new { text = "Testo con corsivo.", style = 0, alignment = 0, runs = new object[] { new { text = "Testo con " }, new { text = "corsivo", italic = true }, new { text = "." } } },
        new { text = "Sezione", style = 2, alignment = 0, runs = new object[] { new { text = "Sezione" } } },
        new { text = "Fine.", style = 0, alignment = 0, runs = new object[] { new { text = "Fine." } } },
    ];

    /// <summary>A 4 by 3 red PNG.</summary>
    private const string RedPng = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGP4z8AARww4OQD1MQv1NXv7ggAAAABJRU5ErkJggg==";

    /// <summary>
    /// Builds a file of the given format from a fixed title, author and the fixture paragraphs, and
    /// returns its base64.
    /// </summary>
    private static string Encode(string format)
    {
        var (code, reply) = Engine.Run(new { operation = "encode", format, title = "Libro", author = "Autrice", paragraphs = Paragraphs });
        Assert.Equal(0, code);
        return reply.GetProperty("base64").GetString()!;
    }

    /// <summary>
    /// Fails with the reply text on a nonzero exit code, and otherwise returns the decoded document
    /// element.
    /// </summary>
    private static JsonElement Decode(string format, string base64)
    {
        var (code, reply) = Engine.Run(new { operation = "decode", format, data = base64 });
        Assert.True(code == 0, reply.ToString());
        return reply.GetProperty("document");
    }

    private static string[] Texts(JsonElement document) => document.GetProperty("paragraphs").EnumerateArray().Select(p => p.GetProperty("text").GetString()!).ToArray();

    /// <summary>
    /// A tadoc round trip gives a fresh snapshot and hash, so tests share no document state.
    /// </summary>
    private static (string Snapshot, string Sha) Opened()
    {
        var document = Decode("tadoc", Encode("tadoc"));
        return (document.GetProperty("snapshot").GetString()!, document.GetProperty("modelSha256").GetString()!);
    }

    /// <summary>
    /// Rebuilds the zip, copying each entry except the named one. leaveOpen keeps output readable
    /// after the target archive is disposed, and disposing it before ToArray ensures the archive is
    /// fully written.
    /// </summary>
    private static string WithoutEntry(string base64, string entry)
    {
        using var output = new MemoryStream();
        using (var source = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64))))
        using (var target = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var item in source.Entries.Where(e => e.FullName != entry))
            {
                using var from = item.Open(); using var to = target.CreateEntry(item.FullName).Open(); from.CopyTo(to);
            }
        return Convert.ToBase64String(output.ToArray());
    }

    [Fact]
    public void TadocAndDocxRoundTripKeepTextStylesAndRuns()
    {
        // Both formats must keep the text, the third paragraph's style 2, the italic run and the
        // author.
        foreach (var format in new[] { "tadoc", "docx" })
        {
            var document = Decode(format, Encode(format));
            Assert.Equal(["Capitolo uno", "Testo con corsivo.", "Sezione", "Fine."], Texts(document));
            Assert.Equal(2, document.GetProperty("paragraphs")[2].GetProperty("style").GetInt32());
            Assert.True(document.GetProperty("paragraphs")[1].GetProperty("runs")[1].GetProperty("italic").GetBoolean());
            Assert.Equal("Autrice", document.GetProperty("author").GetString());
        }
        // Without the model copy the Word body itself is read, with the same text, headings and emphasis.
        var word = Decode("docx", WithoutEntry(Encode("docx"), "customXml/talbelix-v1.json"));
        Assert.Equal(["Capitolo uno", "Testo con corsivo.", "Sezione", "Fine."], Texts(word));
        Assert.Equal(1, word.GetProperty("paragraphs")[0].GetProperty("style").GetInt32());
        Assert.True(word.GetProperty("paragraphs")[1].GetProperty("runs")[1].GetProperty("italic").GetBoolean());
        // A txt round trip keeps only text, so only the texts are compared.
        Assert.Equal(["Capitolo uno", "Testo con corsivo.", "Sezione", "Fine."], Texts(Decode("txt", Encode("txt"))));
    }

    [Fact]
    public void EpubHtmlRtfTexAndDocOpen()
    {
        var (snapshot, sha) = Opened();
        foreach (var format in new[] { "epub", "html" })
        {
            var (code, reply) = Engine.Run(new { operation = "export-preview", snapshot, expectedModelSha256 = sha, format });
            Assert.True(code == 0, reply.ToString());
            var data = reply.GetProperty("value").GetProperty("base64").GetString()!;
            // The EPUB loses its model copy, while the HTML is read as exported.
            if (format == "epub") data = WithoutEntry(data, "EPUB/talbelix-v1.json");
            var document = Decode(format, data);
            Assert.Equal(["Capitolo uno", "Testo con corsivo.", "Sezione", "Fine."], Texts(document));
            Assert.Equal(2, document.GetProperty("paragraphs")[2].GetProperty("style").GetInt32());
        }
        // Control words eat one following space, and \'e8 is byte 0xE8 in the ANSI code page. So
        // "Primo \b forte\b0 ." reads as "Primo forte.", and each \par ends a paragraph.
        var rtf = Decode("rtf", Convert.ToBase64String(Encoding.ASCII.GetBytes(@"{\rtf1\ansi Primo \b forte\b0 .\par Secondo \'e8 qui.\par}")));
        Assert.Equal(["Primo forte.", "Secondo è qui."], Texts(rtf));
        // \title becomes the document title, the % comment is dropped, \textbf keeps its text, and
        // the itemize item becomes its own paragraph.
        var tex = Decode("tex", Convert.ToBase64String(Encoding.UTF8.GetBytes("\\title{Appunti}\\begin{document}\n\\section{Introduzione}\nTesto con \\textbf{forte}. % nota\n\\begin{itemize}\n\\item uno\n\\end{itemize}\n\\end{document}")));
        Assert.Equal("Appunti", tex.GetProperty("title").GetString());
        Assert.Equal(["Introduzione", "Testo con forte.", "uno"], Texts(tex));
        Assert.Equal(2, tex.GetProperty("paragraphs")[0].GetProperty("style").GetInt32());
        // A .doc that is really a DOCX package opens, with a notice to save it under the right extension.
        var doc = Decode("doc", Encode("docx"));
        Assert.Equal("Capitolo uno", Texts(doc)[0]);
        // Besides the text, the reply must carry a warning naming DOCX.
        Assert.Contains(doc.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("DOCX"));
    }

    /// <summary>A Word 97 .doc: compound file v3 (FAT, directory, WordDocument and 1Table of 4,096 bytes each), one 8-bit piece of Windows-1252 text.</summary>
    private static string LegacyDoc(byte[] text, int flags)
    {
        // A 512-byte header plus sectors 0–17, where sector n starts at 512·(n+1): the directory
        // is at 1024, WordDocument at 1536 and 1Table at 5632. The FAT chains 2→3…→9 and
        // 10→11…→17, ending each stream there.
        var file = new byte[19 * 512];
        void I16(int at, int value) => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(at), (ushort)value);
        void I32(int at, int value) => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(at), value);
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
        // Compound file header: version 3, sector shift 9 (2⁹ = 512), one FAT sector, directory at
        // sector 1, and a 4096 mini-stream cutoff. Streams of exactly 4096 bytes are therefore
        // kept in regular sectors.
        I16(24, 0x3E); I16(26, 3); I16(28, 0xFFFE); I16(30, 9); I16(32, 6); I32(44, 1); I32(48, 1); I32(56, 4096); I32(60, -2); I32(68, -2);
        // Of the 109 header FAT-location slots, the first names sector 0 and the rest are unused.
        for (int i = 0; i < 109; i++) I32(76 + 4 * i, i == 0 ? 0 : -1);
        // FAT in sector 0, directory in sector 1, WordDocument in sectors 2-9, 1Table in 10-17.
        for (int i = 0; i < 128; i++) I32(512 + 4 * i, i switch { 0 => -3, 1 or 9 or 17 => -2, < 17 => i + 1, _ => -1 });
        // 128-byte entries from byte 1024. The root (type 5) has entry 1 as its child, and
        // WordDocument's right sibling is 1Table, so both streams are reachable.
        foreach (var (id, name, type, start, right, child) in new[] { (0, "Root Entry", 5, -2, -1, 1), (1, "WordDocument", 2, 2, 2, -1), (2, "1Table", 2, 10, -1, -1) })
        {
            // The name length is in bytes with a terminator, e.g. "1Table" gives 2·6+2 = 14.
            int at = 1024 + 128 * id; Encoding.Unicode.GetBytes(name).CopyTo(file, at); I16(at + 64, 2 * name.Length + 2); file[at + 66] = (byte)type;
            I32(at + 68, -1); I32(at + 72, right); I32(at + 76, child); I32(at + 116, start); I32(at + 120, type == 2 ? 4096 : 0);
        }
        // FIB: magic, nFib 193, flags, csw 14, cslw 22, ccpText, cbRgFcLcb 93, Clx at 0 in the table (21 bytes); text at byte 2048.
        I16(1536, 0xA5EC); I16(1538, 193); I16(1546, flags); I16(1568, 14); I16(1598, 22); I32(1612, text.Length); I16(1688, 93); I32(1958, 21);
        // The text sits 2048 bytes into the WordDocument stream, which starts at byte 1536.
        text.CopyTo(file, 1536 + 2048);
        // Clx at the start of 1Table: type byte 2, length 16, character positions 0 (left zero)
        // and text.Length, then a descriptor whose offset field at 5647 has bit 30 set for 8-bit
        // text. 1+4+8+8 = 21 bytes, matching the size in the FIB.
        file[5632] = 2; I32(5633, 16); I32(5641, text.Length); I32(5647, 0x40000000 | 4096);
        return Convert.ToBase64String(file);
    }

    [Fact]
    public void LegacyDocWithTable1ReadsWindows1252Text()
    {
        // Latin1 maps U+0080–U+00FF to the byte of the same value, so the file holds raw
        // Windows-1252 codes. Read as Windows-1252, they must give curly quotes, the dash, Œ, œ, Ÿ
        // and €. Each \r ends a paragraph, and the final one adds no empty third paragraph.
        var doc = Decode("doc", LegacyDoc(Encoding.Latin1.GetBytes("L\u0092acqua \u00E8 fresca \u0096 disse \u0093Ciao\u0094\r\u008C \u009C \u009F \u0080\r"), 0x0200));
        Assert.Equal(["L’acqua è fresca – disse “Ciao”", "Œ œ Ÿ €"], Texts(doc));
        // The same layout with flags 0x0300 instead of 0x0200 is refused with the
        // encrypted-document message.
        var (code, reply) = Engine.Run(new { operation = "decode", format = "doc", data = LegacyDoc([(byte)'a', 13], 0x0300) });
        Assert.Equal(1, code);
        Assert.StartsWith("Il documento Word è cifrato", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void ExportsKeepTablesNotesImagesAndLinksForOtherReaders()
    {
        var (snapshot, sha) = Opened();
        // Injects the current snapshot and hash through a JsonNode, runs the request as a JSON
        // string, and takes the reply's pair. Each following edit is thus checked against the
        // latest model.
        void Edit(object request)
        {
            var json = JsonSerializer.SerializeToNode(request)!.AsObject();
            json["snapshot"] = snapshot; json["expectedModelSha256"] = sha;
            var (code, reply) = Engine.Run(json.ToJsonString());
            Assert.True(code == 0, reply.ToString());
            (snapshot, sha) = (reply.GetProperty("document").GetProperty("snapshot").GetString()!, reply.GetProperty("document").GetProperty("modelSha256").GetString()!);
        }
        // Builds one of each kind of content the exports must keep: a table and a note at
        // paragraph 1, a bookmark at paragraph 2, and an image and a link to that bookmark at
        // paragraph 3.
        Edit(new { operation = "table-create", rows = 2, columns = 2, caption = "Tab", paragraphIndex = 1 });
        Edit(new { operation = "note-create", paragraphIndex = 1, paragraphs = new[] { new { text = "Nota uno", style = 0, alignment = 0, runs = new[] { new { text = "Nota uno" } } } } });
        Edit(new { operation = "image-create", paragraphIndex = 3, data = RedPng, altText = "Quadrato" });
        Edit(new { operation = "bookmark-add", paragraphIndex = 2, bookmark = "sezione" });
        Edit(new { operation = "link-create", paragraphIndex = 3, destination = "#sezione", text = "vai" });
        // HTML has no model copy, so an empty entry name means the export is decoded unchanged.
        foreach (var (format, copy) in new[] { ("docx", "customXml/talbelix-v1.json"), ("epub", "EPUB/talbelix-v1.json"), ("html", "") })
        {
            var (code, reply) = Engine.Run(new { operation = "export-preview", snapshot, expectedModelSha256 = sha, format });
            Assert.True(code == 0, reply.ToString());
            var data = reply.GetProperty("value").GetProperty("base64").GetString()!;
            // Read as another program's copy would be: without the model copy.
            var document = Decode(format, copy.Length == 0 ? data : WithoutEntry(data, copy));
            // Each reader must recover the caption, note text, image alt text and link destination
            // from the format's own markup.
            Assert.Equal("Tab", document.GetProperty("tables")[0].GetProperty("caption").GetString());
            Assert.Equal("Nota uno", document.GetProperty("notes")[0].GetProperty("paragraphs")[0].GetProperty("text").GetString());
            Assert.Equal("Quadrato", document.GetProperty("images")[0].GetProperty("altText").GetString());
            Assert.Contains(document.GetProperty("links").EnumerateArray(), link => link.GetProperty("destination").GetString() == "#sezione");
        }
    }

    [Fact]
    public void NestedWordTablesOpenOnlyAsReadingCopy()
    {
        static string P(string text) => $"<w:p><w:r><w:t>{text}</w:t></w:r></w:p>";
        var inner = $"<w:tbl><w:tblGrid><w:gridCol/></w:tblGrid><w:tr><w:tc>{P("interna")}</w:tc></w:tr></w:tbl>";
        // The outer row has two cells, and the second holds the inner table followed by an empty
        // paragraph. The package has only content types, root relationships and the main part.
        var body = $"{P("Prima")}<w:tbl><w:tblGrid><w:gridCol/><w:gridCol/></w:tblGrid><w:tr><w:tc>{P("esterna")}</w:tc><w:tc>{inner}{P("")}</w:tc></w:tr></w:tbl>{P("Dopo")}<w:sectPr/>";
        using var package = new MemoryStream();
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            foreach (var (name, xml) in new[]
            {
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
                ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
                ("word/document.xml", $"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>{body}</w:body></w:document>"),
            })
            {
                using var entry = zip.CreateEntry(name).Open(); entry.Write(Encoding.UTF8.GetBytes(xml));
            }
        var data = Convert.ToBase64String(package.ToArray());
        // A plain docx decode refuses the nested table with exit code 1.
        var (code, refused) = Engine.Run(new { operation = "decode", format = "docx", data });
        Assert.Equal(1, code);
        Assert.StartsWith("Il DOCX contiene una tabella annidata.", refused.GetProperty("error").GetString());
        // The recovery format opens the same bytes: the body keeps only Prima and Dopo, and the
        // inner text lands in some cell of the first table.
        var copy = Decode("docx-nested-recovery", data);
        Assert.Equal(["Prima", "Dopo"], Texts(copy));
        var cells = copy.GetProperty("tables")[0].GetProperty("cells");
        Assert.Contains(cells.EnumerateArray(), cell => cell.GetProperty("paragraphs").EnumerateArray().Any(p => p.GetProperty("text").GetString()!.Contains("interna")));
    }

    [Fact]
    public void BadInputsAndChangedDocumentsAreRefused()
    {
        // Bytes that are no Word file get the unrecognised-format message.
        var (doc, docReply) = Engine.Run(new { operation = "decode", format = "doc", data = Convert.ToBase64String("non è un documento"u8.ToArray()) });
        Assert.Equal(1, doc);
        Assert.StartsWith("Formato DOC non riconosciuto", docReply.GetProperty("error").GetString());
        // A recovered model whose hash differs from the expected one is refused.
        var (recovered, recoveredReply) = Engine.Run(new { operation = "recover-tadoc", data = Encode("tadoc"), expectedModelSha256 = "00" });
        Assert.Equal(1, recovered);
        Assert.Equal("Il modello recuperato non corrisponde al registro.", recoveredReply.GetProperty("error").GetString());
        var (snapshot, _) = Opened();
        // Any mismatched hash makes even a read-only review fail with exit code 1.
        var (stale, _) = Engine.Run(new { operation = "accessibility-review", snapshot, expectedModelSha256 = "0000" });
        Assert.Equal(1, stale);
        // HTML that is not well-formed XML, here an unclosed tag, is refused with a message naming
        // XHTML.
        var (html, htmlReply) = Engine.Run(new { operation = "decode", format = "html", data = Convert.ToBase64String("<html><body><p>aperto"u8.ToArray()) });
        Assert.Equal(1, html);
        Assert.Contains("XHTML", htmlReply.GetProperty("error").GetString());
    }

    [Fact]
    public void TexEquationsAndFiguresStayMarkedForReview()
    {
        // The equation becomes a paragraph with a review marker, and the figure becomes a
        // paragraph with its file name, caption and a missing-description note, which the review
        // then reports.
        var tex = Decode("tex", Convert.ToBase64String(Encoding.UTF8.GetBytes("Testo.\n\n\\begin{equation}\na+b=c\n\\end{equation}\n\n\\begin{figure}\n\\includegraphics[width=5cm]{grafico.png}\n\\caption{Un grafico}\n\\end{figure}\n")));
        Assert.StartsWith("[Formula LaTeX da verificare]", Texts(tex)[1]);
        Assert.Equal("[Figura LaTeX grafico.png] Un grafico. Descrizione dell’immagine assente.", Texts(tex)[2]);
        var (code, reply) = Engine.Run(new { operation = "accessibility-review", snapshot = tex.GetProperty("snapshot").GetString(), expectedModelSha256 = tex.GetProperty("modelSha256").GetString() });
        Assert.Equal(0, code);
        Assert.Contains(reply.GetProperty("review").GetProperty("issues").EnumerateArray(), issue => issue.GetProperty("code").GetString() == "tex-figure-description");
    }

    [Fact]
    public void EditingDocumentPropertiesChangesTheTitle()
    {
        var (snapshot, sha) = Opened();
        // The dictionary serializes as an object keyed by title; the reply keeps all four
        // paragraphs.
        var (code, reply) = Engine.Run(new { operation = "document-properties", snapshot, expectedModelSha256 = sha, properties = new Dictionary<string, string> { ["title"] = "Nuovo titolo" } });
        Assert.True(code == 0, reply.ToString());
        Assert.Equal("Nuovo titolo", reply.GetProperty("document").GetProperty("title").GetString());
        Assert.Equal(4, reply.GetProperty("document").GetProperty("paragraphs").GetArrayLength());
    }

    [Fact]
    public void BodyEditKeepsAnEmptyPageFieldAndRefusesASelectionOverIt()
    {
        var (snapshot, sha) = Opened();
        // A field of kind 4 is added at paragraph 1, and each edit targets this new snapshot.
        var field = Engine.Run(new { operation = "document-field", snapshot, expectedModelSha256 = sha, fieldEdit = new { command = "add", targetIndex = 1, kind = 4 } }).Reply.GetProperty("document");
        object Edit(int start, int length) => new { operation = "body-edit", snapshot = field.GetProperty("snapshot").GetString(), expectedModelSha256 = field.GetProperty("modelSha256").GetString(), bodyEdit = new { command = "replace", start, length, text = "Prova" } };
        // "Testo" starts at 13, after "Capitolo uno\n"; the field follows "Testo con corsivo.".
        var (code, reply) = Engine.Run(Edit(13, 5));
        Assert.True(code == 0, reply.ToString());
        Assert.Equal(1, reply.GetProperty("document").GetProperty("fields").GetArrayLength());
        // "Testo con corsivo." spans 13 to 31 (13+18), so a length of 19 reaches offset 32, over
        // the field, and is refused.
        Assert.Equal(1, Engine.Run(Edit(13, 19)).ExitCode);
    }

    [Fact]
    public void TableCreateAddsTheTableAfterTheLastParagraph()
    {
        var (snapshot, sha) = Opened();
        var document = Engine.Run(new { operation = "table-create", snapshot, expectedModelSha256 = sha, rows = 1, columns = 1, caption = "Tab" }).Reply.GetProperty("document");
        var text = Engine.Run(new { operation = "reading-view", snapshot = document.GetProperty("snapshot").GetString(), expectedModelSha256 = document.GetProperty("modelSha256").GetString() }).Reply.GetProperty("text").GetString()!;
        // Without paragraphIndex the table lands after "Fine.", so its first row text follows it
        // in the reading view.
        Assert.True(text.IndexOf("Fine.") < text.IndexOf("Riga 1"), text);
    }

    [Fact]
    public void TextStatisticsCountWords()
    {
        // "Una frase. Due parole." has four words, and the report starts with that count.
        var (code, reply) = Engine.Run(new { operation = "text-utility", command = "statistics", text = "Una frase. Due parole." });
        Assert.Equal(0, code);
        Assert.StartsWith("Parole: 4.", reply.GetProperty("string").GetString());
    }

    [Fact]
    public void AccessibilityReviewAndAccessibleCopy()
    {
        var (snapshot, sha) = Opened();
        var (code, reply) = Engine.Run(new { operation = "accessibility-review", snapshot, expectedModelSha256 = sha });
        Assert.Equal(0, code);
        // The fixture has nothing to report, and the accessible copy keeps its title.
        Assert.Equal(0, reply.GetProperty("review").GetProperty("totalIssues").GetInt32());
        var (copy, copyReply) = Engine.Run(new { operation = "accessible-copy", snapshot, expectedModelSha256 = sha });
        Assert.True(copy == 0, copyReply.ToString());
        Assert.Equal("Libro", copyReply.GetProperty("document").GetProperty("title").GetString());
    }

    [Fact]
    public void ContentsReportAndEmbeddedContentsNavigateToTheirHeadings()
    {
        var (snapshot, sha) = Opened();
        var report = new { mode = "contents", includePages = false, reportParagraphIndex = 2 };
        // A contents report is a separate document. Navigating it with the original snapshot as
        // data maps the first entry to paragraph 2.
        var (code, reply) = Engine.Run(new { operation = "index-copy", snapshot, expectedModelSha256 = sha, indexSpec = report });
        Assert.True(code == 0, reply.ToString());
        var copy = reply.GetProperty("document");
        var (navigate, targets) = Engine.Run(new { operation = "index-navigate", snapshot = copy.GetProperty("snapshot").GetString(), expectedModelSha256 = copy.GetProperty("modelSha256").GetString(), data = snapshot, indexSpec = report });
        Assert.Equal(0, navigate);
        Assert.Equal(2, targets.GetProperty("targets")[0].GetProperty("paragraphIndex").GetInt32());
        // Inserting at 0 adds a title and two entries before the body, shifting every original
        // paragraph by 3. Paragraph 2 is therefore found at 5.
        var embedded = new { mode = "insert-contents", includePages = false, insertionIndex = 0, reportParagraphIndex = 2 };
        (code, reply) = Engine.Run(new { operation = "index-copy", snapshot, expectedModelSha256 = sha, indexSpec = embedded });
        Assert.True(code == 0, reply.ToString());
        var inserted = reply.GetProperty("document");
        // describe-snapshot takes no hash and returns the document's paragraphs.
        var (describe, described) = Engine.Run(new { operation = "describe-snapshot", snapshot = inserted.GetProperty("snapshot").GetString() });
        Assert.Equal(0, describe);
        Assert.Equal(["Sommario", "Capitolo uno", "Sezione", "Capitolo uno"], Texts(described.GetProperty("document")).Take(4));
        (navigate, targets) = Engine.Run(new { operation = "index-embedded-navigate", snapshot = inserted.GetProperty("snapshot").GetString(), expectedModelSha256 = inserted.GetProperty("modelSha256").GetString(), indexSpec = embedded });
        Assert.Equal(0, navigate);
        Assert.Equal(5, targets.GetProperty("targets")[0].GetProperty("paragraphIndex").GetInt32());
    }
}
