/*
 * Smoke checks for the WPF main window and the rich-text adapter. They cover the index return
 * history, rewrites of inherited formatting in table cells, language hints recovered from eBiblos
 * bytes, internal links and the hyphenation option. Each Run method gets a test callback that
 * takes a name and an action. It registers actions that pass by returning and fail by throwing an
 * Exception with an Italian message. Window checks act first and call PumpEvents before reading
 * caret, focus or the active editor. Round-trip checks send bytes through EbiblosTextRecovery,
 * WpfRichAdapter.Create and Read, and a MainWindow prepare method, then compare the resulting
 * bytes with the input.
 */
using System.IO;
using System.Buffers.Binary;
using System.Text;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;
using Paragraph = Talbelix.Documenti.Core.Paragraph;
using WpfParagraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    // Ogni voce dell'indice registra la sua sorgente e il ritorno riattiva
    // proprio quella sorgente. Un rapporto cambiato o chiuso blocca il ritorno
    // senza spostare documento o focus.
    private static void RunIndexReturnChecks(Action<string, Action> test)
    {
        // The jump must leave the source editor active and push exactly one return entry.
        // Returning must then activate the report editor, put the caret on the "Titolo 2" line,
        // give it keyboard focus and pop the history back to zero.
        test("Ritorno indice WPF: scheda voce e focus ripristinati dopo il salto", () =>
        {
            WithContentsCopy((window, original, reportEditor, report) =>
            {
                // The meaning of the three numeric arguments is defined by
                // NavigateIndexForSmokeTest, not here; this check relies only on the entry whose
                // line is "Titolo 2".
                window.NavigateIndexForSmokeTest(report, 2, 0, 0);
                // Pumping lets queued dispatcher work finish, so the editor identity and the
                // history count are read after the navigation has settled.
                PumpEvents();
                if (!ReferenceEquals(original, window.EditorForSmokeTest) || window.IndexReturnCountForSmokeTest != 1)
                {
                    throw new Exception("Salto o registrazione del ritorno assenti.");
                }

                if (!window.TryReturnToIndex(out string? error))
                {
                    throw new Exception(error);
                }

                PumpEvents();
                // The caret paragraph is assumed non-null and of the WPF paragraph type; if it is
                // not, the cast throws and the check fails.
                WpfParagraph restoredParagraph = (WpfParagraph)reportEditor.CaretPosition.Paragraph!;
                // TextRange text of a paragraph can end with a line break, so CR and LF are
                // trimmed before the exact comparison with the heading text.
                var restoredLine = new TextRange(restoredParagraph.ContentStart, restoredParagraph.ContentEnd).Text.TrimEnd('\r', '\n');
                if (!ReferenceEquals(reportEditor, window.EditorForSmokeTest) || !reportEditor.IsKeyboardFocusWithin ||
                    restoredLine != "Titolo 2" || window.IndexReturnCountForSmokeTest != 0)
                {
                    throw new Exception("Voce o focus non ripristinati.");
                }
            }, 2);
        });

        // Worked case: remembering entries 1 to 40 pushes 40 entries, and a cap of 32 drops the
        // oldest 8, leaving entries 9 to 40. Remembering 40 again right after 40 collapses into
        // the top entry, so the count stays 32. One return pops 40, LIFO, and leaves 31.
        test("Ritorno indice WPF: storia limitata32 con duplicati consecutivi collassati", () =>
        {
            WithContentsCopy((window, original, reportEditor, report) =>
            {
                for (int index = 1; index <= 40; index++)
                {
                    window.RememberCurrentIndexForSmokeTest(index);
                }

                // This repeat is the consecutive duplicate; if it were stored, the count would
                // still be 32 under the cap, but the next pop would also land on 40.
                window.RememberCurrentIndexForSmokeTest(40);
                if (window.IndexReturnCountForSmokeTest != 32)
                {
                    throw new Exception("Limite o deduplicazione non rispettati.");
                }

                if (!window.TryReturnToIndex(out string? error))
                {
                    throw new Exception(error);
                }

                WpfParagraph restoredParagraph = (WpfParagraph)reportEditor.CaretPosition.Paragraph!;
                var restoredLine = new TextRange(restoredParagraph.ContentStart, restoredParagraph.ContentEnd).Text.TrimEnd('\r', '\n');
                // Both the restored line and the remaining count are checked, so a FIFO pop (which
                // would give entry 9) or a pop that removes nothing both fail.
                if (restoredLine != "Titolo 40" || window.IndexReturnCountForSmokeTest != 31)
                {
                    throw new Exception("Ordine LIFO non conservato.");
                }
            }, 40);
        });

        test("Ritorno indice WPF: rapporto modificato rifiutato senza spostare il focus", () =>
        {
            WithContentsCopy((window, original, reportEditor, report) =>
            {
                window.NavigateIndexForSmokeTest(report, 1, 0, 0);
                // Adding a block to the report after the jump changes the report that the entry
                // recorded. The return must be refused with a message containing "cambiato", leave
                // the source editor active and drop the stale entry, so the count becomes zero.
                reportEditor.Document.Blocks.Add(new WpfParagraph(new Run("Nuovo testo")));
                bool accepted = window.TryReturnToIndex(out string? message);
                if (accepted || !ReferenceEquals(original, window.EditorForSmokeTest) ||
                    !message!.Contains("cambiato") || window.IndexReturnCountForSmokeTest != 0)
                {
                    // The message lists every checked value, so a failure shows which of the four
                    // conditions broke, together with the current focus state of the source
                    // editor.
                    throw new Exception(
                        $"Rapporto modificato accettato o focus spostato. Ritorno={accepted}; sorgente attiva={ReferenceEquals(original, window.EditorForSmokeTest)}; storia={window.IndexReturnCountForSmokeTest}; messaggio={message}; focus sorgente={original.IsKeyboardFocusWithin}.");
                }
            }, 2);
        });

        test("Ritorno indice WPF: rapporto chiuso non viene riaperto", () =>
        {
            WithContentsCopy((window, original, reportEditor, report) =>
            {
                window.NavigateIndexForSmokeTest(report, 1, 0, 0);
                // After the report is closed, the return must fail with a message containing
                // "chiuso" and must not make the report editor active again.
                window.CloseLastIndexForSmokeTest();
                if (window.TryReturnToIndex(out string? missingMessage) || !missingMessage!.Contains("chiuso") ||
                    ReferenceEquals(reportEditor, window.EditorForSmokeTest))
                {
                    throw new Exception("Rapporto chiuso riaperto o non segnalato.");
                }
            }, 2);
        });
    }

    /// <summary>
    /// Cella ereditata: la selezione passa dal percorso dedicato e conserva
    /// testo e geometria della cella; l'apertura senza modifiche conserva i
    /// byte, una richiesta successiva e il percorso precedente sono rifiutati.
    /// </summary>
    private static void RunInheritedCellRangeChecks(Action<string, Action> test)
    {
        // The first cell of the fixture table is edited by italicizing a word and then prepared
        // through the inherited-range path. The result must count exactly one changed inherited
        // range and one added parent font style, and must report changes. The cell must keep its
        // spans and paragraph text, and at least one run must end up italic.
        test("Cella ereditata: selezione dal dialogo usa il nuovo percorso e conserva testo e geometria", () =>
        {
            byte[] sourceBytes = EbiblosTableFixture();
            DocumentContent source = EbiblosTextRecovery.FromBytes(sourceBytes, true).Document;
            DocumentContent edited = ItalicizeFirstCellWord(source);
            EbiblosInheritedNestedRangeFormattingRewriteResult result = MainWindow.PrepareInheritedRangeEbiblosCopyForSmokeTest(sourceBytes, edited);
            // RequireCurrent ties the prepared result to the document it was built from; the third
            // check shows that it rejects a document that differs from that one.
            EbiblosInheritedNestedRangeFormattingSourceWriter.RequireCurrent(edited, result);
            DocumentTableCell originalCell = source.Tables![0].Rows[0].Cells[0];
            DocumentTableCell rewrittenCell = result.CanonicalDocument.Tables![0].Rows[0].Cells[0];
            if (result.ChangedInheritedFormattingRanges != 1 || result.AddedParentFontStyles != 1 ||
                !MainWindow.HasEbiblosCopyChanges(result) ||
                rewrittenCell.ColumnSpan != originalCell.ColumnSpan || rewrittenCell.RowSpan != originalCell.RowSpan ||
                rewrittenCell.Paragraphs[0].Text != originalCell.Paragraphs[0].Text ||
                rewrittenCell.Paragraphs[0].EffectiveRuns.All(span => span.Formatting?.Italic != true))
            {
                throw new Exception("Selezione, contenuto o proprietario dello stile non conservati.");
            }
        });

        // Preparing the unedited recovered document must be a no-op: no changes, zero counters and
        // output bytes equal to the input, byte for byte.
        test("Cella ereditata: apertura senza modifiche mantiene byte e percorso104", () =>
        {
            byte[] sourceBytes = EbiblosTableFixture();
            DocumentContent source = EbiblosTextRecovery.FromBytes(sourceBytes, true).Document;
            EbiblosInheritedNestedRangeFormattingRewriteResult result = MainWindow.PrepareInheritedRangeEbiblosCopyForSmokeTest(sourceBytes, source);
            EbiblosInheritedNestedRangeFormattingSourceWriter.RequireCurrent(source, result);
            if (MainWindow.HasEbiblosCopyChanges(result) || result.ChangedInheritedFormattingRanges != 0 ||
                result.AddedParentFontStyles != 0 || !result.Bytes.SequenceEqual(sourceBytes))
            {
                throw new Exception("Apertura senza modifiche altera il documento.");
            }
        });

        test("Cella ereditata: richiesta successiva e percorso precedente restano protetti", () =>
        {
            byte[] sourceBytes = EbiblosTableFixture();
            DocumentContent source = EbiblosTextRecovery.FromBytes(sourceBytes, true).Document;
            DocumentContent edited = ItalicizeFirstCellWord(source);
            EbiblosInheritedNestedRangeFormattingRewriteResult result = MainWindow.PrepareInheritedRangeEbiblosCopyForSmokeTest(sourceBytes, edited);
            // A record copy that differs only in Title counts as a later request, so the earlier
            // preparation must be rejected as stale.
            ExpectStalePreparationRejected(() => EbiblosInheritedNestedRangeFormattingSourceWriter.RequireCurrent(edited with { Title = "Titolo successivo" }, result));
            // For the same edit, the older nested-range preparation path must also be rejected
            // rather than accepted as a second way in.
            ExpectStalePreparationRejected(() => MainWindow.PrepareNestedRangeEbiblosCopyForSmokeTest(sourceBytes, edited));
        });
    }

    /// <summary>
    /// Lingua recuperata da eBiblos: la sola lettura dell’editor conserva i
    /// byte, la modifica del testo conserva la lingua originale e un cambio di
    /// lingua effettivo resta una modifica rifiutata dal writer rigoroso.
    /// </summary>
    private static void RunInlineLanguageHintChecks(Action<string, Action> test)
    {
        // A single-paragraph source whose one run carries the language "it-IT". The other
        // positional formatting values only make the run non-default, and the checks below never
        // read them.
        DocumentContent cleanSource = new(
            "Titolo",
            "Autrice",
            new[] { new Paragraph("Testo proprio", ParagraphStyle.Body) { Runs = [new InlineSpan("Testo proprio", new InlineFormatting(true, false, false, null, 13.5, null, "it-IT"))] } });
        byte[] cleanBytes = EbiblosFormattedDocumentWriter.Prepare(cleanSource).Bytes;
        DocumentContent source = EbiblosTextRecovery.FromBytes(cleanBytes, true).Document;
        test("Lingua recuperata: no-op eBiblos dopo lettura editor", () =>
        {
            // Create followed by Read with no edit must give a document whose prepared copy equals
            // the clean bytes, so reading alone adds no change.
            FlowDocument roundTripDocument = WpfRichAdapter.Create(source);
            DocumentContent read = WpfRichAdapter.Read(roundTripDocument, source, source.Title, source.Author);
            byte[] prepared = MainWindow.PrepareEbiblosCopyForSmokeTest(cleanBytes, read).Bytes;
            if (!prepared.SequenceEqual(cleanBytes))
            {
                throw new Exception("La sola lettura dell’editor modifica eBiblos.");
            }
        });

        test("Lingua recuperata: modifica del testo conserva grafia e stile originale", () =>
        {
            FlowDocument document = WpfRichAdapter.Create(source);
            Run editedRun = ((WpfParagraph)document.Blocks.FirstBlock).Inlines.OfType<Run>().Single();
            // The new text mixes an accented letter with a character outside the Basic
            // Multilingual Plane, so it needs a surrogate pair in UTF-16. Exactly one fragment
            // must change, and the recovered run must still carry "it-IT".
            editedRun.Text = "Testo nuovo città🙂";
            DocumentContent edited = WpfRichAdapter.Read(document, source, source.Title, source.Author);
            EbiblosBibliographicRewriteResult writerResult = MainWindow.PrepareEbiblosCopyForSmokeTest(cleanBytes, edited);
            if (writerResult.ChangedFragments != 1 ||
                writerResult.Recovery.Document.Paragraphs[0].Runs[0].Formatting!.Language != "it-IT")
            {
                throw new Exception("Testo modificato perde la lingua originale.");
            }
        });

        test("Recupero senza stili: valori assenti preservati dopo lettura", () =>
        {
            // A minimal stream is built by hand: a signature line, a four-byte little-endian
            // header length, the header, two numeric lines, then UTF-16LE text closed by U+2029.
            // Here "<Biblos/>" is 9 UTF-8 bytes, so the length field holds 9.
            byte[] header = Encoding.UTF8.GetBytes("<Biblos/>");
            byte[] headerLength = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(headerLength, header.Length);
            byte[] minimal = Encoding.UTF8.GetBytes("EBIBLOS3\r\n")
                .Concat(headerLength)
                .Concat(header)
                .Concat(Encoding.UTF8.GetBytes("-8 1 3 2\r\n0 1 0 8 0 0\r\n"))
                .Concat(Encoding.Unicode.GetBytes("Testo\u2029"))
                .ToArray();
            // Recovery of this input is expected to have no notes, tables, images or formatting.
            // Reading it back must keep all of these null, and preparing must return the input
            // bytes unchanged.
            DocumentContent noStyleSource = EbiblosTextRecovery.FromBytes(minimal, true).Document;
            DocumentContent readBack = WpfRichAdapter.Read(WpfRichAdapter.Create(noStyleSource), noStyleSource, noStyleSource.Title, noStyleSource.Author);
            if (readBack.Notes is not null || readBack.Tables is not null || readBack.Images is not null ||
                readBack.Paragraphs[0].Formatting is not null || readBack.Paragraphs[0].Runs[0].Formatting is not null ||
                !MainWindow.PrepareEbiblosCopyForSmokeTest(minimal, readBack).Bytes.SequenceEqual(minimal))
            {
                throw new Exception("La lettura introduce dati assenti nella sorgente senza stili.");
            }
        });

        test("Lingua recuperata: cambio di lingua effettivo resta una modifica", () =>
        {
            FlowDocument document = WpfRichAdapter.Create(source);
            Run localeRun = ((WpfParagraph)document.Blocks.FirstBlock).Inlines.OfType<Run>().Single();
            // Changing the run language in the WPF document is a real edit. Read must report it as
            // the canonical "en-US" instead of restoring "it-IT".
            localeRun.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
            DocumentContent changedLocale = WpfRichAdapter.Read(document, source, source.Title, source.Author);
            if (changedLocale.Paragraphs[0].Runs[0].Formatting!.Language != "en-US")
            {
                throw new Exception("La lingua nuova è stata sostituita con quella originale o non è canonica.");
            }

            // Only InvalidDataException counts as the strict writer refusing the change. Any other
            // exception escapes and fails the check, and a successful preparation reaches the
            // final throw.
            try
            {
                _ = MainWindow.PrepareEbiblosCopyForSmokeTest(cleanBytes, changedLocale);
            }
            catch (InvalidDataException)
            {
                return;
            }

            throw new Exception("La modifica di lingua elude il writer rigoroso.");
        });
    }

    // Il collegamento interno resta apribile e con etichetta accessibile
    // corretta, rimando e formattazione non si confondono e una destinazione
    // mancante resta conservata senza essere risolta.
    private static DocumentContent InternalLinkFixture() => new(
        "Rimandi", string.Empty,
        new[]
        {
            new Paragraph("Vai ora", ParagraphStyle.Body)
            {
                // Both runs link to "#target" but carry different emphasis, one bold and one
                // italic. The second paragraph defines the bookmark "target" without the leading
                // "#", so a resolved link points to paragraph index 1.
                Runs = new[]
                {
                    new InlineSpan("Vai ", new InlineFormatting(Bold: true), Link: "#target"),
                    new InlineSpan("ora", new InlineFormatting(Italic: true), Link: "#target")
                }
            },
            new Paragraph("Titolo", ParagraphStyle.Heading1) { Bookmarks = new[] { "target" } }
        });

    /// <summary>
    /// Four link checks: how links are built in WPF and read back, which tag wins on read, real
    /// navigation with focus in a shown window, and a missing target.
    /// </summary>
    private static void RunInternalLinkChecks(Action<string, Action> test)
    {
        test("Collegamenti interni WPF: URI relativo, etichetta e formattazione", () =>
        {
            DocumentContent content = InternalLinkFixture();
            FlowDocument document = WpfRichAdapter.Create(content);
            // Create must turn the two linked runs into two Hyperlinks, each with the relative URI
            // "#target" and the accessible name built from the bookmark. The readback must keep
            // the link on every run and keep both the bold and the italic run.
            Hyperlink[] links = document.Blocks.OfType<WpfParagraph>().First().Inlines.OfType<Hyperlink>().ToArray();
            if (links.Length != 2 || links.Any(link => link.NavigateUri?.OriginalString != "#target" ||
                System.Windows.Automation.AutomationProperties.GetName(link) != "Collegamento interno a target"))
            {
                throw new Exception("Collegamento interno o etichetta accessibile errati.");
            }

            DocumentContent readBack = WpfRichAdapter.Read(document, content, content.Title, content.Author);
            if (readBack.Paragraphs[0].EffectiveRuns.Any(run => run.Link != "#target") ||
                !readBack.Paragraphs[0].EffectiveRuns.Any(run => run.Formatting?.Bold == true) ||
                !readBack.Paragraphs[0].EffectiveRuns.Any(run => run.Formatting?.Italic == true))
            {
                throw new Exception("Rimando o enfasi persi nella lettura dell'editor.");
            }
        });

        test("Collegamenti interni WPF: tag del collegamento prevale sui vecchi Run", () =>
        {
            DocumentContent content = InternalLinkFixture();
            FlowDocument document = WpfRichAdapter.Create(content);
            Hyperlink link = document.Blocks.OfType<WpfParagraph>().First().Inlines.OfType<Hyperlink>().First();
            // Replacing only the hyperlink Tag must be enough to change the destination, so Read
            // takes the link from the Hyperlink tag over any tag left on its inner Runs.
            link.Tag = new InlineSpan(string.Empty, Link: "#changed");
            DocumentContent readBack = WpfRichAdapter.Read(document, content, content.Title, content.Author);
            if (readBack.Paragraphs[0].EffectiveRuns.First().Link != "#changed")
            {
                throw new Exception("Il tag precedente del Run ha sovrascritto la nuova destinazione.");
            }
        });

        test("Collegamenti interni WPF: navigazione al corpo e focus", () =>
        {
            // A real window is shown because caret and keyboard focus can only be checked on a
            // live editor. The finally block closes it without saving and pumps events, so the
            // next check does not start with this window still open.
            var shown = new MainWindow();
            try
            {
                shown.Show();
                shown.EditorForSmokeTest.Document = WpfRichAdapter.Create(InternalLinkFixture());
                PumpEvents();
                // Following link 0 must move the caret to the paragraph tagged with the core
                // Paragraph "Titolo". The editor must keep keyboard focus, and "#target" must
                // resolve to index 1 in the subdocument content.
                shown.NavigateInternalLinkForSmokeTest(0);
                PumpEvents();
                var subdocument = shown.SubdocumentContentForSmokeTest;
                WpfParagraph? expectedCaret = shown.EditorForSmokeTest.CaretPosition.Paragraph;
                if (expectedCaret?.Tag is not Paragraph paragraph || paragraph.Text != "Titolo" ||
                    !shown.EditorForSmokeTest.IsKeyboardFocusWithin ||
                    !DocumentInternalLinks.TryResolve(subdocument, "#target", out int index) || index != 1)
                {
                    throw new Exception("Destinazione o focus non corretti.");
                }
            }
            finally
            {
                shown.CloseWithoutSavingForSmokeTest();
                PumpEvents();
            }
        });

        test("Collegamenti interni WPF: destinazione mancante preservata per correzione", () =>
        {
            DocumentContent content = InternalLinkFixture();
            // Keeping only the first paragraph removes the bookmark. The links must survive the
            // readback unchanged so they can be corrected later, and TryResolve must fail instead
            // of picking another target.
            content = content with { Paragraphs = new[] { content.Paragraphs[0] } };
            DocumentContent readBack = WpfRichAdapter.Read(WpfRichAdapter.Create(content), content, content.Title, content.Author);
            if (readBack.Paragraphs[0].EffectiveRuns.Any(run => run.Link != "#target") ||
                DocumentInternalLinks.TryResolve(readBack, "#target", out _))
            {
                throw new Exception("Rimando mancante eliminato o risolto erroneamente.");
            }
        });
    }

    /// <summary>
    /// Each hyphenation check delegates to a parameterless helper, and the test name records which
    /// behaviour that helper covers.
    /// </summary>
    private static void RunItalianHyphenationChecks(Action<string, Action> test)
    {
        test("Sillabazione: opzione iniziale disattivata e nessun nuovo campo nel progetto",
            () => HyphenationOffByDefault());
        test("Sillabazione: riapertura conserva il valore usato sia da anteprima sia da salvataggio",
            () => HyphenationSurvivesReopen());
        test("Eccezioni personali: progetto conserva regole inattive e modifica invalida",
            () => HyphenationExceptionsAreValidated());
        test("Sillabazione: controllo nominato, disattivazione invalida la preparazione",
            () => HyphenationCanBeDisabled());
    }
}
