/*
 * Tests build EBIBLOS3 containers byte by byte with the small helpers below and drive them through
 * Engine.Run as JSON operations, or call the library's readers and writers directly. Source and
 * SourceWithNote are the shared fixtures, and several tests append records to them or swap one
 * blob in place. Chained tests pass the snapshot and modelSha256 from one reply into the next call
 * as snapshot and expectedModelSha256. Each writer is checked by re-reading its output with
 * EbiblosTextRecovery.FromBytes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Xunit;

namespace Talbelix.Tests;

/// <summary>Job 13 (eBiblos recovery) through the Mac engine, and the byte rules it rests on.</summary>
public class EbiblosTests
{
    /// <summary>
    /// UTF-8 with no length prefix, used for the record header lines and the metadata XML.
    /// </summary>
    private static byte[] U(string text) => Encoding.UTF8.GetBytes(text);
    /// <summary>
    /// UTF-16 little-endian text ending in U+2029, so "Seconda riga" (12 chars) takes 13 × 2 = 26
    /// bytes.
    /// </summary>
    private static byte[] W(string text) => Encoding.Unicode.GetBytes(text + "\u2029");
    /// <summary>
    /// Prepends a four-byte little-endian length, so a 3-byte payload becomes 03 00 00 00 plus the
    /// payload, 7 bytes in all.
    /// </summary>
    private static byte[] Blob(byte[] bytes) { var length = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length); return [.. length, .. bytes]; }
    /// <summary>
    /// One length byte, then the UTF-8 text, so "Style" gives 05 and five bytes; the checked cast
    /// throws OverflowException above 255 chars, and the count is in chars, so it matches the byte
    /// count only for ASCII text.
    /// </summary>
    private static byte[] Short(string text) => [checked((byte)text.Length), .. U(text)];

    /// <summary>
    /// EBIBLOS3 container as the reader parses it: metadata XML, RVF version, one text and one
    /// paragraph style collection, two text records and, optionally, one subdocument resource named
    /// "header" whose child inherits the styles.
    /// </summary>
    private static byte[] Source(bool subdocument = false)
    {
        // The child has its own header line and one text record but no style collection of its
        // own.
        byte[] child = [.. U("-8 1 3 2\r\n0 1 0 8 0 0\r\n"), .. W("Testata del libro")];
        // The order is fixed: magic line, metadata blob, the two style collections, the two text
        // records, and the subdocument resource last; Array.Empty leaves the tail empty when no
        // subdocument is wanted.
        return [.. U("EBIBLOS3\r\n"), .. Blob(U("<Biblos><Bibliography><title>Libro di prova</title></Bibliography></Biblos>")),
            .. U("-8 1 3 2\r\n-9 2 0 0 2 0 1\r\nBodyStyle\r\n"), .. Blob([0x0E, 1, .. Short("Style"), 0x0B, 0, 0, 0]),
            .. U("-9 2 0 0 2 0 2\r\nBodyStyle\r\n"), .. Blob([0x0E, 1, .. Short("Alignment"), 7, .. Short("rvaLeft"), 0, 0]),
            .. U("0 1 0 8 0 0\r\n"), .. W("Prima riga recuperata"), .. U("0 1 0 8 0 0\r\n"), .. W("Seconda riga"),
            .. (subdocument ? [.. U("-9 2 0 0 2 0 8\r\nheader\r\n"), .. Blob(child)] : Array.Empty<byte>())];
    }

    /// <summary>Body text followed by a footnote whose child RVF inherits the parent styles.</summary>
    private static byte[] SourceWithNote()
    {
        // Like the subdocument child, this one has a header line and a single text record and no
        // styles.
        byte[] child = [.. U("-8 1 3 2\r\n0 1 0 8 0 0\r\n"), .. W("Testo della nota")];
        // The note record and its child blob come after every body record of Source().
        return [.. Source(), .. U("-203 8 -1 9 2 0\r\n0\r\n0\r\n0\r\nno-protect\r\n0\r\n1\r\nnota\r\n"), .. Blob(child)];
    }

    /// <summary>
    /// Uppercase hex SHA-256, the form passed as sourceSha256.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// The null-forgiving operator assumes every paragraph in the reply has a "text" string.
    /// </summary>
    private static string[] Texts(JsonElement document) => document.GetProperty("paragraphs").EnumerateArray().Select(p => p.GetProperty("text").GetString()!).ToArray();

    /// <summary>
    /// Shared entry for the recover-ebiblos operation; it fails the test unless the exit code is 0
    /// and "ok" is true, and returns the "document" object.
    /// </summary>
    private static JsonElement Recover(byte[] source)
    {
        var (code, reply) = Engine.Run(new { operation = "recover-ebiblos", data = Convert.ToBase64String(source) });
        // The whole reply is the failure message, so any engine error shows in the test output.
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("document");
    }

    [Fact]
    public void RecoverEbiblosReadsTextAndTitle()
    {
        // Source() has no subdocument, so only the two body texts are expected.
        var document = Recover(Source());
        Assert.Equal("Libro di prova", document.GetProperty("title").GetString());
        // The title comes from the metadata XML blob, not from any text record.
        Assert.Equal(["Prima riga recuperata", "Seconda riga"], Texts(document));
    }

    [Fact]
    public void RecoverEbiblosKeepsACheckpointWithAnInvalidTagInert()
    {
        // A checkpoint before the third text marks it; one whose tag holds a control character
        // is kept as original data while the rest of the file is still recovered.
        byte[] WithCheckpoint(string tag) => [.. Source(), .. U($"-2 1 0 0 0 {tag} 0 0\r\nSegno\r\n0 1 0 8 0 0\r\n"), .. W("Terza riga")];
        // With a plain tag the checkpoint text becomes the first bookmark.
        Assert.Equal("Segno", Recover(WithCheckpoint("0")).GetProperty("bookmarks")[0].GetString());
        // The tag here is a quoted string holding U+0003.
        var document = Recover(WithCheckpoint("\"a\u0003\""));
        Assert.Equal(["Prima riga recuperata", "Seconda riga", "Terza riga"], Texts(document));
        // The third text is still recovered, but no bookmark is produced from the bad checkpoint.
        Assert.Equal(0, document.GetProperty("bookmarks").GetArrayLength());
    }

    [Fact]
    public void EbiblosReportDescribesTheLedger()
    {
        var document = Recover(Source());
        // The report works from the snapshot returned by recovery alone; no source bytes are sent.
        var (code, reply) = Engine.Run(new { operation = "ebiblos-report", snapshot = document.GetProperty("snapshot").GetString() });
        Assert.True(code == 0, reply.ToString());
        Assert.Equal("valid", reply.GetProperty("state").GetString());
        Assert.Contains("Registro di recupero eBiblos, schema 1", reply.GetProperty("report").GetString());
    }

    [Fact]
    public void SubdocumentsCatalogAndCopyReadTheEmbeddedText()
    {
        var source = Source(subdocument: true);
        // sourceSha256 matches the bytes sent, which ChangedSourceIsRefused relies on by breaking
        // exactly this match.
        var spec = new { mode = "manual", sourceData = Convert.ToBase64String(source), sourceSha256 = Hash(source), linked = false };
        var (code, reply) = Engine.Run(new { operation = "ebiblos-subdocuments", ebiblosSpec = spec });
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        // Single() also asserts that the catalog holds exactly one item.
        var item = reply.GetProperty("catalog").GetProperty("items").EnumerateArray().Single();
        Assert.Equal("header", item.GetProperty("name").GetString());
        Assert.True(item.GetProperty("hasCopy").GetBoolean() && item.GetProperty("state").GetInt32() == (int)EbiblosSubdocumentState.Complete, reply.ToString());

        // The catalog id is the occurrenceId that selects which subdocument to copy.
        var id = item.GetProperty("id").GetString();
        (code, reply) = Engine.Run(new { operation = "ebiblos-subdocument-copy", ebiblosSpec = new { spec.mode, spec.sourceData, spec.sourceSha256, linked = false, occurrenceId = id } });
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        // The copy holds only the child's text, not the parent body.
        Assert.Equal(["Testata del libro"], Texts(reply.GetProperty("document")));
    }

    [Fact]
    public void ReconstructionAssignsTheSubdocumentToTheHeader()
    {
        var source = Source(subdocument: true);
        var parent = Recover(source);
        // An empty page-settings dictionary still yields a new document whose snapshot and
        // fingerprint feed the reconstruction call.
        var (code, reply) = Engine.Run(new { operation = "page-settings", snapshot = parent.GetProperty("snapshot").GetString(), expectedModelSha256 = parent.GetProperty("modelSha256").GetString(), pageSettings = new Dictionary<string, string>() });
        Assert.True(code == 0, reply.ToString());
        var paged = reply.GetProperty("document");
        var spec = new { mode = "manual", sourceData = Convert.ToBase64String(source), sourceSha256 = Hash(source), linked = true, occurrenceId = "", destination = 0, rich = false };
        (code, reply) = Engine.Run(new { operation = "ebiblos-subdocuments", ebiblosSpec = new { spec.mode, spec.sourceData, spec.sourceSha256, linked = false } });
        var id = reply.GetProperty("catalog").GetProperty("items")[0].GetProperty("id").GetString();
        (code, reply) = Engine.Run(new { operation = "ebiblos-reconstruction", snapshot = paged.GetProperty("snapshot").GetString(), expectedModelSha256 = paged.GetProperty("modelSha256").GetString(), ebiblosSpec = new { spec.mode, spec.sourceData, spec.sourceSha256, spec.linked, occurrenceId = id, spec.destination, spec.rich } });
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        // The description must name the child's text, showing it was assigned from the
        // subdocument.
        Assert.Contains("Testata del libro", reply.GetProperty("reconstruction").GetProperty("description").GetString());
    }

    [Fact]
    public void ChangedSourceIsRefused()
    {
        var source = Source(subdocument: true);
        // The hash belongs to Source() without the subdocument, so it cannot match the bytes sent.
        var spec = new { mode = "manual", sourceData = Convert.ToBase64String(source), sourceSha256 = Hash(Source()), linked = false };
        var (code, reply) = Engine.Run(new { operation = "ebiblos-subdocuments", ebiblosSpec = spec });
        // This passes when the code is nonzero, "ok" is missing, or "ok" is false.
        Assert.False(code == 0 && reply.TryGetProperty("ok", out var ok) && ok.GetBoolean(), reply.ToString());
        // The library call is refused on its own as well, with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => EbiblosSubdocumentRecovery.FromBytes(source, Hash(Source())));
    }

    [Fact]
    public void EditedTextIsSplicedIntoTheSourceBytes()
    {
        var source = Source();
        // The second argument is true in every FromBytes call here.
        var recovered = EbiblosTextRecovery.FromBytes(source, true).Document;
        var paragraph = recovered.Paragraphs[1];
        // Text and the single run's text are both replaced so that they stay equal.
        var edited = recovered with { Paragraphs = [recovered.Paragraphs[0], paragraph with { Text = "Seconda riga corretta", Runs = [paragraph.Runs![0] with { Text = "Seconda riga corretta" }] }] };
        var result = EbiblosStructuredLinkedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, edited);
        // The edited paragraph is the last record, so every byte before its 26 text bytes must be
        // unchanged.
        var prefix = source.Length - W("Seconda riga").Length;
        Assert.True(result.Bytes.AsSpan(0, prefix).SequenceEqual(source.AsSpan(0, prefix)));
        // Re-reading the written bytes proves the splice is readable, not just byte-equal up to
        // the edit.
        Assert.Equal(["Prima riga recuperata", "Seconda riga corretta"], EbiblosTextRecovery.FromBytes(result.Bytes, true).Document.Paragraphs.Select(p => p.Text));
    }

    [Fact]
    public void EditedNoteTextIsSplicedIntoItsFrame()
    {
        var source = SourceWithNote();
        var recovered = EbiblosTextRecovery.FromBytes(source, true).Document;
        // Single() asserts that SourceWithNote yields exactly one note.
        var note = recovered.Notes!.Single();
        var paragraph = note.Paragraphs[0];
        var edited = recovered with { Notes = [note with { Paragraphs = [paragraph with { Text = "Nota ampliata e corretta", Runs = [paragraph.Runs![0] with { Text = "Nota ampliata e corretta" }] }] }] };
        // The nested writer handles text inside the note's child frame.
        var result = EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, edited);
        var reread = EbiblosTextRecovery.FromBytes(result.Bytes, true).Document;
        Assert.Equal("Nota ampliata e corretta", reread.Notes!.Single().Paragraphs.Single().Text);
        // Body paragraphs must survive unchanged when only the note changes.
        Assert.Equal(recovered.Paragraphs.Select(p => p.Text), reread.Paragraphs.Select(p => p.Text));
    }

    [Fact]
    public void FormattingIsWrittenInTheBodyAndInANoteThatInheritsTheStyles()
    {
        // The note has no style collection of its own: its clone goes to the root collection. The
        // text style gains a size, which the writer needs to clone it.
        byte[] source = SourceWithNote(), style = Blob([0x0E, 1, .. Short("Style"), 0x0B, 0, 0, 0]);
        // IndexOf finds the first copy of the text style blob, which is the one in the root
        // collection.
        int at = source.AsSpan().IndexOf(style);
        // Blob recomputes the length prefix, so the longer replacement stays well-formed.
        source = [.. source[..at], .. Blob([0x0E, 1, .. Short("Style"), 0x0B, 0, .. Short("Size"), 2, 12, 0, 0]), .. source[(at + style.Length)..]];
        var recovered = EbiblosTextRecovery.FromBytes(source, true).Document;
        var paragraph = recovered.Paragraphs[1];
        var run = paragraph.Runs![0];
        // Only the first run of the second paragraph gains Bold; the remaining runs are carried
        // over by Skip(1).
        var edited = recovered with { Paragraphs = [recovered.Paragraphs[0], paragraph with { Runs = [run with { Formatting = run.Formatting! with { Bold = true } }, .. paragraph.Runs.Skip(1)] }] };
        var note = recovered.Notes!.Single(); var noteRun = note.Paragraphs[0].Runs![0];
        // This builds on the edited document above, so the body change and the note change go to
        // the writer together.
        edited = edited with { Notes = [note with { Paragraphs = [note.Paragraphs[0] with { Runs = [noteRun with { Formatting = noteRun.Formatting! with { Italic = true } }] }] }] };
        // The same call must write formatting both in the body and in the note that inherits the
        // root styles.
        var result = EbiblosInlineFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);
        var reread = EbiblosTextRecovery.FromBytes(result.Bytes, true).Document;
        Assert.True(reread.Paragraphs[1].Runs![0].Formatting!.Bold);
        Assert.True(reread.Notes!.Single().Paragraphs.Single().Runs![0].Formatting!.Italic);
    }

    [Fact]
    public void RewriteExportMovesTheProtectedResumePoint()
    {
        // The metadata carries ItemIndex 2, followed by Source's records from its first "-8 1 3 2"
        // line and then a third text record.
        byte[] source = [.. U("EBIBLOS3\r\n"), .. Blob(U("<Biblos><Bibliography><title>Libro</title></Bibliography><ItemIndex>2</ItemIndex></Biblos>")),
            .. Source().AsSpan(Source().AsSpan().IndexOf(U("-8 1 3 2\r\n"))).ToArray(), .. U("0 1 0 8 0 0\r\n"), .. W("Terza riga")];
        using var input = new MemoryStream(Convert.FromBase64String(Recover(source).GetProperty("snapshot").GetString()!));
        // The recovered snapshot is imported as an ordinary document that can be edited.
        var document = RichDocumentFormats.ImportTadoc(input).Document;
        var first = document.Paragraphs[0];
        // The new paragraph is a copy of the first with new text, put before all existing ones.
        document = document with { Paragraphs = [first with { Text = "Riga aggiunta", Runs = [first.Runs![0] with { Text = "Riga aggiunta" }] }, .. document.Paragraphs] };
        using var snapshot = new MemoryStream();
        RichDocumentFormats.ExportTadoc(document, snapshot);
        // The fingerprint is taken from the edited document, matching the snapshot sent.
        var (code, reply) = Engine.Run(new { operation = "export-preview", format = "ebiblos-rewrite", data = Convert.ToBase64String(source), snapshot = Convert.ToBase64String(snapshot.ToArray()), expectedModelSha256 = DocumentContents.Fingerprint(document) });
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        var written = Convert.FromBase64String(reply.GetProperty("value").GetProperty("base64").GetString()!);
        // With one paragraph inserted ahead of it, the test expects ItemIndex to go from 2 to 3.
        Assert.Contains("<ItemIndex>3</ItemIndex>", Encoding.UTF8.GetString(written));
        // The inserted line comes first, and all three original texts follow in their original
        // order.
        Assert.Equal(["Riga aggiunta", "Prima riga recuperata", "Seconda riga", "Terza riga"], EbiblosTextRecovery.FromBytes(written, true).Document.Paragraphs.Select(p => p.Text));
    }

    [Fact]
    public void BraillePreviewRefusesUnresolvedContexts()
    {
        // A context record and one more text are appended after Source's records.
        byte[] source = [.. Source(), .. U("-1024 3 -1 9 1 0\r\ntable=ita\r\nentry=-1\r\nexit=0\r\n0 1 -1 9 0 0\r\n"), .. W(" dopo il contesto")];
        var document = Recover(source);
        // The exit code is discarded; only "ok" and "error" are checked.
        var (_, reply) = Engine.Run(new { operation = "braille-simple-preview", snapshot = document.GetProperty("snapshot").GetString(), expectedModelSha256 = document.GetProperty("modelSha256").GetString() });
        Assert.False(reply.GetProperty("ok").GetBoolean());
        // The refusal must name the unresolved Braille contexts in its message.
        Assert.Contains("contesti Braille eBiblos", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void RecoverEbiblosRebuildsListsHeadingsAndTabs()
    {
        // One decimal list style "%s.", three markers (the third restarts at 7), a level-2 heading and a tab.
        byte[] level = [1, .. Short("ListType"), 7, .. Short("rvlstDecimal"), .. Short("FormatString"), 6, .. Short("%s."), 0];
        // The body adds a list style collection, a heading marker, three list markers and a tab
        // record.
        byte[] body = [.. U("-9 2 0 0 2 0 4\r\nListStyles\r\n"), .. Blob([0x0E, 1, .. Short("Levels"), 0x0E, .. level, 0, 0, 0]),
            .. U("-1027 5 0 0 0 0\r\nhid=1\r\nhlv=2\r\nhtp=0\r\nhnc=-1\r\nhsm=\r\n0 1 -1 9 0 0\r\n"), .. W("Capitolo"),
            .. U("-11 0 0 0 0 0 0 0 0 0\r\n0 1 -1 9 0 0\r\n"), .. W("uno"), .. U("-11 0 0 0 0 0 0 0 0 0\r\n0 1 -1 9 0 0\r\n"), .. W("due"),
            .. U("-11 0 0 0 0 0 0 0 7 1\r\n0 1 -1 9 0 0\r\n"), .. W("sette"), .. U("0 1 0 8 0 0\r\n"), .. W("a"), .. U("-12 0 -1 1 0 0 0\r\n0 1 -1 9 0 0\r\n"), .. W("b")];
        var source = Source();
        // Cutting at the first "0 1 0 8 0 0" keeps the magic line, metadata and style collections,
        // and drops Source's two text records.
        var document = Recover([.. source.AsSpan(0, source.AsSpan().IndexOf(U("0 1 0 8 0 0\r\n"))), .. body]);
        // Rebuilt numbers go into the text: 1 and 2, then 7 after the restart; "a" and "b" join
        // with a tab into one paragraph.
        Assert.Equal(["Capitolo", "1. uno", "2. due", "7. sette", "a\tb"], Texts(document));
        // The heading paragraph carries its level as style 2.
        Assert.Equal(2, document.GetProperty("paragraphs")[0].GetProperty("style").GetInt32());
    }

    [Fact]
    public void NewEbiblosExportOfAPlainDocumentIsRecovered()
    {
        // FromText splits the text on "\n", giving the three paragraphs checked below, with the
        // title and author given.
        var document = DocumentContent.FromText("Primo paragrafo.\nSecondo paragrafo.\nTerzo.", "Libro", "Autrice");
        using var snapshot = new MemoryStream();
        RichDocumentFormats.ExportTadoc(document, snapshot);
        // ebiblos-new sends no source data; the container is built from the snapshot alone.
        var (code, reply) = Engine.Run(new { operation = "export-preview", format = "ebiblos-new", snapshot = Convert.ToBase64String(snapshot.ToArray()), expectedModelSha256 = DocumentContents.Fingerprint(document) });
        Assert.True(code == 0 && reply.GetProperty("ok").GetBoolean(), reply.ToString());
        // The written container is fed back through recovery to prove it can be read.
        var recovered = Recover(Convert.FromBase64String(reply.GetProperty("value").GetProperty("base64").GetString()!));
        Assert.Equal(["Primo paragrafo.", "Secondo paragrafo.", "Terzo."], Texts(recovered));
        // The title set by FromText must come back through the new container's metadata.
        Assert.Equal("Libro", recovered.GetProperty("title").GetString());
    }
}
