/*
 * Runs the Windows desktop smoke suite and writes its outcome as a JSON report. Every check is a
 * named delegate handed to the local Check function. Check skips names that do not contain the
 * optional filter, records a pass when the delegate returns and records a failure with the
 * exception message when it throws. An environment check for Windows and a single-threaded
 * apartment runs first, and the rest run only while the results gathered so far are all passes.
 * Most checks build real WPF windows or dialogs, place them off screen, drive them through their
 * controls or test-only members, pump the dispatcher and assert with Require. The SmokeRun and
 * EditorialReviewChecks instances carry shared inputs for the checks passed as their method
 * groups, and the collected results become the report's Checks array.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Import;
using Talbelix.Documenti.Core.Tactile;
using DocParagraph = Talbelix.Documenti.Core.Paragraph;
using WpfParagraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Entry point of the suite. outputPath may be relative because it is resolved to a full path
    /// only when the report is written. filter narrows the run to check names containing it,
    /// ignoring case, and null runs every check. The return value is the process exit code
    /// described at the end of the method.
    /// </summary>
    public static int Run(string outputPath, string? filter = null)
    {
        // Single result list for the whole run. Check appends to it in execution order, and the
        // same list is handed to the SmokeRun instance so that its checks are reported together
        // with the inline ones. The report serializes it unchanged.
        var checks = new List<CheckResult>();
        // Bundles the filter, the report path and the shared result list for the instance checks
        // passed as method groups further down, such as the raster, legacy-import and welcome
        // checks.
        var run = new SmokeRun { filter = filter, outputPath = outputPath, checks = checks };
        // Sources shared by the editorial review, original pages and adapter checks below.
        var editorial = new EditorialReviewChecks { editorialSource = DocumentContent.FromText("a.C. Il prof. Rossi.", "", ""), printPageSource = DocumentContent.FromText("a.C.\nTesto.\nFine.", "", "") };
        // Local function captured by every suite call and inline check. When a filter is set, a
        // name that does not contain it leaves no entry at all, so filtered runs report only the
        // checks that actually executed. For example, the filter "tab wpf" matches "TAB WPF:
        // dialogo con anteprima…" because the comparison is OrdinalIgnoreCase.
        void Check(string name, Action action)
        {
            // A check is skipped before its delegate runs, so no window or temporary folder is
            // created for an excluded name.
            if (filter is not null && !name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // A check passes purely because the delegate returned, so every assertion has to
                // surface as an exception to be counted as a failure.
                action();
                checks.Add(new(name, true));
            }
            catch (Exception ex)
            {
                // Any exception type is caught and only its Message is kept. The type and stack
                // trace are dropped, so the text passed to Require is what identifies a failure in
                // the report.
                checks.Add(new(name, false, ex.Message));
            }
        }

        Check("Windows e thread STA", () =>
        {
            Require(OperatingSystem.IsWindows(), "Il test richiede un runtime Windows reale o Windows compatibile; nessun sostituto UI è usato.");
            // WPF windows and controls must be created on a single-threaded apartment thread, so
            // the caller has to start Run on an STA thread or every later window constructor would
            // throw.
            Require(Thread.CurrentThread.GetApartmentState() == ApartmentState.STA, "Il thread corrente non è STA.");
        });
        // Everything below runs only if each recorded result so far passed. When the filter
        // excludes the environment check, the list is still empty here and All returns true on an
        // empty list, so a filtered run goes ahead without the STA and Windows probe.
        if (checks.All(x => x.Passed))
        {
            // The appearance and worksheet suites also receive the report path. The other suites
            // get only the Check callback, so their results pass through the same filter and
            // failure capture and land in the same list.
            RunAppearanceChecks(Check, outputPath);
            RunMathWorksheetChecks(Check, outputPath);
            // Each Run…Checks call registers its own named checks through Check. Their order here
            // is the order in which they appear in the report, ahead of the inline checks that
            // follow.
            RunEditorTabNavigationChecks(Check);
            RunProblemReportChecks(Check);
            RunPrinterWorkflowChecks(Check);
            RunQueueReliabilityChecks(Check);
            RunPefChecks(Check);
            RunTactileBrailleChecks(Check);
            RunTactileCurveChecks(Check);
            RunTactilePlotChecks(Check);
            RunBrailleContextChecks(Check);
            RunBrailleViewportChecks(Check);
            RunItalianHyphenationChecks(Check);
            RunBrailleColumnChecks(Check);
            RunBrailleRepeatedHeaderChecks(Check);
            RunBrailleHorizontalMergeChecks(Check);
            RunBrailleTableWidthChecks(Check);
            RunBrailleTableHyphenationChecks(Check);
            RunBrailleVerticalMergeChecks(Check);
            RunBrailleTableMathChecks(Check);
            RunBrailleTableMixedMathChecks(Check);
            RunBrailleTableContinuationChecks(Check);
            RunMergedGridChecks(Check);
            RunStructuredCopyChecks(Check);
            RunHeadingLevelChecks(Check);
            RunEbiblosObjectChecks(Check);
            RunEbiblosLedgerChecks(Check);
            RunEbiblosSubdocumentsChecks(Check);
            RunRichNoteEditorChecks(Check);
            RunRichTableCellEditorChecks(Check);
            RunDailyClipboardChecks(Check);
            RunPlainEbiblosChecks(Check);
            RunFormattedEbiblosChecks(Check);
            RunInlineLanguageHintChecks(Check);
            RunFontSizeFidelityChecks(Check);
            RunParagraphGeometryFidelityChecks(Check);
            RunNewLayoutEbiblosChecks(Check);
            RunNewLinkedEbiblosChecks(Check);
            RunLinkDestinationFidelityChecks(Check);
            RunEncodedLinkDestinationsChecks(Check);
            RunLinkedSourceTextChecks(Check);
            RunNativeNestedEbiblosChecks(Check);
            RunNativeInlineFormattingChecks(Check);
            RunNativeParagraphFormattingChecks(Check);
            RunNativeRangeFormattingChecks(Check);
            RunMultiPayloadFormattingChecks(Check);
            RunBibliographicEmptyValuesChecks(Check);
            RunNestedRangeFormattingChecks(Check);
            RunInheritedCellRangeChecks(Check);
            RunComposedNestedRangeChecks(Check);
            RunParagraphTopologyChecks(Check);
            RunComposedParagraphTopologyChecks(Check);
            RunTailParagraphChecks(Check);
            RunMiddleParagraphChecks(Check);
            RunBibliographicSpliceChecks(Check);
            RunUniformBodyChecks(Check);
            RunConsecutiveTableCellChecks(Check);
            RunRichSearchChecks(Check);
            RunQuickFindChecks(Check);
            RunSessionRecoveryChecks(Check);
            RunDocumentPagesChecks(Check);
            RunDocumentContentsChecks(Check);
            RunAnalyticalIndexChecks(Check);
            RunDocumentSectionsChecks(Check);
            RunSectionPaginationChecks(Check);
            RunStructuredIndexChecks(Check);
            RunIndexNavigationChecks(Check);
            RunIndexRegenerationChecks(Check);
            RunIndexReturnChecks(Check);
            RunIndexContextChecks(Check);
            RunEmbeddedContentsChecks(Check);
            RunEmbeddedIndexChecks(Check);
            RunEmbeddedIndexesChecks(Check);
            RunDerivedContentChecks(Check);
            RunTextFieldFormattingChecks(Check);
            RunWordContentControlsChecks(Check);
            RunContentsReplacementChecks(Check);
            RunEbiblosBibliographyChecks(Check);
            RunEbiblosVariableChecks(Check);
            RunEbiblosStyledChecks(Check);
            RunEbiblosParagraphLayoutChecks(Check);
            RunEbiblosInitializedTextChecks(Check);
            RunEbiblosStructuredTextChecks(Check);
            RunEbiblosPreservedStyleTextChecks(Check);
            RunEbiblosExplicitStyleUnitsChecks(Check);
            RunChapterNumberingChecks(Check);
            RunInternalLinkChecks(Check);
            RunTextFieldChecks(Check);
            RunDocumentListChecks(Check);
            RunListNumberingChecks(Check);
            // Method groups on the SmokeRun instance are passed directly as Action, so they share
            // its filter, path and result list.
            Check("PNG Windows: decoder gestito reale, trasparenza e conservazione dei pixel", run.PngRaster);
            Check("JPEG Windows: decoder gestito reale e orientamenti EXIF senza codec dei metadati", run.JpegRaster);
            // Three probes of the image reader, each expecting a different rejection: an oversized
            // PNG header, a foreign format and an over-long stream.
            Check("Immagini Windows: budget prima del decoder e formati non supportati rifiutati", () =>
            {
                // Starts from a valid encoded raster fixture so that the only invalid part is the
                // size patched in next.
                byte[] png = RasterEncodedFixture(false);
                // In the PNG layout, the 8-byte signature and the IHDR chunk's 4-byte length and
                // 4-byte type occupy offsets 0–15, so offset 16 holds the big-endian image width.
                // Setting it to 5000 makes the declared size exceed the reader's limits, and the
                // size has to be refused from the header before any pixel decoding starts.
                BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(16), 5000u);
                bool rejected = false;
                try
                {
                    using var stream = new MemoryStream(png);
                    TactileImageReader.Read(stream);
                }
                catch (ArgumentException error)
                {
                    // Only an ArgumentException whose message mentions the limits counts as a
                    // rejection. Another ArgumentException leaves the flag false, and other
                    // exception types escape to Check and fail the whole check.
                    rejected = error.Message.Contains("limiti");
                }
                Require(rejected, "PNG sovradimensionato raggiunge il decoder dei pixel.");
                // The flag is reset before each probe so that a rejection from an earlier probe
                // cannot mask a later one that was accepted.
                rejected = false;
                try
                {
                    // Six bytes of a GIF signature and nothing else. Any ArgumentException is
                    // accepted here, so the reader only has to refuse the format, without any
                    // particular wording.
                    using var stream = new MemoryStream("GIF89a"u8.ToArray());
                    TactileImageReader.Read(stream);
                }
                catch (ArgumentException)
                {
                    rejected = true;
                }
                Require(rejected, "Formato estraneo interpretato come PNG o JPEG.");
                rejected = false;
                try
                {
                    // A zero-filled buffer one byte past 16 MiB. Only InvalidDataException is
                    // caught, so the byte budget must trip while the stream is being read; an
                    // ArgumentException from format detection, like the one in the GIF probe,
                    // would escape and fail the check.
                    using var stream = new MemoryStream(new byte[16777217]);
                    TactileImageReader.Read(stream);
                }
                catch (InvalidDataException)
                {
                    rejected = true;
                }
                Require(rejected, "Budget dei byte non applicato durante la lettura.");
            });
            // The raster dialog must drop an asynchronous preparation result when a parameter
            // changes while the work is still pending, and an invalid parameter must clear the
            // previously prepared drawing.
            Check("Raster WPF: preparazione asincrona e parametri invalidano l'anteprima", () =>
            {
                var dialog = new TactileRasterDialog();
                try
                {
                    // Showing the dialog off screen and pumping the dispatcher realizes templates
                    // and layout, so Descendants can find the controls that a user would reach.
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    // The element array is captured once and reused for every lookup below, so the
                    // check relies on the dialog keeping the same control instances while its
                    // state changes.
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    // Export buttons are matched by their exact content, including the underscore
                    // that marks the access key. If no button matches, All on the empty sequence
                    // holds and the assertion passes without testing anything.
                    Require(elements.OfType<Button>()
                        .Where(b => b.Content?.ToString() is "Esporta SV_G…" or "Salv_a progetto a punti…")
                        .All(b => !b.IsEnabled), "Esportazioni attive senza disegno.");
                    using var stream = new MemoryStream(RasterEncodedFixture(false));
                    dialog.LoadImage(TactileImageReader.Read(stream), null);
                    // The task is deliberately not awaited. The threshold text is changed while
                    // the preparation is still running, so the dialog sees a parameter change
                    // during the work.
                    Task pending = dialog.PrepareAsync();
                    // Single throws unless exactly one TextBox has an automation name containing
                    // the threshold label, so a duplicated or renamed field fails the check.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).Contains("Soglia")).Text = "129";
                    // After the stale task finishes, PreparedDrawing must still be null, which
                    // proves that the late result was discarded and not published.
                    WaitForRaster(pending);
                    Require(dialog.PreparedDrawing is null, "Un risultato tardivo resta esportabile dopo la modifica dei parametri.");
                    // A fresh preparation started after the edit must carry the new threshold of
                    // 129 in the options of its drawing.
                    WaitForRaster(dialog.PrepareAsync());
                    Require(dialog.PreparedDrawing?.Options.Threshold == 129, "La nuova anteprima non usa i parametri aggiornati.");
                    // According to the assertion message, 300 is an invalid threshold. Preparing
                    // with it must leave no drawing at all, not the 129 result from before.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).Contains("Soglia")).Text = "300";
                    WaitForRaster(dialog.PrepareAsync());
                    Require(dialog.PreparedDrawing is null, "Una soglia invalida lascia disponibile la vecchia matrice.");
                }
                finally
                {
                    // Closing and then pumping lets the queued close and unload work finish before
                    // the next check creates its own window.
                    dialog.Close();
                    PumpEvents();
                }
            });
            // Separate methods cover reopening a confirmed point project and delivering points
            // into a new scene only after confirmation.
            Check("Raster WPF: progetto riaperto, punti descritti e anteprima visiva ridimensionabile", TactileRasterDialogLoadsConfirmedProjectWithoutMutatingPreview);
            Check("Raster WPF: conferma apre punti editabili in una nuova scena con annulla", TactileRasterDialogDeliversPointsOnlyAfterConfirmationInNewScene);
            // Legacy import checks run through the SmokeRun instance, which gives them the shared
            // filter, path and result list.
            Check("Syvolor: importa preferenze e recuperi precedenti senza modificare gli originali", run.LegacyImport);
            Check("Syvolor: conserva le impostazioni nuove e importa una sola volta", run.LegacyImportOnce);
            // Checks three sources of attribution. The about text must have a fixed opening and
            // mention the third-party components, the managed assembly must carry the expected
            // company attribute, and the native version resource of the running executable must
            // carry matching fields.
            Check("Crediti: attribuzione e proprietà assembly Windows", () =>
            {
                Assembly assembly = typeof(MainWindow).Assembly;
                Require(ProductIdentity.AboutText.StartsWith("Syvolor. Ideato, progettato e diretto da Marta Vendrame.", StringComparison.Ordinal)
                    && ProductIdentity.AboutText.Contains("Marta Vendrame")
                    && ProductIdentity.AboutText.Contains("terze parti"), "Autore o crediti componenti mancanti.");
                Require(assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).Cast<AssemblyCompanyAttribute>().Single().Company == "Talbelix", "Editore nei metadati assembly errato.");
                // The version resource is read from Environment.ProcessPath, so this only holds
                // when the host process is the application executable itself. A null path makes
                // GetVersionInfo throw, which fails the check.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Environment.ProcessPath!);
                // The failure message serializes the four fields as JSON, so the report shows the
                // values actually found and not only that they differed.
                Require(info.CompanyName == "Talbelix" && info.ProductName == "Syvolor"
                    && info.LegalCopyright!.Contains("Marta Vendrame") && info.FileDescription!.Contains("Marta Vendrame"),
                    "Metadati nativi EXE: " + JsonSerializer.Serialize(new { info.CompanyName, info.ProductName, info.LegalCopyright, info.FileDescription }));
                // The about text is shown in the real review window, so the check covers the
                // dialog that users open and not only the string.
                var about = new EditorReview("Informazioni", ProductIdentity.AboutText, false);
                try
                {
                    PlaceOffscreen(about);
                    about.Show();
                    PumpEvents();
                    // The credits have to be reachable as an exact, read-only TextBox value, which
                    // a screen reader can explore line by line.
                    Require(Descendants(about).OfType<TextBox>().Any(b => b.IsReadOnly && b.Text == ProductIdentity.AboutText), "Crediti non consultabili nel dialogo reale.");
                }
                finally
                {
                    about.Close();
                }
            });
            Check("Benvenuto: conferma locale persistente e separata dalle preferenze editor", run.WelcomeOnFirstRun);
            // Imports braille that is already translated and must not transcribe it again, then
            // round-trips it through BRF.
            Check("Braille già tradotto: importazione nativa Windows senza doppia trascrizione", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
                // Trace of the ASCII input. "CASA  " and the empty line that follows form page 1
                // with two rows. The first form feed ends that page, the second ends page 2, which
                // holds a single empty row, and "#A" forms page 3. Three pages are therefore
                // expected.
                using var input = new MemoryStream(Encoding.ASCII.GetBytes("CASA  \r\n\r\n\f\f#A\r\n"));
                BrailleReadyDocument imported = BrailleReadyImport.Read(input, BrailleReadyEncoding.NorthAmericanAscii6, configuration);
                // The trailing spaces of the first line must survive as blank cells, and a page
                // with nothing between two form feeds must keep exactly one empty row, not
                // disappear.
                Require(imported.Pages.Count == 3 && imported.Pages[0].Rows[0] == "⠉⠁⠎⠁⠀⠀" && imported.Pages[0].Rows.Count == 2
                    && imported.Pages[1].Rows.SequenceEqual(new[] { "" }), "Punti, spazi o pagine importati alterati.");
                // The imported pages are laid onto a grid so they can be exported through the same
                // BRF service that translated documents use.
                PaginatedBraille grid = BrailleReadyImport.ToGrid(imported, 10, 4, false);
                using var brf = new MemoryStream(new BrailleExportService().ToBrf(grid, configuration, BraillePrinterProfile.GenericBrf(grid.Options)).Bytes);
                BrailleReadyDocument reread = BrailleReadyImport.Read(brf, BrailleReadyEncoding.NorthAmericanAscii6, configuration);
                // StartsWith tolerates extra cells after the original ones in the re-read row, but
                // the original cells and the three-page count must come back unchanged.
                Require(reread.Pages.Count == 3 && reread.Pages[0].Rows[0].StartsWith(imported.Pages[0].Rows[0], StringComparison.Ordinal), "Copia BRF modifica le celle originali.");
            });
            // The pre-translated braille dialog must expose its cells accessibly, keep the PEF
            // faithful, refuse to squeeze eight-dot cells into BRF and discard everything when the
            // encoding changes.
            Check("Braille già tradotto: dialogo esplorabile e cambio codifica invalida i risultati", () =>
            {
                var dialog = new BrailleReadyDialog(BundledBraille.CreateConfiguration(AppContext.BaseDirectory), false);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    // Before a file is loaded, every button whose content starts with "Esporta "
                    // must be disabled. The null-conditional chain treats a button without text
                    // content as a non-match.
                    Require(elements.OfType<Button>()
                        .Where(b => b.Content?.ToString()?.StartsWith("Esporta ") ?? false)
                        .All(b => !b.IsEnabled), "Esportazioni disponibili prima di aprire.");
                    // Two pages separated by a form feed, given as Unicode braille. The cell on
                    // page 2 is the one whose description must list all eight dots.
                    using var stream = new MemoryStream(Encoding.UTF8.GetBytes("⠁\n\f⣿\n"));
                    dialog.LoadDocument(stream, BrailleReadyEncoding.UnicodeUtf8, null);
                    PumpEvents();
                    // Index 1 is the second imported page, the one holding the eight-dot cell.
                    elements.OfType<ComboBox>().Single(b => AutomationProperties.GetName(b) == "Pagina Braille importata").SelectedIndex = 1;
                    PumpEvents();
                    TextBox cells = elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).StartsWith("Celle Braille e descrizione"));
                    // The layout must keep the cell view at least 50 device-independent units tall
                    // and still scroll, so the parameters below it remain reachable in the reduced
                    // window.
                    Require(cells.ActualHeight >= 50 && elements.OfType<ScrollViewer>().Any(v => v.ScrollableHeight > 0), "La finestra ridotta nasconde l'anteprima o rende irraggiungibili i parametri.");
                    Require(cells.IsReadOnly && cells.Text.Contains("Pagina 2") && cells.Text.Contains("Punti 1, 2, 3, 4, 5, 6, 7, 8"), "La pagina selezionata non espone le coordinate e i punti.");
                    // The PEF export is parsed as XML. It must contain the eight-dot cell as it
                    // was and must have no Dublin Core language element, because no language was
                    // supplied with the file.
                    XDocument pef = XDocument.Parse(Encoding.UTF8.GetString(dialog.PrepareExport("pef")));
                    Require(pef.ToString().Contains('⣿') && !pef.Descendants(XName.Get("language", "http://purl.org/dc/elements/1.1/")).Any(), "PEF altera le celle o inventa la lingua.");
                    // Ticking the duplex box must reach the next export, which has to carry
                    // duplex="true".
                    elements.OfType<CheckBox>().Single(b => b.Content?.ToString() == "Fronte e _retro nel file PEF").IsChecked = true;
                    Require(Encoding.UTF8.GetString(dialog.PrepareExport("pef")).Contains("duplex=\"true\""), "La scelta fronte/retro non arriva al PEF.");
                    bool rejected = false;
                    try
                    {
                        // BRF carries six-dot cells only, so exporting a page with an eight-dot
                        // cell must throw BraillePreparationException rather than drop dots.
                        dialog.PrepareExport("brf");
                    }
                    catch (BraillePreparationException)
                    {
                        rejected = true;
                    }
                    Require(rejected, "Esportazione BRF tronca una cella a otto punti.");
                    // Going back to the first encoding invalidates the import: the document, the
                    // cell text and every export button must be cleared or disabled.
                    elements.OfType<ComboBox>().Single(b => AutomationProperties.GetName(b) == "Codifica del file Braille").SelectedIndex = 0;
                    Require(dialog.ImportedDocument is null && cells.Text.Length == 0
                        && elements.OfType<Button>().Where(b => b.Content?.ToString()?.StartsWith("Esporta ") ?? false).All(b => !b.IsEnabled),
                        "Cambio codifica conserva una vecchia esportazione.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // Only the direct children of each top-level menu are searched, so commands nested
            // deeper than one submenu level would not be found.
            Check("Menù: Braille già tradotto e informazioni Control F1 raggiungibili", () =>
            {
                var window = new MainWindow();
                try
                {
                    PlaceOffscreen(window);
                    window.Show();
                    PumpEvents();
                    MenuItem[] items = Descendants(window).OfType<Menu>().Single().Items.OfType<MenuItem>()
                        .SelectMany(m => m.Items.OfType<MenuItem>())
                        .ToArray();
                    // The header is compared exactly, including the ellipsis character, so a
                    // change to the menu label fails the check.
                    Require(items.Any(i => i.Header?.ToString() == "Apri Braille già tradotto…"), "Comando importazione assente.");
                    // InputGestureText is only the text shown next to the menu item. This
                    // assertion covers the displayed shortcut and not the key binding behind it.
                    Require(items.Any(i => i.InputGestureText == "Ctrl+F1" && (i.Header?.ToString()?.Contains("Informazioni") ?? false)), "Indicazione scorciatoia crediti assente.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                    PumpEvents();
                }
            });
            // Exercises the bundled native Liblouis library end to end: transcription of one word,
            // pagination and BRF encoding, with no printer involved.
            Check("DLL Windows Liblouis: trascrizione reale e BRF senza stampante", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente Liblouis incluso assente: copiare components prima del test.");
                // The Unicode output for the word must equal a fixed expected cell string, so any
                // change in the bundled tables shows up here.
                Require(new BraillePreparationService().Prepare("casa", configuration).UnicodeText == "⠉⠁⠎⠁", "Trascrizione nativa Windows di casa diversa dai punti italiani previsti.");
                // A deliberately tiny page, 10 cells by 4 lines, whose other margins and options
                // are left at zero, empty or false.
                var options = new BrailleLayoutOptions(10, 4, 0, 0, 0, 0, "", false, false, 1);
                PaginatedBraille pages = new BrailleDocumentService().PreparePaginated("casa", configuration, options);
                BrfExport brf = new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(options));
                // BRF encodes each cell as one ASCII character, so the four letters transcribed
                // above must reappear as the first four bytes, "CASA".
                Require(Encoding.ASCII.GetString(brf.Bytes).StartsWith("CASA", StringComparison.Ordinal), "Codifica BRF della DLL Windows inattesa.");
            });
            // The math dialog is exercised without showing it: one linear formula, the same
            // formula fed back as the MathML it produced, and an unsupported function.
            Check("Matematica WPF: formula, MathML e rifiuto di input non supportato", () =>
            {
                var dialog = new MathBrailleDialog(BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente Braille assente."), "");
                // The dialog language must be it-IT, compared without regard to case.
                Require(string.Equals(dialog.Language.IetfLanguageTag, "it-IT", StringComparison.OrdinalIgnoreCase), "Lingua del dialogo matematico non italiana: " + dialog.Language.IetfLanguageTag);
                // "frac(1;2)" uses the linear input syntax, with a semicolon separating the
                // numerator from the denominator.
                dialog.PrepareFormula("frac(1;2)", MathInputFormat.Linear);
                Require(dialog.ResultForChecks?.UnicodeCells == "⠼⠂⠃", "Frazione italiana inattesa nel dialogo.");
                string mathMl = dialog.ResultForChecks!.MathMl;
                // The MathML generated by the previous formula is fed back in as input. Identical
                // cells prove that the MathML kept the structure of the fraction.
                dialog.PrepareFormula(mathMl, MathInputFormat.MathMl);
                Require(dialog.ResultForChecks?.UnicodeCells == "⠼⠂⠃", "Struttura MathML non conservata.");
                dialog.PrepareFormula("sin(x)", MathInputFormat.Linear);
                // An unsupported function must leave ResultForChecks null. Throwing instead would
                // also fail the check, because Check treats every exception as a failure.
                Require(dialog.ResultForChecks is null, "Funzione non supportata accettata.");
                dialog.Close();
            });
            // Math cells must reach BRF as fixed ASCII bytes from the native library, without a
            // second literary translation of the formula text.
            Check("Matematica WPF: celle in BRF con DLL Windows senza ristampa letteraria", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente assente.");
                var dialog = new MathBrailleDialog(configuration, "");
                dialog.PrepareFormula("2+3=5", MathInputFormat.Linear);
                // PagesForChecks exposes the paginated result of the last prepared formula, so it
                // has to be called after PrepareFormula.
                PaginatedBraille pages = dialog.PagesForChecks();
                BrfExport brf = new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(pages.Options));
                // Only the start of the BRF is compared, so trailing padding or page layout after
                // the formula does not affect the result.
                Require(Encoding.ASCII.GetString(brf.Bytes).StartsWith("#B6#C7#E", StringComparison.Ordinal), "Codifica matematica Windows inattesa.");
                dialog.Close();
            });
            // A Word sample with four formulas must keep all of them across the editor adapter, a
            // text edit and a DOCX save and reload.
            Check("DOCX matematico WPF: recupero, editor e salvataggio della formula", () =>
            {
                DocumentContent document = DocumentFormats.Load(Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Scheda-matematica.docx")).Document;
                IReadOnlyList<LocatedDocumentFormula> formulas = DocumentMath.Find(document);
                // Every formula in the sample must also be analysable (a non-null Result), not
                // merely found.
                Require(formulas.Count == 4 && formulas.All(f => f.Analysis.Result is not null), "Campione Word non recuperato.");
                FlowDocument flow = WpfRichAdapter.Create(document);
                Require(DocumentMath.Find(WpfRichAdapter.Read(flow, document, "", "", null)).Count == 4, "L'editor perde formule.");
                WpfParagraph first = flow.Blocks.OfType<WpfParagraph>().First();
                // Text is inserted before the first inline of the first paragraph, the position
                // most likely to shift the location of a formula that follows it.
                first.Inlines.InsertBefore(first.Inlines.FirstInline, new System.Windows.Documents.Run("Aggiunta. "));
                DocumentContent edited = WpfRichAdapter.Read(flow, document, "", "", null);
                // After the edit, the formula count must still be 4 and the new text must open
                // paragraph 0, which shows the edit was read back with the formulas intact.
                Require(DocumentMath.Find(edited).Count == 4 && edited.Paragraphs[0].Text.StartsWith("Aggiunta."), "La modifica del testo perde formule.");
                using var stream = new MemoryStream();
                DocumentFormats.ExportDocx(edited, stream);
                // The stream is rewound after the export, otherwise the import would start reading
                // at the end of the written data.
                stream.Position = 0;
                Require(DocumentMath.Find(DocumentFormats.ImportDocx(stream).Document).Count == 4, "Il salvataggio perde formule.");
            });
            // The recovered-formulas dialog for a sample containing an incomplete formula must
            // list two formulas and report the second as not ready.
            Check("Formule recuperate WPF: elenco, voce italiana e stato non supportato", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
                var dialog = new DocumentFormulasDialog(DocumentFormats.Load(Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Formula-da-rivedere.docx")).Document, configuration, null);
                dialog.Show();
                PumpEvents();
                Require(dialog.FormulasForChecks.Count == 2, "Elenco formule incompleto.");
                // Index 1 selects the second, incomplete formula. The pump afterwards lets the
                // description update before it is read.
                dialog.SelectForChecks(1);
                PumpEvents();
                Require(dialog.DescriptionForChecks.Contains("nary") && dialog.FormulasForChecks[1].Analysis.Result is null, "Formula incompleta resa pronta.");
                Require(string.Equals(dialog.Language.IetfLanguageTag, "it-IT", StringComparison.OrdinalIgnoreCase), "Lingua italiana assente.");
                dialog.Close();
            });
            // One InlineSpan instance is reused three times: twice in one body paragraph and once
            // in a table cell. Each occurrence must still map to its own location and editor
            // container.
            Check("Formule WPF: destinazioni distinte per oggetti identici nel testo e in tabella", () =>
            {
                DocumentContent sample = DocumentFormats.Load(Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Scheda-matematica.docx")).Document;
                DocumentFormulaAnalysis formula = DocumentMath.Find(sample).First().Analysis;
                var span = new InlineSpan(formula.DisplayText, null, null, null, null) { Formula = formula.Formula };
                // The paragraph's Text is built to match its runs, "Prima ", formula, " seconda ",
                // formula, so both formula occurrences sit at distinct offsets.
                var mixed = new DocParagraph("Prima " + span.Text + " seconda " + span.Text, ParagraphStyle.Normal)
                {
                    Runs = new[] { new InlineSpan("Prima ", null, null, null, null), span, new InlineSpan(" seconda ", null, null, null, null), span }
                };
                var cell = new DocParagraph(span.Text, ParagraphStyle.Normal) { Runs = new[] { span } };
                // The document has a heading without formulas, the mixed paragraph with two and a
                // one-cell table with one, which gives the expected total of three.
                var document = new DocumentContent("Prova destinazioni", "", new[] { new DocParagraph("Titolo", ParagraphStyle.Heading1), mixed })
                {
                    Tables = new[]
                    {
                        new DocumentTable("T1", 2, new[] { new DocumentTableRow(new[] { new DocumentTableCell(new[] { cell }, 1) }) }, null, false)
                    }
                };
                // Maps each formula location computed on the editor's FlowDocument to its
                // InlineUIContainer. The model-side locations from DocumentMath.Find must be keys
                // of this map.
                IReadOnlyDictionary<string, InlineUIContainer> targets = WpfFormulaNavigation.Find(WpfRichAdapter.Create(document));
                IReadOnlyList<LocatedDocumentFormula> located = DocumentMath.Find(document);
                Require(located.Count == 3 && located.All(f => targets.ContainsKey(f.Location)), "Posizioni del modello e dell’editor diverse.");
                InlineUIContainer[] containers = located.Select(f => targets[f.Location]).ToArray();
                // InlineUIContainer inherits the reference equality of DependencyObject, so
                // Distinct counts separate container objects. Each container's Tag must also still
                // carry the shared formula.
                Require(containers.Distinct().Count() == 3
                    && containers.All(c => c.Tag is InlineSpan inline && inline.Formula == formula.Formula), "Formule uguali devono conservare tre destinazioni indipendenti.");
            });
            // Mixed text and math pagination on a 40 by 25 page must produce exactly four formula
            // rows, record the math profile in the translation report and yield a non-empty BRF.
            Check("DOCX matematico WPF: impaginazione mista e codifica nativa Windows", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
                DocumentContent document = DocumentFormats.Load(Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Scheda-matematica.docx")).Document;
                var options = new BrailleLayoutOptions(40, 25, 0, 0, 0, 0, "", false, false, 1);
                PaginatedBraille pages = new BrailleStructuredDocumentService().PreparePaginated(document, configuration, options, new BrailleStructureOptions(0, 2, true, true, true), null, null);
                // Rows are counted by their Role string, so renaming that role in the paginator
                // would break this count.
                Require(pages.Pages.SelectMany(p => p.Rows).Count(r => r.Role == "formula matematica") == 4, "Numero formule impaginate errato.");
                Require(pages.TranslationReport.MathProfileId == "it-math-monza-subset-0.2", "Profilo matematico assente nel rapporto.");
                Require(new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(options)).Bytes.Length != 0, "BRF misto vuoto.");
            });
            // Removing one formula container from the editor must cost exactly one formula in the
            // model, 4 becoming 3, and leave the others untouched.
            Check("Formula WPF: cancellazione esplicita rimuove solo l'oggetto scelto", () =>
            {
                DocumentContent document = DocumentFormats.Load(Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Scheda-matematica.docx")).Document;
                FlowDocument flow = WpfRichAdapter.Create(document);
                WpfParagraph host = flow.Blocks.OfType<WpfParagraph>()
                    .First(x => x.Inlines.OfType<InlineUIContainer>().Any(c => c.Tag is InlineSpan span && span.Formula is not null));
                // Only the first formula container of the first hosting paragraph is removed.
                // Other inline containers without a formula are left in place.
                host.Inlines.Remove(host.Inlines.OfType<InlineUIContainer>().First(c => c.Tag is InlineSpan span && span.Formula is not null));
                Require(DocumentMath.Find(WpfRichAdapter.Read(flow, document, "", "", null)).Count == 3, "La cancellazione di un oggetto coinvolge altre formule.");
            });
            // A formula deletion made through the real RichTextBox must be undoable and redoable,
            // and the model must see the formula count change between 3 and 4 at each step.
            Check("Formula WPF: annulla e ripeti conservano l'oggetto matematico", () =>
            {
                DocumentContent document = DocumentFormats.Load(Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Scheda-matematica.docx")).Document;
                var editor = new RichTextBox { Document = WpfRichAdapter.Create(document), IsUndoEnabled = true };
                var window = new Window { Content = editor, Width = 800, Height = 500 };
                window.Show();
                PumpEvents();
                try
                {
                    // Turning undo off clears the RichTextBox undo stack, so after turning it back
                    // on the first Undo reverts only the deletion below and not the loading of the
                    // document.
                    editor.IsUndoEnabled = false;
                    editor.IsUndoEnabled = true;
                    InlineUIContainer container = editor.Document.Blocks.OfType<WpfParagraph>()
                        .First(x => x.Inlines.OfType<InlineUIContainer>().Any(c => c.Tag is InlineSpan span && span.Formula is not null))
                        .Inlines.OfType<InlineUIContainer>()
                        .First(c => c.Tag is InlineSpan span && span.Formula is not null);
                    // BeginChange and EndChange group the deletion into a single undo unit, so one
                    // Undo restores the whole object.
                    editor.BeginChange();
                    // Setting the text of the container's element range to empty removes the
                    // InlineUIContainer through the editor's text model, as a keyboard deletion
                    // would.
                    new TextRange(container.ElementStart, container.ElementEnd).Text = "";
                    editor.EndChange();
                    PumpEvents();
                    Require(DocumentMath.Find(WpfRichAdapter.Read(editor.Document, document, "", "", null)).Count == 3, "Oggetto non rimosso.");
                    Require(editor.CanUndo, "Cancellazione non annullabile.");
                    editor.Undo();
                    PumpEvents();
                    Require(DocumentMath.Find(WpfRichAdapter.Read(editor.Document, document, "", "", null)).Count == 4, "Annulla perde la struttura matematica.");
                    editor.Redo();
                    PumpEvents();
                    Require(DocumentMath.Find(WpfRichAdapter.Read(editor.Document, document, "", "", null)).Count == 3, "Ripeti non rimuove il solo oggetto.");
                }
                finally
                {
                    window.Close();
                }
            });
            // Preparing a reading copy must keep three formulas, one note and one table in its
            // preview, fold them into content the adapter can round-trip, and leave the original
            // untouched.
            Check("Copia Braille WPF: note tabelle e formule conservate nell'editor", () =>
            {
                DocumentContent original = SampleForBrailleCopy();
                // A JSON snapshot taken before the dialog works as a deep comparison. It catches
                // any mutation of the data the serializer reaches in the original document.
                string before = JsonSerializer.Serialize(original);
                var dialog = new BrailleReadingCopyDialog(original);
                Require(dialog.Preview.Formulas == 3 && dialog.Preview.Notes == 1 && dialog.Preview.Tables == 1, "Elementi non recuperati nella copia.");
                DocumentContent copy = WpfRichAdapter.Read(WpfRichAdapter.Create(dialog.Preview.Document), dialog.Preview.Document, "", "", null);
                // After the adapter round-trip, Notes and Tables may be null or empty but must not
                // hold entries, while all three formulas survive, so the copy has no unresolved
                // objects left.
                Require(DocumentMath.Find(copy).Count == 3 && (copy.Notes?.Count ?? 0) == 0 && (copy.Tables?.Count ?? 0) == 0, "La copia perde formule o mantiene oggetti non risolti.");
                Require(JsonSerializer.Serialize(original) == before, "Preparare una copia modifica l'originale.");
                dialog.Close();
            });
            // ShowDialog blocks until the dialog closes, so the Cancel click is queued beforehand
            // and runs inside the dialog's own message loop.
            Check("Copia Braille WPF: annullamento esplicito e lingua italiana", () =>
            {
                DocumentContent document = SampleForBrailleCopy();
                string before = JsonSerializer.Serialize(document);
                // Zero opacity, no taskbar entry and a far-off position keep the modal window out
                // of sight while it still loads normally.
                var review = new BrailleReadingCopyDialog(document) { Opacity = 0, ShowInTaskbar = false, Left = -20000, Top = -20000 };
                // The click is queued at ApplicationIdle priority, so it runs only after the
                // dialog has finished loading and its buttons exist.
                review.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    // The button is found by automation id through the logical tree, and raising
                    // ClickEvent runs its handler exactly as a real click would.
                    LogicalTree(review).OfType<Button>()
                        .Single(b => AutomationProperties.GetAutomationId(b) == "CancelBrailleReadingCopy")
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }));
                // ShowDialog returns the DialogResult that the Cancel handler set, and a refusal
                // must be false and not null.
                bool? answer = review.ShowDialog();
                Require(answer == false, "Annulla non restituisce rifiuto.");
                Require(JsonSerializer.Serialize(document) == before, "Annulla modifica il documento.");
                Require(string.Equals(review.Language.IetfLanguageTag, "it-IT", StringComparison.OrdinalIgnoreCase), "Lingua italiana mancante.");
            });
            // Same queued-click pattern as the cancel check, with the accept button. The accepted
            // preview is then paginated with the real native library.
            Check("Copia Braille WPF: accettazione e impaginazione con DLL Windows", () =>
            {
                DocumentContent document = SampleForBrailleCopy();
                var review = new BrailleReadingCopyDialog(document) { Opacity = 0, ShowInTaskbar = false, Left = -20000, Top = -20000 };
                review.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    LogicalTreeItems(review).OfType<Button>()
                        .Single(b => AutomationProperties.GetAutomationId(b) == "AcceptBrailleReadingCopy")
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }));
                Require(review.ShowDialog().GetValueOrDefault(), "Accettazione non restituita.");
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory);
                var options = new BrailleLayoutOptions(40, 25, 0, 0, 0, 0, "", false, false, 1);
                PaginatedBraille pages = new BrailleStructuredDocumentService().PreparePaginated(review.Preview.Document, configuration, options, new BrailleStructureOptions(0, 2, true, true, true), null, null);
                // Three formula rows are expected, among them those that came from the table body
                // and from the note, which shows the copy flattened them into paginated content.
                Require(pages.Pages.SelectMany(p => p.Rows).Count(r => r.Role == "formula matematica") == 3, "Formule di corpo tabella e nota non tutte impaginate.");
                Require(new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(options)).Bytes.Length != 0, "BRF della copia vuoto.");
            });
            // An isolated page number line, "12", between prose lines must survive unchanged
            // through both the OCR batch cleanup and the document cleanup.
            Check("OCR WPF: numero di pagina isolato conservato nei due flussi", () =>
            {
                string text = "Questa è una riga di prosa abbastanza lunga per essere un ritorno OCR" + "\n12\ncontinua il testo";
                // The preview result must equal the input text exactly, so any joining of the
                // number with its neighbouring lines fails the check.
                Require(OcrTextCleanup.Preview(text, new OcrCleanupOptions(true, 40, false, false), default).ResultText == text, "Lotto OCR unisce un numero di pagina.");
                // ToPlainText output is normalized to LF before the comparison, because the input
                // uses bare LF line breaks.
                Require(TextCleanup.Preview(DocumentContent.FromText(text, "", ""), new CleanupOptions(true, false, false)).Result.ToPlainText().Replace("\r\n", "\n") == text, "Pulizia documento unisce un numero di pagina.");
            });
            // A device profile must survive three round-trips: into a captured project, into a
            // dialog reopened from that project, and through the profile dialog's own fields.
            Check("Profilo dispositivo WPF: conservazione nel progetto e nessun invio", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente assente.");
                var profile = new EmbosserDeviceProfile("index-basic-d-v5", 210, 297, 40, 25, 6, false, EmbosserFileEncoding.NorthAmericanBrfSixDot, false, false, false, true);
                var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("casa", "", ""), configuration) { SkipClosePromptForChecks = true };
                // UseDeviceProfileForChecks sets the profile without any UI interaction, so
                // CaptureProject must include it in the project data.
                dialog.UseDeviceProfileForChecks(profile);
                BrailleWorkProject project = dialog.CaptureProject();
                Require(project.Data.DeviceProfile == profile, "Profilo non incluso nel progetto.");
                var reopened = new AdvancedBrailleDialog(project, configuration) { SkipClosePromptForChecks = true };
                // The reopened dialog is built from the captured project, so equality here proves
                // that the profile was restored from the project data.
                Require(reopened.CaptureProject().Data.DeviceProfile == profile, "Profilo non ripristinato.");
                var profileDialog = new EmbosserProfileDialog(profile, 40, 25, false, null, null, false);
                Require(profileDialog.Capture() == profile, "Campi profilo non corrispondenti.");
                profileDialog.Close();
                reopened.Close();
                dialog.Close();
            });
            // A fresh handoff dialog must start unconfirmed, with the layout taken from the pages
            // (10 by 4, six dots, simplex, North American six-dot BRF) shown read-only, and must
            // refuse to prepare anything.
            Check("Consegna ViewPlus WPF: piano fisso, conferma iniziale assente e salvataggio disabilitato", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente Braille assente.");
                PaginatedBraille pages = new BrailleDocumentService().PreparePaginated("casa", configuration, new BrailleLayoutOptions(10, 4, 0, 0, 0, 0, "", false, false, 1));
                var dialog = new EmbosserBrfHandoffDialog(new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(pages.Options)), pages);
                try
                {
                    // The handoff dialog is never shown here, so its controls are reached through
                    // HandoffDescendants.
                    DependencyObject[] elements = HandoffDescendants(dialog).ToArray();
                    EmbosserDeviceProfile captured = dialog.Capture();
                    Require(!captured.ConfigurationConfirmed && captured.CellsPerLine == 10 && captured.LinesPerPage == 4
                        && captured.DeviceDots == 6 && !captured.Duplex && captured.Encoding == EmbosserFileEncoding.NorthAmericanBrfSixDot,
                        "Il dialogo non acquisisce il piano senza conferma implicita.");
                    // Exactly two read-only TextBoxes must carry the column and row automation
                    // ids, so the printing grid can be read but not edited.
                    Require(elements.OfType<TextBox>()
                        .Where(b => AutomationProperties.GetAutomationId(b) is "BrfHandoffColumns" or "BrfHandoffRows")
                        .Count(b => b.IsReadOnly) == 2, "La griglia del piano è modificabile.");
                    Require(!elements.OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffSave").IsEnabled, "Salvataggio abilitato prima della verifica.");
                    // A Polite live setting asks UI Automation clients to announce status changes
                    // without interrupting the user.
                    Require(AutomationProperties.GetLiveSetting(elements.OfType<TextBlock>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffStatus")) == AutomationLiveSetting.Polite, "Stato privo di annuncio accessibile.");
                    bool blocked = false;
                    try
                    {
                        // Preparing the package before the configuration is confirmed must throw
                        // BraillePreparationException. A silent success would leave the flag
                        // false.
                        dialog.PrepareHandoff();
                    }
                    catch (BraillePreparationException)
                    {
                        blocked = true;
                    }
                    Require(blocked, "Conferma iniziale aggirata.");
                }
                finally
                {
                    dialog.Close();
                }
            });
            // A confirmed and prepared package must be invalidated by any change to the model or
            // the paper. Both the confirmation flag and the save button have to reset.
            Check("Consegna ViewPlus WPF: modello e carta invalidano conferma e pacchetto", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente Braille assente.");
                PaginatedBraille pages = new BrailleDocumentService().PreparePaginated("casa", configuration, new BrailleLayoutOptions(10, 4, 0, 0, 0, 0, "", false, false, 1));
                var dialog = new EmbosserBrfHandoffDialog(new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(pages.Options)), pages);
                try
                {
                    DependencyObject[] elements = HandoffDescendants(dialog).ToArray();
                    CheckBox confirmed = elements.OfType<CheckBox>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffConfirmed");
                    Button save = elements.OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffSave");
                    confirmed.IsChecked = true;
                    // The prepared package's Target must equal what the dialog currently captures,
                    // which ties the bytes to the confirmed configuration.
                    EmbosserBrfHandoff handoff = dialog.PrepareHandoff();
                    Require(save.IsEnabled && handoff.Target == dialog.Capture(), "Pacchetto non collegato alla configurazione confermata.");
                    // The dialog's single ComboBox selects the model, and moving to index 1 has to
                    // drop the confirmation.
                    elements.OfType<ComboBox>().Single().SelectedIndex = 1;
                    Require(!dialog.Capture().ConfigurationConfirmed && !save.IsEnabled, "Cambio modello conserva una conferma scaduta.");
                    confirmed.IsChecked = true;
                    dialog.PrepareHandoff();
                    // The paper height text is edited directly, and the same invalidation is
                    // expected as for a model change.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffPaperHeight").Text = "300";
                    Require(!dialog.Capture().ConfigurationConfirmed && !save.IsEnabled, "Cambio carta conserva un pacchetto valido.");
                }
                finally
                {
                    dialog.Close();
                }
            });
            // The dialog must own a copy of the BRF bytes, and the second model must refuse a
            // paper width of 300.
            Check("Consegna ViewPlus WPF: copia dei byte e limite della generazione Columbia", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Componente Braille assente.");
                PaginatedBraille pages = new BrailleDocumentService().PreparePaginated("casa", configuration, new BrailleLayoutOptions(10, 4, 0, 0, 0, 0, "", false, false, 1));
                BrfExport export = new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(pages.Options));
                // The expected bytes are cloned before the dialog exists, so they stay intact when
                // the export buffer is zeroed.
                byte[] expected = (byte[])export.Bytes.Clone();
                var dialog = new EmbosserBrfHandoffDialog(export, pages);
                try
                {
                    // Zeroing the caller's buffer after construction shows whether the dialog kept
                    // a reference to it or a copy.
                    Array.Fill(export.Bytes, (byte)0);
                    DependencyObject[] elements = HandoffDescendants(dialog).ToArray();
                    CheckBox confirmed = elements.OfType<CheckBox>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffConfirmed");
                    confirmed.IsChecked = true;
                    // The prepared bytes must still match the clone, so the dialog must have
                    // copied them when it was constructed.
                    Require(dialog.PrepareHandoff().Bytes.AsSpan().SequenceEqual(expected), "Il dialogo dipende da un buffer esterno modificabile.");
                    elements.OfType<ComboBox>().Single().SelectedIndex = 1;
                    // Model index 1 combined with a 300 width is expected to fail verification
                    // even after confirmation, as the assertion message states.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffPaperWidth").Text = "300";
                    confirmed.IsChecked = true;
                    bool rejected = false;
                    try
                    {
                        dialog.PrepareHandoff();
                    }
                    catch (BraillePreparationException)
                    {
                        rejected = true;
                    }
                    Require(rejected, "Columbia del manuale2018 accetta una larghezza oltre292mm.");
                    // A failed verification must also leave saving disabled, not only throw.
                    Require(!elements.OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "BrfHandoffSave").IsEnabled, "Verifica fallita lascia il salvataggio abilitato.");
                }
                finally
                {
                    dialog.Close();
                }
            });
            // A foreground colour inherited from the FlowDocument, standing in for a theme brush,
            // must not become an explicit run colour in the model.
            Check("Adapter WPF: colori ereditati del tema non salvati nel documento", () =>
            {
                DocumentContent document = DocumentContent.FromText("Testo senza colore esplicito", "", "");
                FlowDocument flow = WpfRichAdapter.Create(document);
                flow.Foreground = Brushes.Magenta;
                // Every run must have a null Formatting or a null Color, because the document
                // never set one.
                Require(WpfRichAdapter.Read(flow, document, "", "", null).Paragraphs
                    .SelectMany(p => p.EffectiveRuns)
                    .All(r => r.Formatting?.Color == null), "Un colore ereditato dal tema è diventato proprietà del documento.");
            });
            // Headings and an explicit page break must survive structured pagination with the
            // native library, and each row must keep its source paragraph.
            Check("Braille strutturato: titoli e interruzioni con DLL Windows reale", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Liblouis assente.");
                var document = new DocumentContent("", "", new[]
                {
                    new DocParagraph("Titolo", ParagraphStyle.Heading1),
                    new DocParagraph("Corpo", ParagraphStyle.Normal),
                    new DocParagraph("Secondo", ParagraphStyle.Heading2) { PageBreakBefore = true },
                    new DocParagraph("Altro testo", ParagraphStyle.Normal)
                });
                // The paragraph order matters: the page break sits on the third paragraph, so
                // exactly two pages are expected.
                PaginatedBraille pages = new BrailleStructuredDocumentService().PreparePaginated(document, configuration, new BrailleLayoutOptions(20, 8, 1, 1, 0, 0, "", false, false, 1), new BrailleStructureOptions(2, 2, true, true, true), null, null);
                Require(pages.Pages.Count == 2, "Interruzione di pagina persa.");
                // The expected source number 3 for the first row of page 2 is tied to this
                // four-paragraph order, so inserting a paragraph before the break changes it.
                Require(pages.Pages[0].Rows[0].Role == "titolo" && pages.Pages[1].Rows[0].SourceParagraph.GetValueOrDefault() == 3, "Titolo o origine perduti.");
                // The heading row must contain the same cells as a standalone translation of its
                // text, which shows structure handling did not alter the cells.
                Require(pages.Pages[0].Rows[0].Cells.Contains(new BraillePreparationService().Prepare("Titolo", configuration).UnicodeText), "Le celle del titolo sono cambiate.");
                // The BRF export is not asserted on. It only has to complete without throwing.
                new BrailleExportService().ToBrf(pages, configuration, BraillePrinterProfile.GenericBrf(pages.Options));
            });
            // The dialog is never shown, so its controls are taken from the logical tree, which
            // exists after construction while template parts do not.
            Check("Dialogo Braille: preparazione precede esportazioni e opzioni richiudibili", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Liblouis assente.");
                var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("Prova", "", ""), configuration);
                DependencyObject[] elements = LogicalTreeNodes(dialog).ToArray();
                // Five export actions are expected, identified by the automation id prefix and an
                // "Esporta" label. Before any preparation, all of them must be disabled.
                Button[] exports = elements.OfType<Button>()
                    .Where(b => AutomationProperties.GetAutomationId(b).StartsWith("PreparedBrailleAction-", StringComparison.Ordinal)
                        && (b.Content?.ToString()?.StartsWith("Esporta", StringComparison.Ordinal) ?? false))
                    .ToArray();
                Require(exports.Length == 5 && exports.All(b => !b.IsEnabled), "Esportazioni abilitate prima della preparazione.");
                Require(exports.Any(b => AutomationProperties.GetAutomationId(b) == "PreparedBrailleAction-ViewPlusHandoff"), "Comando di consegna ViewPlus assente dalle azioni preparate.");
                // The structure options must sit in a collapsed Expander with that exact header.
                Require(elements.OfType<Expander>().Any(e => e.Header?.ToString() == "Opzioni della struttura Braille" && !e.IsExpanded), "Le nuove opzioni non sono raccolte nella sezione richiudibile.");
                dialog.Close();
            });
            // The OCR batch dialog runs its previews asynchronously, keeps acceptance per file and
            // invalidates acceptances when options change, all without touching the source files.
            Check("Lotto OCR: confronto WPF, accettazione per file e invalidazione reale", () =>
            {
                // A GUID-named folder under the temp path isolates this run from other runs and
                // from leftover files.
                string folder = Path.Combine(Path.GetTempPath(), "Talbelix-ocr-wpf-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string first = Path.Combine(folder, "primo.txt");
                string second = Path.Combine(folder, "secondo.txt");
                string text = "Una riga di prosa sufficientemente lunga per questa prova controllata\nMilano continua il testo.";
                File.WriteAllText(first, text);
                // Both files have the same content, so only the per-file acceptance state can tell
                // them apart.
                File.WriteAllText(second, text);
                var dialog = new OcrBatchCleanupDialog(new[] { first, second });
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    Button prepare = elements.OfType<Button>().Single(b => b.Content?.ToString() == "_Prepara anteprime");
                    Button save = elements.OfType<Button>().Single(b => b.Content?.ToString() == "_Salva copie verificate…");
                    CheckBox accepted = elements.OfType<CheckBox>().Single(c => c.Content?.ToString()?.StartsWith("Ho verificato", StringComparison.Ordinal) ?? false);
                    ComboBox files = elements.OfType<ComboBox>().Single();
                    // Before any preview exists, neither accepting nor saving may be possible.
                    Require(!save.IsEnabled && !accepted.IsEnabled, "Salvataggio o accettazione abilitati prima dell'anteprima.");
                    prepare.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // A nested DispatcherFrame keeps this thread processing messages, so the
                    // asynchronous preview and its UI updates can complete without a blocking
                    // wait.
                    var frame = new DispatcherFrame();
                    var watch = Stopwatch.StartNew();
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                    timer.Tick += (_, _) =>
                    {
                        // The prepare button is disabled while work runs, so its return to enabled
                        // signals completion. After 20 seconds the wait ends anyway, and the
                        // assertion below then fails.
                        if (prepare.IsEnabled || watch.Elapsed > TimeSpan.FromSeconds(20))
                            frame.Continue = false;
                    };
                    timer.Start();
                    try
                    {
                        // PushFrame returns once the timer sets Continue to false. Stopping the
                        // timer in finally keeps it from ticking into later checks.
                        Dispatcher.PushFrame(frame);
                    }
                    finally
                    {
                        timer.Stop();
                    }
                    Require(prepare.IsEnabled && accepted.IsEnabled && !save.IsEnabled, "Anteprima asincrona non completata o già accettata senza revisione.");
                    // The expected preview joins the two lines with a space: "…controllata\nMilano
                    // continua…" becomes "…controllata Milano continua…".
                    Require(elements.OfType<TextBox>().Any(b => b.IsReadOnly && b.Text == text.Replace("\n", " ", StringComparison.Ordinal)), "Confronto senza il risultato atteso.");
                    elements.OfType<Button>().Single(b => b.Content?.ToString() == "Cambiamento s_uccessivo").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // After moving to the next change, exactly two read-only TextBoxes must have a
                    // selection, one highlighting the original context and one the proposed text.
                    Require(elements.OfType<TextBox>().Count(b => b.IsReadOnly && b.SelectionLength > 0) == 2, "Navigazione senza evidenziazione del contesto originale e proposto.");
                    accepted.IsChecked = true;
                    Require(save.IsEnabled, "L'accettazione non abilita il salvataggio.");
                    // Switching to the second file must show that file as not yet accepted. Saving
                    // stays enabled because the first file's acceptance still stands.
                    files.SelectedIndex = 1;
                    Require(accepted.IsChecked == false && save.IsEnabled, "Accettazione del primo file trasferita al secondo.");
                    files.SelectedIndex = 0;
                    Require(accepted.IsChecked.GetValueOrDefault(), "Accettazione del primo file persa nella navigazione.");
                    // Changing the minimum length option must invalidate every acceptance and
                    // disable saving until new previews exist.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).StartsWith("Lunghezza minima", StringComparison.Ordinal)).Text = "45";
                    Require(!save.IsEnabled && !accepted.IsEnabled, "Cambio di opzioni non invalida le vecchie accettazioni.");
                    // The source file is unchanged and the folder still holds only the two inputs,
                    // so previewing wrote nothing to disk.
                    Require(File.ReadAllText(first) == text && Directory.GetFiles(folder).Length == 2, "L'anteprima ha modificato o creato file.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                    // Recursive deletion runs after the dialog has closed, so no handle from the
                    // dialog should still hold the files.
                    Directory.Delete(folder, true);
                }
            });
            // Saving reviewed copies writes a copy and a report next to the input, and the input
            // file's bytes must stay identical.
            Check("Lotto OCR: copie reali Windows e hash degli originali", () =>
            {
                string folder = Path.Combine(Path.GetTempPath(), "Talbelix-ocr-files-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    // The input name contains an accented character, so file handling is exercised
                    // with a non-ASCII path.
                    string input = Path.Combine(folder, "città.txt");
                    byte[] original = Encoding.UTF8.GetBytes("Una riga italiana abbastanza lunga per la ricomposizione controllata\nPerché continua il testo.");
                    File.WriteAllBytes(input, original);
                    OcrBatchPreview preview = OcrBatchCleanup.PreviewFiles(new[] { input }, new OcrCleanupOptions(true, 40, false, false), default);
                    // Only index 0 is passed as accepted, and the output folder is the input
                    // folder itself.
                    OcrBatchSaveResult saved = OcrBatchCleanup.SaveReviewedCopies(preview, new[] { 0 }, folder);
                    Require(saved.Files.Count == 1 && saved.Files[0].Error == null && File.Exists(saved.ReportPath), "Copia o rapporto non completati in Windows.");
                    Require(File.ReadAllBytes(input).AsSpan().SequenceEqual(original), "Sorgente alterata.");
                    // The saved copy must hold exactly the text that was shown and accepted in the
                    // preview.
                    Require(File.ReadAllText(saved.Files[0].OutputPath) == preview.Files[0].Preview.ResultText, "Copia diversa dall'anteprima accettata.");
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
            // The braille inspector must describe each position, starting on the margin, link
            // cells back to the source paragraph and keep its last valid position when given bad
            // coordinates.
            Check("Ispettore Braille: punti, provenienza e navigazione nel dialogo WPF", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Liblouis assente.");
                DocumentContent document = DocumentContent.FromText("casa", "", "");
                var dialog = new BrailleInspectionDialog(
                    new BrailleStructuredDocumentService().PreparePaginated(document, configuration, new BrailleLayoutOptions(20, 8, 1, 1, 0, 0, "", false, false, 1), new BrailleStructureOptions(2, 2, true, true, true), null, null),
                    document,
                    null);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    TextBox description = elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).StartsWith("Descrizione della cella", StringComparison.Ordinal));
                    TextBox paragraph = elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b).StartsWith("Testo originale del paragrafo", StringComparison.Ordinal));
                    Button next = elements.OfType<Button>().Single(b => b.Content?.ToString() == "Cella s_uccessiva");
                    Require(description.IsReadOnly && description.Text.Contains("Margine sinistro", StringComparison.Ordinal), "La prima posizione non descrive il margine.");
                    // Three steps from the starting margin position are expected to land on column
                    // 4, which the description must identify as cell 1 of the translated row.
                    for (int step = 0; step < 3; step++)
                        next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Require(description.Text.Contains("colonna 4", StringComparison.Ordinal)
                        && description.Text.Contains("Punti 1, 4", StringComparison.Ordinal)
                        && description.Text.Contains("Cella 1 della riga tradotta", StringComparison.Ordinal), "Punti o origine di casa diversi dall'output nativo atteso.");
                    Require(paragraph.Text == "casa", "Il paragrafo originale non è disponibile nell'ispettore.");
                    // The document fits on one page, so the next-page button must be disabled.
                    Require(!elements.OfType<Button>().Single(b => b.Content?.ToString() == "Pagina successiva").IsEnabled, "La pagina successiva è disponibile in un documento di una pagina.");
                    // Row 0 is treated as an invalid coordinate. Asking to show it must leave the
                    // column 4 description from the last valid inspection in place.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b) == "Riga fisica Braille").Text = "0";
                    elements.OfType<Button>().Single(b => b.Content?.ToString() == "_Mostra cella").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Require(description.Text.Contains("colonna 4", StringComparison.Ordinal), "Coordinate errate hanno sostituito l'ultima ispezione valida.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // Editorial review checks run on the instance built at the start, whose sources are
            // the two small documents given there.
            Check("Revisione abbreviazioni: scelte WPF esplicite, filtro e applicazione", editorial.ReviewDialogChoices);
            Check("Revisione abbreviazioni: DLL Windows, punto 3 e annullamento senza modifiche", editorial.ReviewedBrailleOutput);
            Check("Pagine originali: riferimenti WPF, filtro ed errori senza perdere abbreviazioni", editorial.OriginalPagesDialogKeepsAbbreviations);
            Check("Revisione WPF abbreviazioni conserva le pagine originali schema2", editorial.AbbreviationReviewKeepsOriginalPages);
            Check("Indice pagine originali WPF e DLL Windows raggiungono la pagina Braille", editorial.OriginalPagesIndexReachesBraillePage);
            // A project must restore every setting exactly, track unsaved changes, save to disk
            // and regenerate pages and original-page references with the native library after it
            // is reopened.
            Check("Progetto Braille WPF: salva, riapre tutte le impostazioni e rigenera con DLL Windows", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Liblouis assente.");
                DocumentContent document = DocumentContent.FromText("a.C.\nTesto.\nFine.", "", "");
                // Two abbreviation points sit on paragraph 1, and original page "XIV" starts at
                // paragraph 1 while "12" starts at paragraph 3.
                BrailleEditorialReview review = BrailleEditorialReviewService.Create(
                    document,
                    new[] { new BrailleAbbreviationPoint(1, 1), new BrailleAbbreviationPoint(1, 3) },
                    new[] { new BrailleOriginalPageStart(1, "XIV"), new BrailleOriginalPageStart(3, "12") });
                // Non-default layout, structure and print selection values are chosen so that any
                // setting lost on reopening changes the captured project.
                BrailleWorkProject project = BrailleWorkProjects.Create(
                    document,
                    new BrailleLayoutOptions(34, 12, 2, 3, 1, 1, "Libro", true, true, 9),
                    new BrailleStructureOptions(3, 2, false, true, false),
                    new BraillePrintSelection("9", BraillePageParity.Odd, true, 2, false),
                    review,
                    configuration,
                    null,
                    null);
                string folder = Path.Combine(Path.GetTempPath(), "Talbelix-project-ui-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string projectPath = Path.Combine(folder, "Libro.tbraille");
                var dialog = new AdvancedBrailleDialog(project, configuration);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    // Equal DataSha256 values and a clean dirty flag prove that the dialog
                    // reproduced the project data exactly, without recalculating anything.
                    Require(dialog.CaptureProject().DataSha256 == project.DataSha256 && !dialog.ProjectIsDirty, "Il dialogo non ripristina esattamente il progetto.");
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    // A reopened project has no prepared results yet, so every export action must
                    // still be disabled.
                    Require(elements.OfType<Button>()
                        .Where(b => AutomationProperties.GetAutomationId(b).StartsWith("PreparedBrailleAction-", StringComparison.Ordinal)
                            && (b.Content?.ToString()?.StartsWith("Esporta", StringComparison.Ordinal) ?? false))
                        .All(b => !b.IsEnabled), "Un progetto riaperto abilita risultati non ricalcolati.");
                    // Changing cells per line from 34 to 36 must mark the project dirty.
                    elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b) == "_Celle per riga:").Text = "36";
                    Require(dialog.ProjectIsDirty, "La modifica delle impostazioni non segnala il progetto modificato.");
                    // The second argument is false here and true in the rejection check below; its
                    // meaning is not asserted here.
                    dialog.SaveProjectTo(projectPath, false);
                    // Loading the file back confirms that 36 was written and that saving cleared
                    // the dirty flag.
                    Require(!dialog.ProjectIsDirty && BrailleWorkProjects.Load(projectPath).Data.Layout.CellsPerLine == 36, "Progetto Windows non salvato o ancora indicato come modificato.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
                // The project is loaded from the saved file, not from memory, so this part
                // exercises the file round-trip.
                var reopened = new AdvancedBrailleDialog(BrailleWorkProjects.Load(projectPath), configuration);
                try
                {
                    PlaceOffscreen(reopened);
                    reopened.Show();
                    PumpEvents();
                    DependencyObject[] elements = Descendants(reopened).ToArray();
                    Button prepare = elements.OfType<Button>().Single(b => b.Content?.ToString() == "_Prepara anteprima");
                    prepare.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    var frame = new DispatcherFrame();
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
                    var watch = Stopwatch.StartNew();
                    timer.Tick += (_, _) =>
                    {
                        if (prepare.IsEnabled || watch.Elapsed > TimeSpan.FromSeconds(20))
                            frame.Continue = false;
                    };
                    timer.Start();
                    // Same nested-frame wait as in the OCR check: polling every 10 ms until
                    // preparing re-enables or 20 seconds pass.
                    Dispatcher.PushFrame(frame);
                    timer.Stop();
                    PumpEvents();
                    TextBox preview = elements.OfType<TextBox>().Single(b => AutomationProperties.GetName(b) == "Anteprima con pagina, riga e coordinate delle celle");
                    // "Pagina 9" follows from the 9 in the project's layout and print selection,
                    // and "pagina originale XIV" comes from the review's first original page
                    // start.
                    Require(prepare.IsEnabled && preview.Text.Contains("pagina originale XIV", StringComparison.Ordinal) && preview.Text.Contains("Pagina 9", StringComparison.Ordinal), "Il progetto riaperto non rigenera pagina9 e riferimenti originali.");
                    BrailleWorkProject regenerated = reopened.CaptureProject();
                    // Regenerating must not drop the two abbreviation points or change the print
                    // selection.
                    Require(regenerated.Data.Review.AbbreviationPoints.Count == 2 && regenerated.Data.Selection == project.Data.Selection, "Marcature o piano persi durante la rigenerazione.");
                }
                finally
                {
                    reopened.Close();
                    PumpEvents();
                    // The folder is deleted only after the reopened dialog has closed, because the
                    // project file was needed up to that point.
                    Directory.Delete(folder, true);
                }
            });
            // A failed save must leave the earlier file byte for byte and keep the project dirty.
            // A configuration whose main table hash differs from the project's must be refused.
            Check("Progetto Braille WPF: salvataggio invalido conserva il file e profilo diverso bloccato", () =>
            {
                LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                    ?? throw new InvalidOperationException("Liblouis assente.");
                BrailleWorkProject project = BrailleWorkProjects.Create(
                    DocumentContent.FromText("Testo", "", ""),
                    new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1),
                    new BrailleStructureOptions(2, 2, true, true, true),
                    new BraillePrintSelection("", BraillePageParity.All, false, 1, true),
                    null,
                    configuration,
                    null,
                    null);
                string folder = Path.Combine(Path.GetTempPath(), "Talbelix-project-reject-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string projectPath = Path.Combine(folder, "Libro.tbraille");
                var dialog = new AdvancedBrailleDialog(project, configuration);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    // A valid first save supplies the bytes that the failed save must not change.
                    dialog.SaveProjectTo(projectPath, false);
                    byte[] saved = File.ReadAllBytes(projectPath);
                    // Non-numeric text in the cells-per-line field makes the next save fail
                    // validation.
                    Descendants(dialog).OfType<TextBox>().Single(b => AutomationProperties.GetName(b) == "_Celle per riga:").Text = "non valido";
                    bool rejected = false;
                    try
                    {
                        dialog.SaveProjectTo(projectPath, true);
                    }
                    catch (ArgumentException)
                    {
                        rejected = true;
                    }
                    // All three conditions are required: the save threw, the dialog still reports
                    // unsaved changes and the file on disk is identical.
                    Require(rejected && dialog.ProjectIsDirty && File.ReadAllBytes(projectPath).AsSpan().SequenceEqual(saved), "Un errore nei parametri ha alterato il progetto salvato.");
                    rejected = false;
                    try
                    {
                        // A with-expression copies the configuration with only the table hash
                        // replaced, so the constructor must detect the mismatch with the project's
                        // hash and throw.
                        new AdvancedBrailleDialog(project, configuration with { MainTableSha256 = new string('0', 64) });
                    }
                    catch (BraillePreparationException)
                    {
                        rejected = true;
                    }
                    Require(rejected, "Il dialogo accetta una tabella diversa da quella del progetto.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                    Directory.Delete(folder, true);
                }
            });
            // The construction dialog must produce three sides by default and 34 elements for
            // axes, and must refuse an invalid polygon without changing the shared empty scene.
            Check("Geometria WPF: costruzioni, origine condivisa e validazione senza modificare la sorgente", () =>
            {
                var dialog = new TactileConstructionDialog(TactileScene.Empty);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    Require(dialog.BuildResult().Elements.Count == 3, "La costruzione iniziale non produce tre lati.");
                    ComboBox mode = elements.OfType<ComboBox>().Single();
                    // Index 1 switches to axes mode. The pump lets the visibility of the centre
                    // fields update before it is read.
                    mode.SelectedIndex = 1;
                    PumpEvents();
                    Require(elements.OfType<TextBox>().Single(t => AutomationProperties.GetName(t) == "Centro X, mm:").IsVisible, "L'origine non è raggiungibile nel modo assi.");
                    // The count of 34 covers the axes together with their tick marks at a spacing
                    // of ten.
                    Require(dialog.BuildResult().Elements.Count == 34, "Gli assi con passo dieci non producono le tacche previste.");
                    mode.SelectedIndex = 0;
                    // Two sides is outside the range of 3 to 64 named in the field label, so
                    // BuildResult must throw ArgumentException.
                    elements.OfType<TextBox>().Single(t => AutomationProperties.GetName(t) == "Numero di lati, da 3 a 64:").Text = "2";
                    bool rejected = false;
                    try
                    {
                        dialog.BuildResult();
                    }
                    catch (ArgumentException)
                    {
                        rejected = true;
                    }
                    // TactileScene.Empty must still have no elements, which proves that the static
                    // starting scene was not mutated.
                    Require(rejected && TactileScene.Empty.Elements.Count == 0, "Il dialogo accetta un poligono invalido o altera la sorgente.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // The transform dialog applies shift, scale and pivot from its real fields to the
            // selected element.
            Check("Geometria WPF: trasformazione selezionata, scala e perno dai campi reali", () =>
            {
                var circle = new TactileElement(Guid.NewGuid(), "Cerchio", TactileKind.Circle, 100, 100, 20, 20, 20, 20, 5, "", 0.5);
                TactileScene scene = TactileScene.Empty with { Elements = new[] { circle } };
                var dialog = new TactileTransformDialog(scene, circle.Id);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    TextBox[] fields = Descendants(dialog).OfType<TextBox>().ToArray();
                    // Each field is found by its automation name among the dialog's TextBoxes and
                    // given its text.
                    SetMetadataField("Spostamento X, mm:", "5", fields);
                    SetMetadataField("Fattore di scala uniforme:", "2", fields);
                    SetMetadataField("Perno X, mm:", "100", fields);
                    SetMetadataField("Perno Y, mm:", "100", fields);
                    TactileElement transformed = dialog.BuildResult().Elements.Single();
                    // The pivot is at the circle's own centre, so scaling leaves the centre in
                    // place and only the 5 mm shift moves X from 100 to 105. The radius is
                    // expected to come out at 10 and the stroke width to stay 0.5, so scaling
                    // changes geometry but not stroke.
                    Require(transformed.X == 105 && transformed.Y == 100 && transformed.Radius == 10 && transformed.StrokeWidth == 0.5, "Campi di scala/perno/spostamento non applicati correttamente.");
                    // A scale factor of 0 must be refused.
                    SetMetadataField("Fattore di scala uniforme:", "0", fields);
                    bool rejected = false;
                    try
                    {
                        dialog.BuildResult();
                    }
                    catch (ArgumentException)
                    {
                        rejected = true;
                    }
                    // The original scene must still hold the unchanged circle after both builds,
                    // so the dialog works on a copy of the scene.
                    Require(rejected && scene.Elements[0] == circle, "Trasformazione invalida accettata o sorgente alterata.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // History covers geometry commits and metadata edits. Undo back to the saved state
            // clears the dirty flag, and pending property edits must survive an undo.
            Check("Geometria WPF: lista, annulla ripeti e proprietà pendenti conservate", () =>
            {
                var dialog = new TactileSceneDialog();
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    // A triangle made with RegularPolygon contributes three elements, so the list
                    // is expected to hold three items.
                    TactileScene triangle = TactileGeometry.RegularPolygon(TactileScene.Empty, "Triangolo", 100, 100, 30, 3, -90, 0.5);
                    dialog.CommitGeometryResult(triangle, null);
                    PumpEvents();
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    Button[] buttons = elements.OfType<Button>().ToArray();
                    Button undo = buttons.Single(b => b.Content?.ToString() == "Ann_ulla operazione");
                    Button redo = buttons.Single(b => b.Content?.ToString() == "Ri_peti operazione");
                    // After a single commit, undo is available and redo is not.
                    Require(elements.OfType<ListBox>().Single().Items.Count == 3 && dialog.SceneIsDirty && undo.IsEnabled && !redo.IsEnabled, "Lista o stato della cronologia non aggiornati.");
                    undo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    PumpEvents();
                    // Undoing to the initial empty scene must also clear the dirty flag, because
                    // that state matches what was loaded.
                    Require(dialog.SceneSnapshot.Elements.Count == 0 && !dialog.SceneIsDirty && redo.IsEnabled, "Annulla non ripristina la scena iniziale pulita.");
                    redo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    PumpEvents();
                    Require(dialog.SceneSnapshot.Elements.Count == 3 && dialog.SceneIsDirty, "Ripeti non ripristina la costruzione.");
                    // The name field is edited but not applied, leaving a pending property change.
                    elements.OfType<TextBox>().Single(t => AutomationProperties.GetName(t) == "Nome dell'_elemento:").Text = "Proprietà da applicare";
                    undo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    PumpEvents();
                    // With that edit pending, the undo click must keep all three elements and the
                    // typed name rather than throwing the edit away.
                    Require(dialog.SceneSnapshot.Elements.Count == 3
                        && elements.OfType<TextBox>().Single(t => AutomationProperties.GetName(t) == "Nome dell'_elemento:").Text == "Proprietà da applicare", "Annulla scarta proprietà non applicate.");
                    // Loading a scene starts a new history, so the title edit below is the only
                    // undoable step.
                    dialog.LoadScene(triangle);
                    PumpEvents();
                    TextBox title = elements.OfType<TextBox>().Single(t => AutomationProperties.GetName(t) == "Titolo della _scena:");
                    title.Text = "Titolo diverso";
                    Require(undo.IsEnabled, "Le modifiche ai metadati non rendono disponibile Annulla.");
                    undo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    PumpEvents();
                    // Undoing the title edit restores the scene's original title and a clean
                    // state.
                    Require(title.Text == triangle.Title && !dialog.SceneIsDirty, "Annulla non conserva la cronologia dei metadati.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // Committing an invalid result must change nothing, and loading a scene must leave no
            // history behind.
            Check("Geometria WPF: rifiuto atomico della scena invalida e reset della cronologia", () =>
            {
                var dialog = new TactileSceneDialog();
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    TactileScene pentagon = TactileGeometry.RegularPolygon(TactileScene.Empty, "Pentagono", 100, 100, 30, 5, -90, 0.5);
                    dialog.LoadScene(pentagon);
                    // JSON serialization of the snapshot serves as the before-state for an exact
                    // comparison.
                    string saved = TactileSceneService.ToJson(dialog.SceneSnapshot);
                    bool rejected = false;
                    try
                    {
                        // A width of 1 mm makes the pentagon scene invalid, so the commit must
                        // throw ArgumentException before applying anything.
                        dialog.CommitGeometryResult(pentagon with { WidthMm = 1 }, null);
                    }
                    catch (ArgumentException)
                    {
                        rejected = true;
                    }
                    Require(rejected && TactileSceneService.ToJson(dialog.SceneSnapshot) == saved && !dialog.SceneIsDirty, "Un risultato invalido modifica la scena o lo stato salvato.");
                    Button[] buttons = Descendants(dialog).OfType<Button>().ToArray();
                    // Neither undo nor redo may be enabled, because LoadScene reset the history
                    // and the rejected commit added nothing.
                    Require(!buttons.Single(b => b.Content?.ToString() == "Ann_ulla operazione").IsEnabled
                        && !buttons.Single(b => b.Content?.ToString() == "Ri_peti operazione").IsEnabled, "Aprire una scena conserva una cronologia estranea.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // Builds a minimal recovery file in memory and checks the dialog: explicit acceptance,
            // a read-only text preview and a report stating the limits and the source hash.
            Check("Recupero eBiblos WPF: parser reale, limiti leggibili e accettazione esplicita", () =>
            {
                byte[] header = Encoding.UTF8.GetBytes("<Biblos/>");
                byte[] styles = Encoding.ASCII.GetBytes("-8 1 3 2\r\n0 2 0 8 0 0\r\n");
                // U+2029 is the Unicode paragraph separator, so the body holds two paragraphs.
                byte[] body = Encoding.Unicode.GetBytes("Città e perché.\u2029Secondo paragrafo.\u2029");
                // Layout of the synthetic file: a 10-byte signature line, a 4-byte header length,
                // the header, ASCII style lines, then the body in UTF-16LE. With the 9-byte
                // header, the styles start at offset 23.
                byte[] file = new byte[14 + header.Length + styles.Length + body.Length];
                "EBIBLOS3\r\n"u8.CopyTo(file);
                // The header length is written little-endian at offsets 10–13, directly after the
                // signature line.
                BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(10, 4), (uint)header.Length);
                header.CopyTo(file, 14);
                styles.CopyTo(file, 14 + header.Length);
                body.CopyTo(file, 14 + header.Length + styles.Length);
                EbiblosRecoveryResult recovered = EbiblosTextRecovery.FromBytes(file, false);
                var dialog = new EbiblosRecoveryDialog(recovered);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    DependencyObject[] elements = Descendants(dialog).ToArray();
                    // Opening the dialog must not count as acceptance. Accepted stays false until
                    // the user acts.
                    Require(!dialog.Accepted, "Il recupero è accettato prima del comando dell'utente.");
                    TabControl tabs = elements.OfType<TabControl>().Single();
                    // Only the selected tab's content is in the visual tree, so the preview
                    // TextBox is looked up again after switching tabs.
                    tabs.SelectedIndex = 1;
                    PumpEvents();
                    TextBox preview = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Anteprima del testo", StringComparison.Ordinal));
                    Require(preview.IsReadOnly && preview.Text.Contains("Città e perché.") && preview.Text.Contains("Secondo paragrafo."), "Anteprima testuale WPF errata o modificabile.");
                    tabs.SelectedIndex = 0;
                    PumpEvents();
                    TextBox report = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Esito,", StringComparison.Ordinal));
                    // The report has to state that only text is recovered, mention encrypted
                    // content and include the SHA-256 of the source.
                    Require(report.IsReadOnly && report.Text.Contains("solo testo") && report.Text.Contains("cifrati") && report.Text.Contains(recovered.SourceSha256), "Limiti o identità del file assenti dal rapporto accessibile.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // A text of 200,010 characters must be shown truncated with a notice, while the
            // recovered document keeps the full text.
            Check("Recupero eBiblos WPF: anteprima limitata conserva la copia integrale", () =>
            {
                string longText = new string('a', 200010);
                var recovered = new EbiblosRecoveryResult(DocumentContent.FromText(longText, "", ""), new string('A', 64), 1, "EBIBLOS3", "-8 1 3 2", 1, 1, new Dictionary<int, int>(), new[] { "Solo testo di collaudo." });
                var dialog = new EbiblosRecoveryDialog(recovered);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 1;
                    PumpEvents();
                    TextBox preview = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Anteprima del testo", StringComparison.Ordinal));
                    // The preview may exceed the text's length by no more than 300 characters and
                    // must contain the limit notice. The paragraph in the model must still have
                    // its full length.
                    Require(preview.Text.Contains("Anteprima limitata") && preview.Text.Length < longText.Length + 300
                        && recovered.Document.Paragraphs[0].Text.Length == longText.Length, "La limitazione dell'anteprima altera il documento o non viene annunciata.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // Opening a recovered document must create a separate tab, leave the already open
            // document unchanged and require its own save under a derived file name.
            Check("Recupero eBiblos WPF: copia in nuova scheda, sorgente conservata e salvataggio separato", () =>
            {
                var window = new MainWindow();
                try
                {
                    PlaceOffscreen(window);
                    window.Show();
                    PumpEvents();
                    RichTextBox original = window.EditorForSmokeTest ?? throw new InvalidOperationException("Editor assente.");
                    // Text is added to the first editor first, so the check can show that opening
                    // the recovery did not overwrite it.
                    original.AppendText("Documento già aperto.");
                    var recovered = new EbiblosRecoveryResult(DocumentContent.FromText("Recupero città.\nSecondo paragrafo.", "", ""), new string('A', 64), 1, "EBIBLOS3", "-8 1 3 2", 1, 2, new Dictionary<int, int>(), new[] { "Solo testo." });
                    window.OpenRecoveredEbiblos(recovered, "Prova");
                    PumpEvents();
                    // EditorForSmokeTest now returns the active editor, which must be a new
                    // instance for the copy.
                    RichTextBox copy = window.EditorForSmokeTest ?? throw new InvalidOperationException("Editor della copia assente.");
                    Require(original != copy && new TextRange(original.Document.ContentStart, original.Document.ContentEnd).Text.Contains("Documento già aperto."), "Il recupero modifica la scheda già aperta.");
                    Require(new TextRange(copy.Document.ContentStart, copy.Document.ContentEnd).Text.Contains("Recupero città.")
                        && window.RecoveryCopyStateForSmokeTest("Prova-recuperato.tadoc"), "La copia non conserva il testo o non richiede un salvataggio separato.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                    PumpEvents();
                }
            });
            // With experimental formatting turned on, the report must count one character style
            // and one paragraph style, mention indents and still require acceptance.
            Check("Recupero eBiblos WPF: rapporto della formattazione sperimentale", () =>
            {
                var dialog = new EbiblosRecoveryDialog(EbiblosTextRecovery.FromBytes(FormattedEbiblosFixture(false), true));
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    TextBox report = Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith("Esito,", StringComparison.Ordinal));
                    Require(report.IsReadOnly && report.Text.Contains("1 stili carattere") && report.Text.Contains("1 stili paragrafo")
                        && report.Text.Contains("rientri") && !dialog.Accepted, "Stili, limiti o accettazione separata non rispettati.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            Check("Recupero eBiblos WPF: enfasi dimensione colore e allineamento nella nuova copia", EditorInsertsEbiblosCopyStyledWithWpfModel);
            // An unknown style reference must keep the text, count one unresolved reference and
            // add a warning.
            Check("Recupero eBiblos WPF: stile sconosciuto conserva testo e avviso", () =>
            {
                byte[] file = FormattedEbiblosFixture(false);
                byte[] record = Encoding.ASCII.GetBytes("0 1 0 8 0 0");
                // The record is located by its bytes in the fixture so that the patch hits that
                // record and no other data.
                int index = file.AsSpan().IndexOf(record);
                // A missing record would make IndexOf return -1, and the write below would then
                // throw an index error with a less useful message.
                Require(index >= 0, "Record sintetico assente.");
                // Replacing the first character turns the record into "9 1 0 8 0 0", a style
                // number the fixture does not define.
                file[index] = (byte)'9';
                EbiblosRecoveryResult recovered = EbiblosTextRecovery.FromBytes(file, true);
                FlowDocument flow = WpfRichAdapter.Create(recovered.Document);
                Require(new TextRange(flow.ContentStart, flow.ContentEnd).Text.Contains("Copia formattata")
                    && recovered.Formatting.UnresolvedTextReferences == 1
                    && recovered.Warnings.Any(w => w.Contains("Riferimenti a stili non risolti")), "Stile sconosciuto perde testo o avviso.");
            });
            // Hanging indent and spacing recovered from the file must reach the live editor and
            // come back through the adapter as the expected point values: 72 left, −18 first line,
            // 6 before and 12 after.
            Check("Recupero eBiblos WPF: rientro sporgente e spaziature nella copia reale", () =>
            {
                EbiblosRecoveryResult recovered = EbiblosTextRecovery.FromBytes(FormattedEbiblosFixture(true), true);
                var window = new MainWindow();
                try
                {
                    PlaceOffscreen(window);
                    window.Show();
                    PumpEvents();
                    window.OpenRecoveredEbiblos(recovered, "Rientri");
                    PumpEvents();
                    var formatting = WpfRichAdapter.Read((window.EditorForSmokeTest ?? throw new InvalidOperationException("Editor assente.")).Document, recovered.Document, "", "", null)
                        .Paragraphs.Single().Formatting;
                    Require(formatting is not null && formatting.IndentLeft == 72 && formatting.FirstLineIndent == -18
                        && formatting.SpaceBefore == 6 && formatting.SpaceAfter == 12
                        && recovered.Formatting.ParagraphLayoutStyles == 1, "Rientri o spaziature non conservati nei punti del modello WPF.");
                    // The report must state the scale assumption, referred to as 96 DPI, used to
                    // convert the file's measures.
                    Require(recovered.Warnings.Any(w => w.Contains("96 DPI")), "Ipotesi di scala assente dal rapporto.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                    PumpEvents();
                }
            });
            // An extra style block in units the reader does not recognise is appended. Indents
            // must stay at 0 while bold emphasis is still recovered, and a warning must name the
            // style units.
            Check("Recupero eBiblos WPF: unità sconosciute non applicano rientri falsi", () =>
            {
                EbiblosRecoveryResult recovered = EbiblosTextRecovery.FromBytes(FormattedEbiblosFixture(true).Concat(Encoding.ASCII.GetBytes("-9 1 0 0 0 0 9\r\n1\r\n")).ToArray(), true);
                DocumentContent roundTrip = WpfRichAdapter.Read(WpfRichAdapter.Create(recovered.Document), recovered.Document, "", "", null);
                var formatting = roundTrip.Paragraphs.Single().Formatting;
                Require(formatting is not null && formatting.IndentLeft == 0 && formatting.FirstLineIndent == 0
                    && roundTrip.Paragraphs.Single().EffectiveRuns.Any(r => r.Formatting?.Bold ?? false)
                    && recovered.Warnings.Any(w => w.Contains("Unità degli stili")), "Unità ignote alterano le misure o fanno perdere l'enfasi recuperabile.");
            });
            // The TAB dialog replaces tabs in a preview copy, by default with "; " and after
            // switching with a line break, while the original paragraph keeps its tab.
            Check("TAB WPF: dialogo con anteprima e separatore esplicito", () =>
            {
                DocumentContent document = DocumentContent.FromText("casa\tsole", "", "");
                var dialog = new BrailleTabPreparationDialog(document);
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    // Exactly one tab is replaced at first, turning "casa\tsole" into "casa;
                    // sole", and nothing is accepted until the user confirms.
                    Require(!dialog.Accepted && dialog.Preview is { ReplacedTabs: 1 }
                        && dialog.Preview.Document.Paragraphs[0].Text == "casa; sole", "Conversione iniziale o accettazione esplicita errata.");
                    // Index 1 of the separator ComboBox switches to a line break, so the preview
                    // becomes "casa\nsole".
                    Descendants(dialog).OfType<ComboBox>().Single().SelectedIndex = 1;
                    PumpEvents();
                    Require(dialog.Preview!.Document.Paragraphs[0].Text == "casa\nsole"
                        && Descendants(dialog).OfType<TextBox>().All(b => b.IsReadOnly)
                        && document.Paragraphs[0].Text == "casa\tsole", "Cambio separatore o anteprima altera l'originale.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // With no tabs to replace, the dialog must not offer to open a prepared copy.
            Check("TAB WPF: documento senza TAB disabilita creazione copia", () =>
            {
                var dialog = new BrailleTabPreparationDialog(DocumentContent.FromText("Nessun TAB", "", ""));
                try
                {
                    PlaceOffscreen(dialog);
                    dialog.Show();
                    PumpEvents();
                    Require(!Descendants(dialog).OfType<Button>().Single(b => b.Content?.ToString() == "_Apri copia preparata").IsEnabled
                        && dialog.Preview is { ReplacedTabs: 0 }
                        && !dialog.Accepted, "Copia senza sostituzioni proposta come lavoro necessario.");
                }
                finally
                {
                    dialog.Close();
                    PumpEvents();
                }
            });
            // A recovered tab character and detailed tab stop definitions must survive the editor
            // adapter unchanged, even though their rendering is not simulated.
            Check("TAB WPF: recupero TAB e conservazione delle definizioni senza simulare la resa", () =>
            {
                // A further style block and a UTF-16 paragraph are appended to the fixture, and
                // the result must hold a single paragraph with one recovered tab.
                EbiblosRecoveryResult recovered = EbiblosTextRecovery.FromBytes(
                    FormattedEbiblosFixture(false)
                        .Concat(Encoding.ASCII.GetBytes("-12 0 -1 1 0 0 0\r\n0 1 -1 9 0 0\r\n"))
                        .Concat(Encoding.Unicode.GetBytes("Fine\u2029"))
                        .ToArray(),
                    true);
                DocParagraph paragraph = recovered.Document.Paragraphs.Single();
                // One right-aligned stop at 72 with a dot leader. Both the simple TabStops list
                // and DetailedTabStops are set so that the two stay consistent.
                var stops = new[] { new ParagraphTabStop(72, TabStopAlignment.Right, TabStopLeader.Dots) };
                // The with-expressions build a new document, so the recovered result itself keeps
                // its original formatting.
                DocumentContent prepared = recovered.Document with
                {
                    Paragraphs = new[] { paragraph with { Formatting = paragraph.Formatting! with { TabStops = new[] { 72d }, DetailedTabStops = stops } } }
                };
                DocumentContent roundTrip = WpfRichAdapter.Read(WpfRichAdapter.Create(prepared), prepared, "", "", null);
                Require(recovered.RecoveredTabs == 1 && roundTrip.Paragraphs[0].Text.Contains('\t')
                    && roundTrip.Paragraphs[0].Formatting!.DetailedTabStops.SequenceEqual(stops), "Il TAB o i metadati di allineamento/riempimento sono persi nell'adapter.");
            });
            // The prepared TAB copy opens in its own tab, the original keeps its tab character,
            // and the copy translates through the native library.
            Check("TAB WPF: copia preparata separata e traduzione nativa Windows", () =>
            {
                var window = new MainWindow();
                try
                {
                    PlaceOffscreen(window);
                    window.Show();
                    PumpEvents();
                    RichTextBox original = window.EditorForSmokeTest;
                    original.AppendText("casa\tsole");
                    TabularTextPreview preview = TabularTextPreparation.Prepare(DocumentContent.FromText("casa\tsole", "", ""), TabFieldSeparator.Semicolon);
                    window.OpenTabPreparedCopy(preview, "Campi");
                    PumpEvents();
                    // The default name for the copy is fixed and does not come from the "Campi"
                    // argument.
                    Require(original != window.EditorForSmokeTest
                        && new TextRange(original.Document.ContentStart, original.Document.ContentEnd).Text.Contains('\t')
                        && window.RecoveryCopyStateForSmokeTest("tabulazioni-preparate.tadoc"), "Preparazione sostituisce la scheda originale o non richiede salvataggio separato.");
                    LibLouisConfiguration configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                        ?? throw new InvalidOperationException("Liblouis assente.");
                    PaginatedBraille pages = new BrailleStructuredDocumentService().PreparePaginated(preview.Document, configuration, new BrailleLayoutOptions(30, 10, 1, 1, 0, 0, "", true, false, 1), new BrailleStructureOptions(2, 2, true, true, true), null, null);
                    // A row of the paginated copy must contain a fixed cell string, which shows
                    // the native engine translated the prepared document.
                    Require(pages.Pages.Count > 0 && pages.Pages.SelectMany(p => p.Rows).Any(row => row.Cells.Contains("⠉⠁⠎⠁")), "La copia non attraversa il motore Windows reale.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                    PumpEvents();
                }
            });
            // The adapter checks below read this source, so it must be set before they run. The
            // earlier editorial checks used the sources given when the instance was created.
            editorial.source = SampleDocument();
            Check("Adapter WPF: creazione e lettura con Unicode e paragrafi", editorial.AdapterRoundTripsUnicodeParagraphs);
            Check("Adapter WPF: run grassetto, corsivo e link senza navigazione", editorial.AdapterKeepsBoldItalicAndLinks);
            Check("Adapter WPF: 16 punti tipografici e colore RGB nel roundtrip", editorial.AdapterKeepsFontSizeAndColour);
            Check("Adapter WPF: metadati, note, segnalibri e riferimenti", editorial.AdapterKeepsMetadataNotesAndBookmarks);
            Check("Adapter WPF: tabella e immagine inline/blocco con descrizione", editorial.AdapterKeepsTablesAndImages);
            Check("Adapter WPF: immagine blocco cancellata resta cancellata e testo aggiunto conservato", editorial.AdapterKeepsDeletedBlockImageDeleted);
            Check("Adapter WPF: testo aggiunto accanto a immagine blocco conservato", editorial.AdapterKeepsTextBesideBlockImage);
            Check("Adapter WPF: immagine inline rimossa non resta negli allegati", editorial.AdapterDropsRemovedInlineImage);
            Check("Adapter WPF: elenco annidato nella cella letto ricorsivamente", editorial.VerifyListInsideCell);
            // Reading back an untouched document must keep images and notes that nothing
            // references, including the byte data of an image used only by an orphan note.
            Check("Adapter WPF: allegati e note orfani preesistenti conservati", () =>
            {
                DocumentContent document = SampleWithHiddenMedia();
                DocumentContent roundTrip = WpfRichAdapter.Read(WpfRichAdapter.Create(document), document, document.Title, document.Author, null);
                // Sorting both id lists with Order before SequenceEqual makes the comparison
                // independent of the order in which images are listed.
                Require(roundTrip.Images.Select(i => i.Id).Order().SequenceEqual(document.Images.Select(i => i.Id).Order()), "Un allegato preesistente è stato eliminato durante una lettura senza modifiche.");
                Require(roundTrip.Notes.Any(n => n.Id == "nota-orfana"), "Nota orfana preesistente eliminata senza una modifica dell'utente.");
                Require(roundTrip.Images.Single(i => i.Id == "immagine-nota-orfana").Data.AsSpan()
                    .SequenceEqual(document.Images.Single(i => i.Id == "immagine-nota-orfana").Data), "Dati dell'immagine della nota orfana alterati.");
            });
            // An image referenced only inside a note must keep its data, its alt text and the
            // note's reference to it.
            Check("Adapter WPF: immagine presente solo nella nota mantenuta", () =>
            {
                DocumentContent document = SampleWithHiddenMedia();
                DocumentContent roundTrip = WpfRichAdapter.Read(WpfRichAdapter.Create(document), document, document.Title, document.Author, null);
                DocumentImage image = roundTrip.Images.Single(i => i.Id == "immagine-nota");
                Require(image.Data.AsSpan().SequenceEqual(document.Images.Single(i => i.Id == image.Id).Data)
                    && image.AltText == "Immagine nella nota", "Dati o descrizione dell'immagine della nota persi.");
                Require(roundTrip.Notes.Single(n => n.Id == "nota-1").Paragraphs
                    .SelectMany(p => p.EffectiveRuns)
                    .Any(r => r.ImageId == image.Id), "Riferimento all'immagine nella nota perso.");
            });
            // Deleting the last marker of a note removes that note and the image only it used,
            // keeps the visible text and keeps orphans that existed before.
            Check("Adapter WPF: eliminazione rinvio rimuove solo nota e immagini diventate orfane", () =>
            {
                DocumentContent document = SampleWithHiddenMedia();
                FlowDocument flow = WpfRichAdapter.Create(document);
                // ToArray copies both sequences before removing markers, because removing from an
                // InlineCollection while enumerating it would invalidate the enumeration.
                foreach (WpfParagraph paragraph in flow.Blocks.OfType<WpfParagraph>().ToArray())
                {
                    foreach (InlineUIContainer marker in paragraph.Inlines.OfType<InlineUIContainer>()
                        .Where(c => c.Tag is InlineSpan span && span.NoteId == "nota-1")
                        .ToArray())
                    {
                        paragraph.Inlines.Remove(marker);
                    }
                }
                DocumentContent edited = WpfRichAdapter.Read(flow, document, document.Title, document.Author, null);
                Require(edited.Notes.All(n => n.Id != "nota-1") && edited.Images.All(i => i.Id != "immagine-nota"), "Nota con ultimo rinvio eliminato o immagine esclusiva rimaste nel documento.");
                // The note marker carries no text, so the paragraph's text must be exactly what it
                // was before.
                Require(edited.Paragraphs[1].Text == document.Paragraphs[1].Text, "Il testo visibile del rinvio è stato eliminato insieme al marcatore.");
                Require(edited.Notes.Any(n => n.Id == "nota-orfana")
                    && edited.Images.Any(i => i.Id == "immagine-orfana")
                    && edited.Images.Any(i => i.Id == "immagine-nota-orfana"), "Eliminato un elemento orfano che esisteva prima della modifica.");
            });
            // An image used in both the body and a note must stay in the document when only its
            // body occurrence is deleted.
            Check("Adapter WPF: immagine condivisa con nota sopravvive alla cancellazione nel corpo", () =>
            {
                DocumentContent document = SampleDocument();
                DocumentNote note = document.Notes.Single();
                document = document with
                {
                    Notes = new[]
                    {
                        note with
                        {
                            Paragraphs = new[]
                            {
                                new DocParagraph("Testo della nota.", ParagraphStyle.Normal)
                                {
                                    // The note now references "immagine-inline", the same image
                                    // the body uses.
                                    Runs = new[] { new InlineSpan("Testo della nota.", null, null, null, null), new InlineSpan("", null, null, "immagine-inline", null) }
                                }
                            }
                        }
                    }
                };
                FlowDocument flow = WpfRichAdapter.Create(document);
                foreach (WpfParagraph paragraph in flow.Blocks.OfType<WpfParagraph>().ToArray())
                {
                    // Body containers are matched by the DocumentImage stored in their child
                    // element's Tag, not by the container's own Tag.
                    foreach (InlineUIContainer container in paragraph.Inlines.OfType<InlineUIContainer>()
                        .Where(c => c.Child is FrameworkElement { Tag: DocumentImage { Id: "immagine-inline" } })
                        .ToArray())
                    {
                        paragraph.Inlines.Remove(container);
                    }
                }
                DocumentContent edited = WpfRichAdapter.Read(flow, document, document.Title, document.Author, null);
                Require(!edited.Paragraphs.SelectMany(p => p.EffectiveRuns).Any(r => r.ImageId == "immagine-inline"), "Il riferimento cancellato dal corpo è ricomparso.");
                Require(edited.Images.Any(i => i.Id == "immagine-inline")
                    && edited.Notes.Single().Paragraphs.SelectMany(p => p.EffectiveRuns).Any(r => r.ImageId == "immagine-inline"), "L'immagine ancora usata dalla nota è stata eliminata.");
            });
            // A block image removed from the body but still referenced by a note must stay
            // unanchored, with AnchorParagraphIndex −1, across two round-trips.
            Check("Adapter WPF: immagine di blocco cancellata conservata soltanto nella nota", () =>
            {
                DocumentContent document = SampleDocument();
                DocumentNote note = document.Notes.Single();
                document = document with
                {
                    Notes = new[]
                    {
                        note with
                        {
                            Paragraphs = new[]
                            {
                                new DocParagraph("Testo della nota.", ParagraphStyle.Normal)
                                {
                                    Runs = new[] { new InlineSpan("Testo della nota.", null, null, null, null), new InlineSpan("", null, null, "immagine-blocco", null) }
                                }
                            }
                        }
                    }
                };
                FlowDocument flow = WpfRichAdapter.Create(document);
                WpfParagraph imageBlock = flow.Blocks.OfType<WpfParagraph>()
                    .Single(p => p.Inlines.OfType<InlineUIContainer>().Any(c => c.Child is FrameworkElement { Tag: DocumentImage { Id: "immagine-blocco" } }));
                // The whole paragraph that holds the block image is removed, as deleting the block
                // in the editor would do.
                flow.Blocks.Remove(imageBlock);
                DocumentContent edited = WpfRichAdapter.Read(flow, document, document.Title, document.Author, null);
                Require(edited.Images.Single(i => i.Id == "immagine-blocco").AnchorParagraphIndex == -1, "Immagine ancora usata nella nota persa o ripristinata come blocco nel corpo.");
                Require(edited.Notes.Single().Paragraphs.SelectMany(p => p.EffectiveRuns).Any(r => r.ImageId == "immagine-blocco"), "La nota non conserva il riferimento all'immagine di blocco rimossa.");
                // A second round-trip from the edited model must not rebuild the removed block or
                // add a paragraph.
                DocumentContent again = WpfRichAdapter.Read(WpfRichAdapter.Create(edited), edited, edited.Title, edited.Author, null);
                Require(again.Images.Single(i => i.Id == "immagine-blocco").AnchorParagraphIndex == -1
                    && again.Paragraphs.Count == edited.Paragraphs.Count, "Un secondo roundtrip ha ricreato il blocco immagine cancellato.");
            });
            // One span carrying text, bold formatting, a note id and an image id must come back
            // with all four intact.
            Check("Adapter WPF: testo con riferimento immagine e nota nello stesso span", () =>
            {
                DocumentContent document = SampleDocument();
                InlineSpan[] spans =
                {
                    new InlineSpan("Testo con immagine e nota.", new InlineFormatting(true, false, false, null, null, null, null), "nota-1", "immagine-inline", null)
                };
                // The document is reduced to that one paragraph, no tables and only the referenced
                // image, so nothing else can supply the references.
                document = document with
                {
                    Paragraphs = new[] { new DocParagraph(spans[0].Text, ParagraphStyle.Normal) { Runs = spans } },
                    Tables = Array.Empty<DocumentTable>(),
                    Images = document.Images.Where(i => i.Id == "immagine-inline").ToArray()
                };
                DocumentContent roundTrip = WpfRichAdapter.Read(WpfRichAdapter.Create(document), document, document.Title, document.Author, null);
                Require(roundTrip.Paragraphs.Single().Text == spans[0].Text, "Testo dello span contenente un'immagine eliminato.");
                Require(roundTrip.Paragraphs.Single().EffectiveRuns.Any(r => r.Text == spans[0].Text && (r.Formatting?.Bold ?? false)), "Formattazione del testo nello span immagine persa.");
                Require(roundTrip.Paragraphs.Single().EffectiveRuns.Any(r => r.ImageId == "immagine-inline")
                    && roundTrip.Paragraphs.Single().EffectiveRuns.Any(r => r.NoteId == "nota-1"), "Uno dei due riferimenti nello stesso span è stato perso.");
            });
            // Model edits, the adapter and TADOC archiving run in sequence, and the reloaded
            // document must match the edited model while the original stays unchanged.
            Check("Strutture: modifica modello, adapter WPF e archivio TADOC conservano i dati", () =>
            {
                DocumentContent original = SampleWithHiddenMedia();
                // RemoveNote and UpdateImage each return a new document, which is why the original
                // can be checked for mutation at the end.
                DocumentContent edited = StructureEditingModel.RemoveNote(original, "nota-1");
                edited = StructureEditingModel.UpdateImage(edited, "immagine-orfana", "Descrizione modificata", 24, 18);
                DocumentContent roundTrip = WpfRichAdapter.Read(WpfRichAdapter.Create(edited), edited, edited.Title, edited.Author, null);
                using var archive = new MemoryStream();
                RichDocumentFormats.ExportTadoc(roundTrip, archive);
                // The archive stream is rewound before import, otherwise reading would start at
                // its end.
                archive.Position = 0;
                DocumentContent reloaded = RichDocumentFormats.ImportTadoc(archive).Document;
                // Only the orphan note may remain, and the image used exclusively by the removed
                // note must not come back.
                Require(reloaded.Notes.Select(n => n.Id).SequenceEqual(new[] { "nota-orfana" })
                    && reloaded.Images.All(i => i.Id != "immagine-nota"), "La pipeline ha ripristinato elementi eliminati.");
                Require(reloaded.Images.Select(i => i.Id).Order().SequenceEqual(edited.Images.Select(i => i.Id).Order()), "La pipeline ha perso allegati conservati.");
                DocumentImage image = reloaded.Images.Single(i => i.Id == "immagine-orfana");
                Require(image is not null && image.AltText == "Descrizione modificata" && image.Width == 24 && image.Height == 18, "La pipeline ha perso le proprietà immagine modificate.");
                Require(reloaded.Paragraphs[1].Text == original.Paragraphs[1].Text
                    && reloaded.Paragraphs[1].Bookmarks.Contains("inizio-prova")
                    && reloaded.Tables.Single().Caption == original.Tables.Single().Caption
                    && reloaded.Metadata.Subject == "Collaudo", "Testo, segnalibri, tabella o metadati persi nella pipeline completa.");
                // The original still has both notes, the note image and the old alt text, so the
                // edits did not write through to it.
                Require(original.Notes.Count == 2
                    && original.Images.Any(i => i.Id == "immagine-nota")
                    && original.Images.Single(i => i.Id == "immagine-orfana").AltText == "Allegato orfano preesistente", "La modifica ha alterato il modello originale.");
            });
            // Typing through the real RichTextBox must be undone and redone to exactly the text
            // before and after.
            Check("Editor WPF: annulla e ripeti inserimento testo", () =>
            {
                using var host = new LoadedEditorHost("prima");
                RichTextBox editor = host.Editor;
                string before = Text(editor);
                // ContentEnd is not an insertion position inside the paragraph, so
                // GetInsertionPosition backward moves the caret to the last valid spot after the
                // existing text.
                editor.CaretPosition = editor.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
                editor.Selection.Select(editor.CaretPosition, editor.CaretPosition);
                // BeginChange and EndChange make the insertion a single undo unit, so one Undo
                // removes exactly " dopo".
                editor.BeginChange();
                editor.Selection.Text = " dopo";
                editor.EndChange();
                PumpEvents();
                string after = Text(editor);
                // EditorState is appended to the message so that a failure report shows the
                // editor's state at that moment.
                Require(Text(editor).Contains("dopo", StringComparison.Ordinal) && editor.CanUndo, "Modifica non registrata nell'undo reale. " + EditorState(editor));
                editor.Undo();
                Require(Text(editor) == before, "Annulla non ripristina esattamente il testo precedente.");
                Require(editor.CanRedo, "Ripeti non disponibile.");
                editor.Redo();
                Require(Text(editor) == after, "Ripeti non ripristina esattamente il testo modificato.");
            });
            // Applying bold to the whole content and undoing it must restore the font weight read
            // before the change.
            Check("Editor WPF: annulla formattazione", () =>
            {
                using var host = new LoadedEditorHost("formato");
                RichTextBox editor = host.Editor;
                var range = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd);
                // The original weight is kept as the value the range reported, so the comparison
                // after undo needs no knowledge of the default weight.
                object originalWeight = range.GetPropertyValue(TextElement.FontWeightProperty);
                editor.BeginChange();
                range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                editor.EndChange();
                PumpEvents();
                Require(object.Equals(range.GetPropertyValue(TextElement.FontWeightProperty), FontWeights.Bold), "Grassetto non applicato.");
                Require(editor.CanUndo, "Formattazione assente dall'undo reale. " + EditorState(editor));
                editor.Undo();
                PumpEvents();
                Require(object.Equals(range.GetPropertyValue(TextElement.FontWeightProperty), originalWeight), "Annulla non ripristina la formattazione originale.");
            });
            // The application's own editor, loaded in the window, must apply a semantic heading
            // through the app command, undo it so the adapter also reads Normal again, and redo
            // it.
            Check("Editor applicativo caricato: titolo, undo e stile semantico", () =>
            {
                var window = new MainWindow();
                try
                {
                    PlaceOffscreen(window);
                    window.Show();
                    PumpEvents();
                    // UpdateLayout forces layout at once, so IsLoaded and the presentation source
                    // are settled before they are checked.
                    window.UpdateLayout();
                    var editor = window.EditorForSmokeTest;
                    // A non-null PresentationSource means the editor is connected to a real window
                    // surface, not just constructed.
                    Require(editor != null && editor.IsLoaded && PresentationSource.FromVisual(editor) != null, "L'editor applicativo non è caricato nel visual tree reale.");
                    WpfParagraph first = editor!.Document.Blocks.OfType<WpfParagraph>().First();
                    Require(WpfRichAdapter.ReadSemanticStyle(first) == ParagraphStyle.Normal, "Stile iniziale diverso da testo normale.");
                    window.ApplyStyleForSmokeTest(ParagraphStyle.Heading2);
                    PumpEvents();
                    Require(WpfRichAdapter.ReadSemanticStyle(first) == ParagraphStyle.Heading2, "Il comando applicativo non assegna Titolo2.");
                    Require(editor.CanUndo, "Il comando titolo applicativo non produce undo. " + EditorState(editor));
                    editor.Undo();
                    PumpEvents();
                    Require(WpfRichAdapter.ReadSemanticStyle(first) == ParagraphStyle.Normal, "Annulla lascia uno stile semantico obsoleto.");
                    // The adapter reads the live document against an empty base, so the style of
                    // paragraph 0 comes only from the editor.
                    Require(WpfRichAdapter.Read(editor.Document, DocumentContent.FromText("", "", ""), "", "", null).Paragraphs[0].Style == ParagraphStyle.Normal, "L'adapter salva Titolo2 dopo l'annullamento del comando.");
                    Require(editor.CanRedo, "Ripeti stile non disponibile.");
                    editor.Redo();
                    PumpEvents();
                    Require(WpfRichAdapter.ReadSemanticStyle(first) == ParagraphStyle.Heading2, "Ripeti non ripristina Titolo2.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                }
            });
            // Unicode text must survive an RTF save and load between two separate editors.
            Check("RTF Windows: salvataggio e lettura in editor isolato", () =>
            {
                // The sample text includes an accented Latin letter and a Greek letter, so both
                // must make it through RTF.
                RichTextBox editor = PlainEditor("Testo RTF città α.");
                using var stream = new MemoryStream();
                new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Save(stream, DataFormats.Rtf);
                Require(stream.Length > 0, "RTF vuoto.");
                // The stream is rewound so the second editor loads from the start of the saved
                // RTF.
                stream.Position = 0;
                RichTextBox reloaded = PlainEditor("");
                new TextRange(reloaded.Document.ContentStart, reloaded.Document.ContentEnd).Load(stream, DataFormats.Rtf);
                Require(Text(reloaded).Contains("Testo RTF città α.", StringComparison.Ordinal), "Testo Unicode RTF non conservato.");
            });
            // Constructing MainWindow without showing it must still build its menus and an initial
            // document tab.
            Check("MainWindow: inizializzazione XAML e menu senza mostrare finestre", () =>
            {
                var window = new MainWindow();
                try
                {
                    Require(!window.IsVisible, "La finestra è stata mostrata durante il test.");
                    Menu[] menus = Descendants(window).OfType<Menu>().ToArray();
                    // At least one Menu is required, with at least five top-level items counted
                    // across all menus.
                    Require(menus.Length >= 1 && menus.Sum(m => m.Items.Count) >= 5, "Menu principale assente o incompleto.");
                    Require(Descendants(window).OfType<TabControl>().Any(t => t.Items.Count >= 1), "Documento iniziale non creato.");
                }
                finally
                {
                    window.CloseWithoutSavingForSmokeTest();
                }
            });
        }

        // Failures are counted over the checks that actually ran, so skipped checks do not affect
        // the result.
        int failed = checks.Count(c => !c.Passed);
        // The report is an anonymous object serialized with default naming, so the JSON property
        // names are the PascalCase names written here. Passed is true whenever nothing failed,
        // including a filtered run in which no check ran. CompleteGuiCheck is false for any
        // filtered run, so readers can tell partial reports apart.
        var result = new
        {
            SchemaVersion = "talbelix-gui-smoke-3",
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Operating = RuntimeInformation.OSDescription,
            Runtime = RuntimeInformation.FrameworkDescription,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            Apartment = Thread.CurrentThread.GetApartmentState().ToString(),
            Passed = failed == 0,
            Failed = failed,
            Checks = checks,
            CompleteGuiCheck = filter is null,
            Filter = filter,
            TestLimits = "WPF reale, editor e dialoghi applicativi caricati in finestre native offscreen con opacity zero, template/layout e dispatcher reali. Nessun selettore file o dialogo di sistema, rete, servizio vocale o stampante invocati. Le finestre di collaudo non salvano preferenze.",
            NotCertified = "Il risultato non certifica accessibilità JAWS/NVDA, stampa, leggibilità tattile o compatibilità con tutte le versioni Windows. Note e segnalibri sono verificati nel modello, non nell'interazione di uno screen reader."
        };
        try
        {
            // GetFullPath resolves a relative outputPath against the current directory, and the
            // report's folder is created before writing.
            string path = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The indented JSON is serialized straight to UTF-8 bytes and handed to the shared
            // save helper.
            BrailleToolControls.Save(path, JsonSerializer.SerializeToUtf8Bytes(result, new JsonSerializerOptions { WriteIndented = true }));
            // The exit code is 0 when no check failed and 1 when at least one did. Any exception
            // while resolving the path, creating the folder, serializing or saving is caught and
            // returns 2, which then takes the place of the check outcome.
            return failed != 0 ? 1 : 0;
        }
        catch { return 2; }
    }
}
