/*
 * Builds synthetic eBiblos byte streams and runs smoke checks that load them through
 * EbiblosTextRecovery. The results are then inspected through EbiblosRecoveryDialog,
 * WpfRichAdapter and EbiblosRecoveryReview. Fixtures are layered: EbiblosRecordsFixture keeps the
 * start of TopologyFixtureBytes up to its first body record and appends record lines, UTF-16
 * fragments and length-prefixed binary objects, and the list, hierarchy and object fixtures are
 * built on it. EbiblosMetadataFixture then swaps the bibliography block of the hierarchy fixture.
 * Dialog checks show the window offscreen, pump events and find controls by automation name and
 * tab position, so changing those names or the tab order breaks the checks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;
using W = System.Windows;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks {

    /// <summary>
    /// Replaces the bibliography block of the hierarchy fixture. The int32 after the ten-byte
    /// "EBIBLOS3\r\n" signature is the old XML length, so the old XML spans bytes 14 to
    /// 14+markerSize and everything after it is copied unchanged. The new XML has seven
    /// Bibliography fields, which the first check expects as "Metadati bibliografici applicati: 7",
    /// plus an Images section it expects to be reported as not interpreted.
    /// </summary>
    private static byte[] EbiblosMetadataFixture() {
        var baseArchive = EbiblosHierarchyFixture();
        int markerSize = BinaryPrimitives.ReadInt32LittleEndian(baseArchive.AsSpan(10, 4));
        byte[] xml = Encoding.UTF8.GetBytes("<Biblos><Bibliography><title>Quaderno di prova</title><creator>Autore originale</creator><subject>Scienze</subject><description>Descrizione accessibile</description><publisher>Editore originale</publisher><copyright>Diritti originali</copyright><language>IT</language></Bibliography><Images><Image><item>4</item><Desc>Descrizione da interpretare</Desc></Image></Images></Biblos>");
        using var stream = new MemoryStream();
        stream.Write("EBIBLOS3\r\n"u8);
        Span<byte> length = stackalloc byte[4];
        // The prefix is the UTF-8 byte count, not the character count, so non-ASCII text is still
        // framed correctly.
        BinaryPrimitives.WriteInt32LittleEndian(length, xml.Length);
        stream.Write(length);
        stream.Write(xml);
        stream.Write(baseArchive.AsSpan(14 + markerSize));
        return stream.ToArray();
    }

    /// <summary>
    /// Registers each check with the callback as a name and a body. A body fails by throwing, and
    /// each body builds its own fixture and result, so the checks share no state.
    /// </summary>
    private static void RunEbiblosObjectChecks(Action<string, Action> test) {
test("eBiblos WPF: metadati applicati e dati conservati distinti nel rapporto accessibile", () => {
        var dialog = new EbiblosRecoveryDialog(EbiblosTextRecovery.FromBytes(EbiblosMetadataFixture(), true));
        try {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            // Single throws unless exactly one text box has a name starting with "Esito,", so the
            // lookup also asserts the dialog layout.
            var outcome = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Esito,"));
            if (!outcome.Text.Contains("Metadati bibliografici applicati: 7") || !outcome.Text.Contains("Images") || !outcome.Text.Contains("non interpretate")) throw new Exception("Distinzione metadati non leggibile.");
        }
        finally { dialog.Close(); }
    });

    test("eBiblos WPF: modifica editor conserva attribuzione e metadati originali", () => {
        var result = EbiblosTextRecovery.FromBytes(EbiblosMetadataFixture(), true);
        var edited = WpfRichAdapter.Read(WpfRichAdapter.Create(result.Document), result.Document, result.Document.Title, result.Document.Author);
        if (edited.Author != "Autore originale" || edited.Metadata?.Publisher != "Editore originale" || edited.Metadata.Copyright != "Diritti originali" || edited.Metadata.Custom == null || !edited.Metadata.Custom.Keys.Any(k => k.Contains("metadata-utf8-base64"))) throw new Exception("Editor perde attribuzione o archivio metadati.");
    });

    test("eBiblos WPF: gerarchia e Symbol leggibili nell'anteprima accessibile", () => {
        var result = EbiblosTextRecovery.FromBytes(EbiblosHierarchyFixture(), true);
        var dialog = new EbiblosRecoveryDialog(result);
        try {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            // Index 1 is the preview tab. Pumping events after selecting it lets the tab content
            // exist before the search.
            Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 1;
            PumpEvents();
            var preview = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Anteprima del testo"));
            // Expected markers follow the hierarchy fixture: Capitolo 1., Sezione 1.A., Seconda
            // sezione 1.B. and Dettaglio 1.B.i. Ripresa restarts at 7., Nuova sottovoce resets its
            // level to 7.A., and the second style gives the bullet, for seven markers and no
            // issues.
            if (result.RecoveredListMarkers != 7 || result.Issues.Count != 0 || !preview.Text.Contains("1.B.i. Dettaglio") || !preview.Text.Contains("7.A. Nuova sottovoce") || !preview.Text.Contains("• Punto Symbol")) throw new Exception("Anteprima gerarchia o simbolo non corretta.");
        } finally { dialog.Close(); }
    });

    test("eBiblos WPF: gerarchia e Symbol restano testo fisso nel documento modificabile", () => {
        var result = EbiblosTextRecovery.FromBytes(EbiblosHierarchyFixture(), true);
        FlowDocument document = WpfRichAdapter.Create(result.Document);
        var read = WpfRichAdapter.Read(document, result.Document, "", "");
        // No List blocks means markers stay literal paragraph text. Matching every paragraph text
        // against the recovered document shows the round trip neither drops nor duplicates them.
        if (document.Blocks.OfType<List>().Any() || !read.Paragraphs.Select(p => p.Text).SequenceEqual(result.Document.Paragraphs.Select(p => p.Text))) throw new Exception("Editor altera gerarchia o simbolo recuperati.");
        // The review text must state both limits: fixed numbering that does not update, and the
        // phrase about ancestors.
        string review = EbiblosRecoveryReview.ToText(result);
        if (!review.Contains("non si aggiorna automaticamente") || !review.Contains("antenati presenti")) throw new Exception("Limiti mancanti dal rapporto accessibile.");
    });

    test("eBiblos WPF: numeri recuperati e avviso di numerazione fissa leggibili", () => {
        var result = EbiblosTextRecovery.FromBytes(EbiblosListsFixture(), true);
        var dialog = new EbiblosRecoveryDialog(result);
        try {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            var outcome = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Esito,"));
            // The lists fixture has four -11 marker records, so four markers are expected both in
            // the result and in the outcome text.
            if (result.RecoveredListMarkers != 4 || !outcome.Text.Contains("Marcatori elenco recuperati come testo: 4") || !outcome.Text.Contains("non si aggiorna automaticamente")) throw new Exception("Esito elenchi o limiti assenti dal testo accessibile.");
            Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 1;
            PumpEvents();
            var preview = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Anteprima del testo"));
            // Items one and two read 1. and 2.; item three restarts at 7, so item four continues
            // at 8.
            if (!preview.Text.Contains("1. Prima voce") || !preview.Text.Contains("7. Ripartenza") || !preview.Text.Contains("8. Continua")) throw new Exception("Numerazione o ripartenza non presenti nell'anteprima.");
        } finally { dialog.Close(); }
    });

    test("eBiblos WPF: editor conserva numerazione senza duplicare marcatori automatici", () => {
        var result = EbiblosTextRecovery.FromBytes(EbiblosListsFixture(), true);
        FlowDocument document = WpfRichAdapter.Create(result.Document);
        // If the editor added automatic list markers on top of the recovered ones, these texts
        // would differ, for example by reading "1. 1. Prima voce".
        string[] expected = { "1. Prima voce", "2. Seconda voce", "7. Ripartenza", "8. Continua" };
        var read = WpfRichAdapter.Read(document, result.Document, "", "");
        if (document.Blocks.OfType<List>().Any() || !read.Paragraphs.Select(p => p.Text).SequenceEqual(expected)) throw new Exception("Editor duplica o altera la numerazione recuperata.");
    });

    test("eBiblos WPF: rapporto esportabile conserva conteggio e numerazione fissa", () => {
        EbiblosRecoveryResult result = EbiblosTextRecovery.FromBytes(EbiblosListsFixture(), true);
        string report = EbiblosRecoveryReview.ToText(result);
        // The report must also carry the result's source SHA-256, tying the exported text to the
        // input bytes.
        if (!report.Contains("Marcatori elenco recuperati come testo: 4") || !report.Contains("non si aggiorna automaticamente") || !report.Contains(result.SourceSha256)) throw new Exception("Rapporto TXT incompleto per gli elenchi recuperati.");
    });
        test("eBiblos WPF: titoli, immagini e posizioni nel rapporto", () => {
            var result = EbiblosTextRecovery.FromBytes(EbiblosObjectsFixture(), true);
            var dialog = new EbiblosRecoveryDialog(result);
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                var outcome = Descendants(dialog).OfType<TextBox>().Single(x => AutomationProperties.GetName(x).StartsWith("Esito,"));
                // The two issues come from the two -300 records of the objects fixture. Accepted
                // must be false before any user action.
                if (!outcome.Text.Contains("1 titoli e 1 immagini") || result.Issues.Count != 2 || dialog.Accepted) throw new Exception("Esito oggetti o stato iniziale errati.");
                // Tab 2 lists the unrecovered elements in document order. The first must be
                // selected on entry, and its read-only location box must show nearby text and a
                // byte position.
                Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
                PumpEvents();
                var list = Descendants(dialog).OfType<ListBox>().Single(list => AutomationProperties.GetName(list) == "Elementi eBiblos non recuperati, ordinati come nel documento");
                var location = Descendants(dialog).OfType<TextBox>().Single(x => AutomationProperties.GetName(x).StartsWith("Posizione e contesto"));
                if (list.SelectedIndex != 0 || !location.IsReadOnly || !location.Text.Contains("Testo vicino al primo oggetto") || !location.Text.Contains("byte")) throw new Exception("Posizione iniziale non disponibile come testo.");
            } finally { dialog.Close(); }
        });

        test("eBiblos WPF: navigazione precedente e successivo senza uscire dai limiti", () => {
            var dialog = new EbiblosRecoveryDialog(EbiblosTextRecovery.FromBytes(EbiblosObjectsFixture(), true));
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
                PumpEvents();
                var list = Descendants(dialog).OfType<ListBox>().Single(list => AutomationProperties.GetName(list) == "Elementi eBiblos non recuperati, ordinati come nel documento");
                var buttons = Descendants(dialog).OfType<Button>().ToArray();
                var previous = buttons.Single(b => b.Content?.ToString() == "_Precedente");
                var next = buttons.Single(b => b.Content?.ToString() == "_Successivo");
                // At the first of two items, Previous is disabled and Next enabled; one Next click
                // reaches the last item, which reverses both.
                if (previous.IsEnabled || !next.IsEnabled) throw new Exception("Limite iniziale errato.");
                // Raising ClickEvent runs the button handlers without simulated input.
                next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                PumpEvents();
                var location = Descendants(dialog).OfType<TextBox>().Single(x => AutomationProperties.GetName(x).StartsWith("Posizione e contesto"));
                if (list.SelectedIndex != 1 || next.IsEnabled || !previous.IsEnabled || !location.Text.Contains("Testo vicino al secondo oggetto")) throw new Exception("Navigazione al secondo oggetto errata.");
                previous.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                PumpEvents();
                if (list.SelectedIndex != 0) throw new Exception("Navigazione inversa errata.");
            } finally { dialog.Close(); }
        });

        test("eBiblos WPF: titolo e immagine restano nel documento modificabile", () => {
            var result = EbiblosTextRecovery.FromBytes(EbiblosObjectsFixture(), true);
            FlowDocument document = WpfRichAdapter.Create(result.Document);
            var paragraph = (W.Documents.Paragraph)document.Blocks.FirstBlock;
            // The level-2 heading must become a bold paragraph, with the PNG in that same
            // paragraph as an InlineUIContainer.
            if (paragraph.FontWeight != FontWeights.Bold || !paragraph.Inlines.OfType<InlineUIContainer>().Any()) throw new Exception("Titolo o immagine non visualizzati.");
            var image = paragraph.Inlines.OfType<InlineUIContainer>().Select(x => x.Child).OfType<System.Windows.Controls.Image>().Single();
            // The accessible name joins the "Immagine." prefix with the alt= value from the image
            // record.
            if (image.Source == null || AutomationProperties.GetName(image) != "Immagine. Un punto recuperato") throw new Exception("Immagine non decodificata o senza nome accessibile.");
            var read = WpfRichAdapter.Read(document, result.Document, "", "");
            // Reading the document back must restore Heading2 and the exact image bytes.
            if (read.Paragraphs[0].Style != ParagraphStyle.Heading2 || !read.Images.Single().Data.SequenceEqual(result.Document.Images.Single().Data)) throw new Exception("Conversione dall'editor perde struttura o byte dell'immagine.");
        });

        test("eBiblos WPF: nessuna omissione dichiarata senza nascondere i limiti", () => {
            // Builds a result directly, with an empty dictionary and one limit string, to reach
            // the state with no omitted elements.
            var result = new EbiblosRecoveryResult(DocumentContent.FromText("Prova", "", ""), new string('A', 64), 1, "EBIBLOS3", "-8 1 3 2", 1, 1, new Dictionary<int, int>(), new[] { "Limiti di prova" });
            var dialog = new EbiblosRecoveryDialog(result);
            try {
                PlaceOffscreen(dialog);
                dialog.Show();
                Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
                PumpEvents();
                // With nothing to list, the location box must still contain "Consultare comunque",
                // and neither navigation button may be enabled.
                if (!Descendants(dialog).OfType<TextBox>().Single(x => AutomationProperties.GetName(x).StartsWith("Posizione e contesto")).Text.Contains("Consultare comunque") || Descendants(dialog).OfType<Button>().Any(b => b.Content?.ToString() is "_Precedente" or "_Successivo" && b.IsEnabled)) throw new Exception("Stato senza omissioni fuorviante.");
            } finally { dialog.Close(); }
        });
    }

    /// <summary>
    /// Builds a small file directly. It holds the signature, a "&lt;Biblos/&gt;" block and a
    /// length-prefixed paragraph-property block, then records with two UTF-16 paragraphs, "Prima"
    /// and "Dopo", each closed by U+2029.
    /// </summary>
    private static byte[] ParagraphLayoutFixture() {
        byte[] A(string text) => Encoding.UTF8.GetBytes(text);
        // S writes a one-byte length, then the text. The length counts characters, so names must
        // be ASCII; checked makes lengths over 255 throw OverflowException instead of wrapping.
        byte[] S(string text) => [checked((byte)text.Length), .. A(text)];
        // N writes tag byte 4, then a little-endian int32; for example, 96 becomes 4 96 0 0 0.
        byte[] N(int value) { byte[] b = [4, 0, 0, 0, 0]; BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), value); return b; }
        // B prefixes a block with its little-endian byte length.
        byte[] B(byte[] data) { byte[] c = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(c, data.Length); return [.. c, .. data]; }
        // The stream sets LeftIndent 96 and SpaceAfter 16, then a Tabs collection with one item at
        // Position 192. The four trailing zeros close the tab item, the Tabs collection, the outer
        // item and the outer collection, matching the nesting used in ListCollectionRecord.
        byte[] field = [14, 1, .. S("LeftIndent"), .. N(96), .. S("SpaceAfter"), .. N(16), .. S("Tabs"), 14, 1, .. S("Position"), .. N(192), 0, 0, 0, 0];
        return [.. A("EBIBLOS3\r\n"), .. B(A("<Biblos/>")), .. A(""), .. B(field), .. A("0 1 0 8 0 0\r\n"), .. Encoding.Unicode.GetBytes("Prima\u2029"), .. A("-12 0 -1 1 0 0 0\r\n0 1 -1 9 0 0\r\n"), .. Encoding.Unicode.GetBytes("Dopo\u2029")];
    }

    /// <summary>
    /// Simulates an edit of the first run, replacing its text with a longer string ending in an
    /// emoji (two UTF-16 code units). Paragraph Text is rebuilt from all runs so that Text and Runs
    /// agree. The returned document keeps every other property of the source but holds only this
    /// edited paragraph.
    /// </summary>
    private static DocumentContent ParagraphLayoutEdit(DocumentContent source) {
        var paragraph = source.Paragraphs[0];
        var runs = paragraph.Runs.ToArray();
        runs[0] = runs[0] with { Text = "Testo ampliato 😀" };
        return source with { Paragraphs = [paragraph with { Text = string.Concat(runs.Select(r => r.Text)), Runs = runs }] };
    }

    /// <summary>
    /// Own eBiblos file: the container, bibliography and style collections of
    /// TopologyFixtureBytes, followed by the given records. A string is one ASCII record line; a
    /// byte array is written as it is (UTF-16 fragments, binary objects).
    /// </summary>
    private static byte[] EbiblosRecordsFixture(params object[] records) {
        byte[] basis = TopologyFixtureBytes();
        // Everything before the first "0 1 0 8 0 0" record line is kept. If the line is absent,
        // IndexOf returns -1 and AsSpan throws.
        int body = basis.AsSpan().IndexOf("0 1 0 8 0 0\r\n"u8);
        using var stream = new MemoryStream();
        stream.Write(basis.AsSpan(0, body));
        // Strings are ASCII-encoded with CRLF appended, so non-ASCII characters become '?'. Any
        // other record must be a byte[], or the cast throws.
        foreach (object record in records) stream.Write(record is string line ? Encoding.ASCII.GetBytes(line + "\r\n") : (byte[])record);
        return stream.ToArray();
    }

    /// <summary>A UTF-16 text fragment closed by the paragraph separator the reader stops at.</summary>
    private static byte[] Utf16Fragment(string text) => Encoding.Unicode.GetBytes(text + "\u2029");

    /// <summary>A binary object: four-byte little-endian length, then the bytes.</summary>
    private static byte[] BinaryObject(byte[] data) {
        // For example, a three-byte payload becomes 03 00 00 00 followed by those three bytes.
        byte[] result = new byte[data.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(result, data.Length);
        data.CopyTo(result, 4);
        return result;
    }

    /// <summary>
    /// List collection (record -9 subtype 4) in the Delphi streaming form the reader accepts: one
    /// style per array, each level a list type with its format; multi-level styles reset every
    /// level from its parent.
    /// </summary>
    private static object[] ListCollectionRecord(params (string Type, string Format)[][] styles) {
        using var stream = new MemoryStream();
        // A name is a one-byte length followed by ASCII, so it must stay under 256 characters.
        void Name(string value) { stream.WriteByte((byte)value.Length); stream.Write(Encoding.ASCII.GetBytes(value)); }
        // Tag 14 opens the collection of styles. Each style is an item opened by 1 and closed by
        // 0.
        stream.WriteByte(14);
        foreach (var levels in styles) {
            stream.WriteByte(1); Name("Levels"); stream.WriteByte(14);
            foreach (var (type, format) in levels) {
                stream.WriteByte(1); Name("ListType"); stream.WriteByte(7); Name(type);
                // Bullet formats use the wide form: tag 18, a four-byte character count in
                // platform byte order, then UTF-16 text. Other formats use tag 6 and a one-byte
                // length.
                if (type is "rvlstUnicodeBullet" or "rvlstBullet") { Name("FormatStringW"); stream.WriteByte(18); stream.Write(BitConverter.GetBytes(format.Length)); stream.Write(Encoding.Unicode.GetBytes(format)); }
                else { Name("FormatString"); stream.WriteByte(6); Name(format); }
                // Only styles with more than one level get the Options set holding rvloLevelReset,
                // and the 0 byte ends the set's members. This reset is what turns Nuova sottovoce
                // into 7.A. after the restart.
                if (levels.Length > 1) { Name("Options"); stream.WriteByte(11); Name("rvloLevelReset"); stream.WriteByte(0); }
                // Closes the level item.
                stream.WriteByte(0);
            }
            // Closes the Levels collection, then the style item.
            stream.WriteByte(0); stream.WriteByte(0);
        }
        // Closes the outer style collection.
        stream.WriteByte(0);
        // Returns three records: the header line with subtype 4 last, the property name line, then
        // the length-prefixed stream.
        return ["-9 2 0 0 2 0 4", "ListStyles", BinaryObject(stream.ToArray())];
    }

    /// <summary>One list marker record (index, level, explicit start, restart flag) and the text that follows it in the same paragraph.</summary>
    private static object[] ListItemRecords(string marker, string text) => ["-11 0 0 0 0 0 " + marker, "0 1 -1 9 0 0", Utf16Fragment(text)];

    /// <summary>Four numbered items, the third restarting at 7, so the fourth continues at 8.</summary>
    private static byte[] EbiblosListsFixture() => EbiblosRecordsFixture([
        .. ListCollectionRecord([("rvlstDecimal", "%s.")]),
        .. ListItemRecords("0 0 0 0", "Prima voce"), .. ListItemRecords("0 0 0 0", "Seconda voce"),
        .. ListItemRecords("0 0 7 1", "Ripartenza"), .. ListItemRecords("0 0 0 0", "Continua")]);

    /// <summary>
    /// A three-level list (decimal, upper letters, lower Roman numerals) restarted at 7 on its
    /// first level, and a separate bullet list: seven markers in all.
    /// </summary>
    private static byte[] EbiblosHierarchyFixture() => EbiblosRecordsFixture([
        .. ListCollectionRecord([("rvlstDecimal", "%0:s."), ("rvlstUpperAlpha", "%0:s.%1:s."), ("rvlstLowerRoman", "%0:s.%1:s.%2:s.")], [("rvlstUnicodeBullet", "\u2022")]),
        .. ListItemRecords("0 0 0 0", "Capitolo"), .. ListItemRecords("0 1 0 0", "Sezione"), .. ListItemRecords("0 1 0 0", "Seconda sezione"),
        .. ListItemRecords("0 2 0 0", "Dettaglio"), .. ListItemRecords("0 0 7 1", "Ripresa"), .. ListItemRecords("0 1 0 0", "Nuova sottovoce"),
        .. ListItemRecords("1 0 0 0", "Punto Symbol")]);

    /// <summary>
    /// A level-2 semantic heading holding an embedded PNG, then two paragraphs each followed by an
    /// original object the reader does not rebuild.
    /// </summary>
    private static byte[] EbiblosObjectsFixture() => EbiblosRecordsFixture(
        "-1027 5 0 0 0 0", "hid=1", "hlv=2", "htp=0", "hnc=-1", "hsm=",
        "0 1 -1 9 0 0", Utf16Fragment("Titolo recuperato"),
        "-3 6 -1 1 2 0 0", "", "TPngImage", "width=10", "height=10", "alt=Un punto recuperato",
        BinaryObject(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==")),
        "0 1 0 8 0 0", Utf16Fragment("Testo vicino al primo oggetto"), "-300 1 -1 1 0 0", "Oggetto originale non interpretato",
        "0 1 0 8 0 0", Utf16Fragment("Testo vicino al secondo oggetto"), "-300 1 -1 1 0 0", "Altro oggetto originale non interpretato");
}
