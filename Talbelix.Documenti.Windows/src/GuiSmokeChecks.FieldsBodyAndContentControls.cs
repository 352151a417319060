/*
 * Registers smoke checks through the supplied test callback, where each check pairs an Italian
 * description with a body that throws on failure. The checks cover field formatting in the WPF
 * rich-text model and its format dialog, uniform body replacement when preparing an eBiblos copy,
 * and Word content controls surviving DOCX import. Most round trips follow one path: build or
 * import a DocumentContent, turn it into a FlowDocument with WpfRichAdapter.Create, read it back
 * with WpfRichAdapter.Read and compare. The internal helpers after them provide logical-tree
 * walks, assertion and rejection helpers, colour compositing, eBiblos fixture bytes, bibliographic
 * editor dialogs and readers that rebuild a document from a flow plus dialog values.
 */
using System.IO;
using System.Text;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Export;
using Paragraph = Talbelix.Documenti.Core.Paragraph;
using FlowParagraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Verifica il formato dei campi di testo nel modello WPF e nel dialogo di formato.
    /// </summary>
    private static void RunTextFieldFormattingChecks(Action<string, Action> test)
    {
        test("Formato campi: oggetto atomico WPF e lettura modello esatti", () =>
        {
            // The title carries a non-ASCII character, so the field text also exercises Unicode
            // through the WPF round trip.
            var document = DocumentContent.FromText(string.Empty, "Titolo Ω", string.Empty);
            var field = DocumentTextFields.Create(document, DocumentTextField.Title, new InlineFormatting(
                Bold: true,
                Italic: true,
                Underline: true,
                FontName: "Arial",
                FontSize: 17.5,
                Color: "#1A2B3C",
                Language: "it-IT"));
            // Replaces the body with one paragraph whose only run is the title field, so the flow
            // must contain exactly one paragraph holding exactly one inline.
            document = document with { Paragraphs = [new Paragraph(field.Text, ParagraphStyle.Body) { Runs = [field] }] };
            var flow = WpfRichAdapter.Create(document);
            // Each Single call also checks the shape: the field must appear as one
            // InlineUIContainer, an atomic element rather than editable runs, hosting a TextBlock.
            var container = flow.Blocks.OfType<FlowParagraph>().Single().Inlines.OfType<InlineUIContainer>().Single();
            var text = (TextBlock)container.Child;
            var run = text.Inlines.OfType<Run>().Single();
            // WPF font sizes are in device-independent pixels (1/96 inch) while the model uses
            // points (1/72 inch): 17.5 pt × 96 / 72 ≈ 23.33, compared exactly because both sides
            // use the same formula. The help text must mention the format so assistive technology
            // can announce it.
            if (run.FontWeight != FontWeights.Bold || run.FontStyle != FontStyles.Italic || run.FontSize != 17.5 * 96d / 72
                || !run.Language.IetfLanguageTag.Equals("it-IT", StringComparison.OrdinalIgnoreCase)
                || !AutomationProperties.GetHelpText(text).Contains("formato"))
            {
                throw new Exception("Formato visivo o aiuto del campo mancante.");
            }
            // Reads the flow back against the same document, title and author, so any difference
            // can only come from how the field was rendered.
            var visuallyRepresented = WpfRichAdapter.Read(flow, document, document.Title, document.Author, null);
            // The single effective run must compare equal to the original field, which means both
            // its formatting and its field identity survived the WPF step.
            if (visuallyRepresented.Paragraphs.Single().EffectiveRuns.Single() != field)
                throw new Exception("Il campo perde formato o identità nel passaggio WPF.");
        });
        test("Formato campi: dialogo accessibile e valori preesistenti", () =>
        {
            // Italic is left unset here, so the dialog must show existing values without requiring
            // every flag to be on.
            var dialog = new FieldFormattingDialog(new InlineFormatting(
                Bold: true,
                Underline: true,
                FontName: "Arial",
                FontSize: 17.5,
                Color: "#1A2B3C",
                Language: "it-IT"));
            try
            {
                // The dialog root is excluded, so only the controls inside it are counted.
                var descendants = StructuredControls(dialog).ToArray();
                var textBoxes = descendants.OfType<TextBox>().ToArray();
                var checkBoxes = descendants.OfType<CheckBox>().ToArray();
                // Expects exactly four text boxes and three check boxes, each with a non-blank
                // automation name, and the font name and language pre-filled from the starting
                // formatting.
                if (textBoxes.Length != 4 || checkBoxes.Length != 3
                    || textBoxes.Any(box => string.IsNullOrWhiteSpace(AutomationProperties.GetName(box)))
                    || checkBoxes.Any(box => string.IsNullOrWhiteSpace(AutomationProperties.GetName(box)))
                    || !textBoxes.Any(box => box.Text == "Arial")
                    || !textBoxes.Any(box => box.Text == "it-IT"))
                {
                    throw new Exception("Etichette o valori del formato assenti.");
                }
            }
            finally { dialog.Close(); }
        });
    }

    /// <summary>
    /// Verifica la sostituzione uniforme del corpo nella copia del documento eBiblos.
    /// </summary>
    private static void RunUniformBodyChecks(Action<string, Action> test)
    {
        test("Corpo uniforme: testo WPF nuovo e numero paragrafi diverso producono una copia con provenienza nuova",
            () =>
            {
                // The false fixture is used where three source paragraphs with four native text
                // records are expected to become two written paragraphs.
                var source = UniformBodyFixtureBytes(false);
                var recovered = EbiblosTextRecovery.FromBytes(source, true).Document;
                var edited = ReadUniformBodyDocument(CreateUniformBodyDocument(recovered), recovered);
                var result = MainWindow.PrepareUniformBodyEbiblosCopyForSmokeTest(source, edited);
                // Fails when the prepared result does not match the edited document it was built
                // from.
                EbiblosUniformBodySourceWriter.RequireCurrent(edited, result);
                // An empty source record map means no written paragraph keeps a native identity
                // from the replaced source records, and the copy must still count as changed.
                if (!result.BodyWasReplaced || result.ReplacedSourceParagraphs != 3 || result.WrittenBodyParagraphs != 2
                    || result.ReplacedSourceNativeTextRecords != 4 || result.WrittenNativeTextRecords != 2
                    || result.SourceRecordMap.Count != 0 || !MainWindow.HasEbiblosCopyChanges(result))
                    throw new Exception("Il corpo nuovo mantiene identità native inesistenti o contatori inesatti.");
            });
        test("Corpo uniforme: un paragrafo diventa due e i run nuovi uguali si normalizzano soltanto nella copia",
            () =>
            {
                var source = UniformBodyFixtureBytes(true);
                var recovered = EbiblosTextRecovery.FromBytes(source, true).Document;
                var edited = ReadUniformBodyDocument(CreateUniformBodyDocument(recovered), recovered);
                var result = MainWindow.PrepareUniformBodyEbiblosCopyForSmokeTest(source, edited);
                EbiblosUniformBodySourceWriter.RequireCurrent(edited, result);
                if (result.ReplacedSourceParagraphs != 1 || result.ReplacedSourceNativeTextRecords != 2
                    || result.WrittenBodyParagraphs != 2 || result.CanonicalDocument.Paragraphs.Any(p => p.Runs.Count != 1)
                    || !source.AsSpan(0, result.PreservedGlobalPrefixBytes)
                        .SequenceEqual(result.Bytes.AsSpan(0, result.PreservedGlobalPrefixBytes))
                    || recovered.Paragraphs.Count != 1)
                    throw new Exception("La sostituzione perde stili globali o confonde fonte e copia canonica.");
            });
        test("Corpo uniforme: richiesta successiva e vecchio percorso rifiutano testo e struttura non correnti",
            () =>
            {
                var bytes = UniformBodyFixtureBytes(true);
                var recovered = EbiblosTextRecovery.FromBytes(bytes, true).Document;
                var flow = CreateUniformBodyDocument(recovered);
                var edited = ReadUniformBodyDocument(flow, recovered);
                var prepared = MainWindow.PrepareUniformBodyEbiblosCopyForSmokeTest(bytes, edited);
                EbiblosUniformBodySourceWriter.RequireCurrent(edited, prepared);
                // Changes the live flow after preparation, so a re-read yields a document that no
                // longer matches the prepared result.
                flow.Blocks.OfType<FlowParagraph>().First().Inlines.OfType<Run>().First().Text = "Testo successivo";
                var later = ReadUniformBodyDocument(flow, recovered);
                // Both the later text and the bibliographic splice path must refuse a result
                // prepared for different input.
                ExpectUniformBodyRejected(() => EbiblosUniformBodySourceWriter.RequireCurrent(later, prepared));
                ExpectUniformBodyRejected(() => MainWindow.PrepareBibliographicSpliceEbiblosCopyForSmokeTest(bytes, edited));
            });
    }

    /// <summary>
    /// Verifica che i controlli contenuto di Word arrivino intatti al modello WPF.
    /// </summary>
    private static void RunWordContentControlsChecks(Action<string, Action> test)
    {
        test("Controlli Word: testo e campo recuperati arrivano al modello WPF", () =>
        {
            var document = DocumentContent.FromText(string.Empty, "Titolo Ω", string.Empty);
            var field = DocumentTextFields.Create(document, DocumentTextField.Title, new InlineFormatting(Bold: true));
            document = document with { Paragraphs = [new Paragraph(field.Text, ParagraphStyle.Body) { Runs = [field] }] };
            // Exports a one-paragraph DOCX holding only the title field, then rebuilds the archive
            // with that paragraph wrapped in a content control.
            using var source = new MemoryStream();
            RichDocumentFormats.ExportDocx(document, source);
            source.Position = 0;
            using var original = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read);
            using var target = new MemoryStream();
            // leaveOpen keeps target usable after the archive is disposed; disposal writes the zip
            // central directory, so target is rewound and read only after this block ends.
            using (var archive = new System.IO.Compression.ZipArchive(target, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                var w = (System.Xml.Linq.XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                // The customXml JSON entry is dropped, so the imported document has to be rebuilt
                // from the remaining package parts.
                foreach (var entry in original.Entries.Where(entry => entry.FullName != "customXml/talbelix-v1.json"))
                {
                    using var input = entry.Open(); using var output = archive.CreateEntry(entry.FullName).Open();
                    if (entry.FullName == "word/document.xml")
                    {
                        var xml = System.Xml.Linq.XDocument.Load(input);
                        // Takes the first w:p of the body; the variable named run holds that
                        // paragraph element.
                        var run = xml.Root!.Element(w + "body")!.Element(w + "p")!;
                        // Wraps the paragraph in w:sdt with an empty w:sdtPr, putting a copy of
                        // the paragraph inside w:sdtContent in place of the original.
                        run.ReplaceWith(new System.Xml.Linq.XElement(w + "sdt",
                            new System.Xml.Linq.XElement(w + "sdtPr"),
                            new System.Xml.Linq.XElement(w + "sdtContent", new System.Xml.Linq.XElement(run))));
                        xml.Save(output);
                    }
                    else input.CopyTo(output);
                }
            }
            target.Position = 0;
            var recovered = RichDocumentFormats.ImportDocx(target).Document;
            var flow = WpfRichAdapter.Create(recovered);
            var visuallyRepresented = WpfRichAdapter.Read(flow, recovered, recovered.Title, recovered.Author, null);
            // Both the text and the Title field marker must survive the wrapper, the import and
            // the WPF round trip.
            if (visuallyRepresented.Paragraphs.Single().Text != document.Title
                || visuallyRepresented.Paragraphs.Single().EffectiveRuns.Single().TextField != DocumentTextField.Title)
                throw new Exception("Contenuto o campo perso nel passaggio al modello WPF.");
        });
    }

    /// <summary>Restituisce la radice e tutti i suoi discendenti logici.</summary>
    internal static IEnumerable<DependencyObject> TestedControls(DependencyObject root)
    {
        // Depth-first pre-order walk: the root comes first, then each logical child followed by
        // its own descendants.
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (var node in TestedControls(child))
                yield return node;
        }
    }

    /// <summary>Fallisce esplicitamente quando un'asserzione strutturale non è soddisfatta.</summary>
    internal static void Check(bool value, string message)
    {
        // Throws InvalidOperationException carrying the message only when the condition is false.
        if (!value) throw new InvalidOperationException(message);
    }

    /// <summary>Calcola la composizione di un colore semitrasparente su uno sfondo.</summary>
    internal static Color CompositeOver(Color foreground, Color background)
    {
        // Standard alpha-over blend per channel, truncated by integer division: with foreground A
        // = 128, f = 255 and b = 0, the result is (255·128 + 0·127) / 255 = 128.
        static byte Channel(byte f, byte b, Color fg) => (byte)((f * fg.A + b * (255 - fg.A)) / 255);
        // The result is always opaque because FromRgb sets alpha to 255; the background alpha is
        // ignored.
        return Color.FromRgb(Channel(foreground.R, background.R, foreground), Channel(foreground.G, background.G, foreground), Channel(foreground.B, background.B, foreground));
    }

    /// <summary>Costruisce la fixture eBiblos minimale e il suo modello recuperato.</summary>
    internal static (byte[] Bytes, DocumentContent Expected) FormatReplacementEbiblosFixture(bool multiple)
    {
        // Every run shares this formatting, so the fixture's body records differ only in their
        // text.
        var format = new InlineFormatting(FontName: "Arial", FontSize: 10, Language: "it-IT");
        var sources = multiple
            ? new[] { "prima parola dopo", "seconda parola dopo" }
            : new[] { "prima parola dopo" };
        var source = new DocumentContent("Titolo iniziale", "Autrice iniziale",
        [.. sources.Select(text => new Paragraph(text, ParagraphStyle.Body)
        {
            Runs = [new InlineSpan(text, format)],
        })]) { Metadata = new DocumentMetadata("it-IT", "Argomento iniziale") };
        var prepared = MainWindow.PrepareLinkedEbiblosForSmokeTest(source);
        // With one paragraph, the linked eBiblos bytes and their recovered document are returned
        // as they are.
        if (!multiple) return (prepared.Bytes, prepared.Recovery.Document);
        // Entries with a non-negative record type are taken as body records, and exactly two are
        // required before the bytes are rewritten.
        var body = prepared.Recovery.Ledger.Entries.Where(e => e.RecordType >= 0).ToArray();
        if (body.Length != 2) throw new Exception("La fixture deve contenere due record propri.");
        var bytes = prepared.Bytes;
        var first = body[0]; var last = body[^1];
        // The first record's header line ends at its first CRLF; that offset is relative to the
        // record start.
        var separator = bytes.AsSpan(first.SourceByteOffset, first.SourceByteLength).IndexOf("\r\n"u8);
        // Splits the header into at most six space-separated tokens, so any spaces after the fifth
        // stay inside the last token.
        var payload = Encoding.UTF8.GetString(bytes, first.SourceByteOffset, separator).Split(' ', 6);
        payload[1] = "2";
        using var multiParagraph = new MemoryStream();
        // Rebuilds the file: bytes before the first record, the rewritten header, only the text
        // segment of each body record in order, then everything after the last record.
        multiParagraph.Write(bytes.AsSpan(0, first.SourceByteOffset));
        multiParagraph.Write(Encoding.UTF8.GetBytes(string.Join(" ", payload) + "\r\n"));
        foreach (var entry in body)
        {
            var text = entry.Segments.Single(s => s.Role == "testo");
            multiParagraph.Write(bytes.AsSpan(text.SourceByteOffset, text.SourceByteLength));
        }
        multiParagraph.Write(bytes.AsSpan(last.SourceByteOffset + last.SourceByteLength));
        var changed = multiParagraph.ToArray();
        // The expected model is recovered from the rewritten bytes themselves, so it reflects how
        // the merged record is actually read.
        return (changed, EbiblosTextRecovery.FromBytes(changed, true).Document);
    }

    /// <summary>
    /// Crea il dialogo delle proprietà bibliografiche con titolo, autore e argomento.
    /// </summary>
    internal static EditorForm BibliographicDialog(DocumentContent document)
    {
        // The keys title, author and subject are what Read looks up; a missing subject is shown as
        // an empty field.
        return new EditorForm("Proprietà bibliografiche",
        [
            ("title", "Titolo", document.Title),
            ("author", "Autore", document.Author),
            ("subject", "Argomento", document.Metadata.Subject ?? string.Empty),
        ]);
    }

    /// <summary>Percorre i discendenti logici della finestra senza includere la radice.</summary>
    internal static IEnumerable<DependencyObject> StructuredControls(DependencyObject parent)
    {
        // Unlike TestedControls, the starting element itself is never yielded, only its
        // descendants in pre-order.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var nested in StructuredControls(child)) yield return nested;
        }
    }

    /// <summary>
    /// Single throws when no text box, or more than one, carries the given automation name.
    /// </summary>
    internal static void Set(EditorForm form, string label, string value) =>
        StructuredControls(form).OfType<TextBox>().Single(box => AutomationProperties.GetName(box) == label)
            .Text = value;

    /// <summary>Marca in grassetto la parola "parola" nel primo o, se richiesto, nel secondo paragrafo.</summary>
    internal static void ApplyBoldToWords(FlowDocument flow, bool multiple)
    {
        // Takes the first Run of the first paragraph, or of the second when multiple is true,
        // matching the fixture texts "prima parola dopo" and "seconda parola dopo".
        var run = flow.Blocks.OfType<FlowParagraph>().ElementAt(multiple ? 1 : 0).Inlines.OfType<Run>().First();
        var length = "parola".Length;
        // "prima " is 6 characters and "seconda " is 8, so these offsets land on the start of
        // "parola", and adding its length 6 gives the end.
        var start = run.ContentStart.GetPositionAtOffset(multiple ? 8 : 6, LogicalDirection.Forward)!;
        var end = run.ContentStart.GetPositionAtOffset((multiple ? 8 : 6) + length, LogicalDirection.Forward)!;
        new TextRange(start, end).ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
    }

    /// <summary>Legge i metadati toccati e la struttura WPF senza rimappare la fonte.</summary>
    internal static DocumentContent Read(FlowDocument flow, DocumentContent original, EditorForm form)
    {
        // Only the subject is taken from the form; the other metadata stays as in the original.
        var metadata = original.Metadata with { Subject = form["subject"] };
        // Title and author come from the dialog, while the paragraphs come from the flow.
        return WpfRichAdapter.Read(flow, original with { Metadata = metadata },
            form["title"], form["author"], null);
    }

    /// <summary>
    /// Only InvalidDataException counts as a rejection; any other exception propagates, and no
    /// exception at all fails the check.
    /// </summary>
    internal static void Rejected(Action action)
    {
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new Exception("Il risultato preparato per un input diverso è stato accettato.");
    }

    /// <summary>
    /// Convert.FromBase64String returns a new array on each call, so callers can modify the bytes
    /// freely.
    /// </summary>
    internal static byte[] HybridSectionSplitSource() =>
        Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAxIDEgLTEgOSAwIDANCnAAYQByAG8AbABhACkgMCAxIDEgOCAwIDANCkIAZQB0AGEAIABhAAEDIAA92ADeKSAxIDEgMCA4IDAgMA0KRwBhAG0AbQBhACAAZgBpAG4AZQApIA==");

    /// <summary>Crea il dialogo delle proprietà bibliografiche con il solo titolo e argomento.</summary>
    internal static EditorForm TitleAndSubjectDialog(DocumentContent document)
    {
        // Same as BibliographicDialog without the author entry, so reading form["author"] from
        // this dialog is not possible.
        return new EditorForm("Proprietà bibliografiche",
        [
            ("title", "Titolo", document.Title),
            ("subject", "Argomento", document.Metadata.Subject ?? string.Empty),
        ]);
    }

    /// <summary>Percorre i discendenti logici del dialogo senza includere la radice.</summary>
    internal static IEnumerable<DependencyObject> TitleAndSubjectControls(DependencyObject parent)
    {
        // Same pre-order walk as StructuredControls, excluding the starting element.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var nested in TitleAndSubjectControls(child)) yield return nested;
        }
    }

    /// <summary>
    /// Fails unless exactly one text box in the dialog has the given automation name.
    /// </summary>
    internal static void SetTitleOrSubject(EditorForm form, string label, string value) =>
        TitleAndSubjectControls(form).OfType<TextBox>().Single(box => AutomationProperties.GetName(box) == label)
            .Text = value;

    /// <summary>Legge titolo e argomento dal dialogo mantenendo l'autore originale.</summary>
    internal static DocumentContent ReadTitleAndSubject(FlowDocument flow, DocumentContent original, EditorForm form) =>
        WpfRichAdapter.Read(flow, original with { Metadata = original.Metadata with { Subject = form["subject"] } },
            form["title"], original.Author, null);
}
