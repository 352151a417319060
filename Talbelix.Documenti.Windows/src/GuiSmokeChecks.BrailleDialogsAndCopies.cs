/*
 * Smoke checks for the Braille dialogs, the Ebiblos copy path and recovered subdocuments. Most
 * checks build a real window or dialog, show it offscreen, pump dispatcher events, find controls
 * by type or automation id through shared helpers, and throw an Exception with an Italian message
 * at the first unmet expectation. The AdvancedBrailleDialog checks compare three views of the same
 * state: ReadStructureOptionsForChecks, CaptureProject and ProjectIsDirty. Checks that create a
 * window close it in a finally block, so a failed assertion does not leave it open for later
 * checks. The last members are small predicates over paragraphs and inline spans.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Talbelix.Documenti.Core.Import;
using CoreParagraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Adds a context range through the dialog's controls and requires that nothing is accepted
    /// until the explicit Apply button is pressed.
    /// </summary>
    internal static void ContextsDialogWaitsForApply()
    {
        var dialog = new BrailleContextsDialog(DocumentContent.FromText("Prima x+1 dopo", "", ""), null, null);
        try
        {
            PlaceOffscreen(dialog);
            dialog.Show();
            // Pumps dispatcher events so the shown dialog finishes loading before its controls are
            // searched.
            PumpEvents();
            // Worked example: position "7" and length "3" must become offset 6 and length 3 in the
            // plan. "Prima " is six characters long, so that range covers "x+1", which means the
            // typed position is one more than the stored offset.
            FindTextBox(dialog, "Posizione").Text = "7";
            FindTextBox(dialog, "_Lunghezza").Text = "3";
            // Single() fails unless the dialog has exactly one combo box. Index 1 must be the
            // entry that maps to the "it-math-linear-6" context id expected below.
            Descendants(dialog).OfType<ComboBox>().Single().SelectedIndex = 1;
            ClickButton(dialog, "A_ggiungi intervallo");
            // Adding an interval is only a proposal: Accepted must still be false and Plan still
            // null at this point.
            if (dialog.Accepted || dialog.Plan is not null)
                throw new Exception("La proposta ha mutato la preparazione prima di Applica.");
            ClickButton(dialog, "_Applica alla preparazione");
            // After Apply, the plan must hold exactly one range equal to the proposed one;
            // Single() also throws if there are zero or several ranges.
            if (!dialog.Accepted
                || dialog.Plan?.Ranges.Single() != new BrailleContextRange(1, 6, 3, "it-math-linear-6"))
                throw new Exception("Intervallo non conservato.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Opening the advanced dialog on a project that already carries contexts must neither mark it
    /// modified nor drop the stored range.
    /// </summary>
    internal static void AdvancedDialogOpensWithContextsClean()
    {
        // A null configuration means the bundled component is absent; the check stops here instead
        // of building a dialog without it.
        var configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
            ?? throw new Exception("Componente assente.");
        var document = DocumentContent.FromText("x+1", "", "");
        var contexts = BrailleContexts.Create(document,
            new[] { new BrailleContextRange(1, 0, 3, "it-math-linear-6") });
        var dialog = new AdvancedBrailleDialog(
            BrailleWorkProjects.Create(document,
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1),
                new BrailleStructureOptions(2, 2, true, true, true),
                new BraillePrintSelection("", BraillePageParity.All, false, 1, true),
                null, configuration, null, contexts),
            configuration) { SkipClosePromptForChecks = true };
        try
        {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            // Both conditions are required: the dialog is clean just after opening, and the
            // captured project still holds the one original range.
            if (dialog.ProjectIsDirty
                || dialog.CaptureProject().Data.Contexts?.Ranges.Single() != contexts.Ranges.Single())
                throw new Exception("Progetto marcato modificato o contesti persi all'apertura.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Verifies that ApplyTableWidths keeps its own copy of the caller's widths, and that passing
    /// null restores automatic widths in the captured project.
    /// </summary>
    internal static void TableWidthsAreSnapshotted()
    {
        var dialog = new AdvancedBrailleDialog(CreateCaptionedTablesDocument(), BundledBrailleConfiguration()) { SkipClosePromptForChecks = true };
        var widths = new[] { 8, 8 };
        try
        {
            dialog.ApplyTableWidths(new Dictionary<string, IReadOnlyList<int>> { { "prima", widths } });
            // The caller's array is changed after applying it. If the dialog had kept the array
            // reference, both reads below would report 1 instead of 8.
            widths[0] = 1;
            if (!dialog.ProjectIsDirty
                || dialog.ReadStructureOptionsForChecks().TableColumnWidths["prima"][0] != 8
                || dialog.CaptureProject().Data.Structure.TableColumnWidths["prima"][0] != 8)
                throw new Exception("Snapshot o impostazione condivisa persi.");
            // Null stands for automatic widths; the captured structure must then carry a null
            // dictionary.
            dialog.ApplyTableWidths(null);
            if (dialog.CaptureProject().Data.Structure.TableColumnWidths is not null)
                throw new Exception("Ripristino automatico non conservato.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Reopening a project with stored widths of 8 and 8 for the table "prima" must show the same
    /// widths in both views, and the dialog must not start as modified.
    /// </summary>
    internal static void ReopenedTableWidthsMatch()
    {
        var structure = new BrailleStructureOptions(2, 2, true, true, true)
        {
            ParallelTables = true,
            TableColumnWidths = new Dictionary<string, IReadOnlyList<int>> { { "prima", new[] { 8, 8 } } }
        };
        var dialog = new AdvancedBrailleDialog(
            BrailleWorkProjects.Create(CreateCaptionedTablesDocument(),
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1),
                structure,
                new BraillePrintSelection("", BraillePageParity.All, false, 1, true),
                null, BundledBrailleConfiguration(), null, null),
            BundledBrailleConfiguration()) { SkipClosePromptForChecks = true };
        try
        {
            // SequenceEqual compares the width values element by element, not the list instances.
            if (dialog.ProjectIsDirty
                || !dialog.ReadStructureOptionsForChecks().TableColumnWidths["prima"].SequenceEqual(new[] { 8, 8 })
                || !dialog.CaptureProject().Data.Structure.TableColumnWidths["prima"].SequenceEqual(new[] { 8, 8 }))
                throw new Exception("Riapertura incoerente.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Drives the table widths dialog to check accessible names, an unlimited paste length, a draft
    /// that is kept per table, and rejection of invalid widths.
    /// </summary>
    internal static void TableWidthsDialogKeepsDraft()
    {
        var dialog = new BrailleTableWidthsDialog(CreateCaptionedTablesDocument(), null, 38);
        try
        {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            var table = Descendants(dialog).OfType<ComboBox>()
                .Single(item => AutomationProperties.GetAutomationId(item) == "BrailleWidthTable");
            var automatic = Descendants(dialog).OfType<CheckBox>()
                .Single(item => AutomationProperties.GetAutomationId(item) == "BrailleWidthAutomatic");
            var values = Descendants(dialog).OfType<TextBox>()
                .Single(item => AutomationProperties.GetAutomationId(item) == "BrailleWidthValues");
            // In WPF a MaxLength of 0 means no length limit, so a pasted list of widths is not cut
            // short.
            if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(table))
                || string.IsNullOrWhiteSpace(AutomationProperties.GetName(values))
                || values.MaxLength != 0)
                throw new Exception("Nomi assenti o incollato troncato.");
            // Setting IsChecked in code does not raise Click, so the event is raised by hand to
            // run the dialog's click handling as a user click would.
            automatic.IsChecked = false;
            automatic.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            values.Text = "8 8";
            // Switching to the second table and back must bring back the first table's unsaved "8
            // 8" text and its unchecked automatic box.
            table.SelectedIndex = 1;
            PumpEvents();
            table.SelectedIndex = 0;
            PumpEvents();
            if (values.Text != "8 8" || automatic.IsChecked == true)
                throw new Exception("Bozza persa cambiando tabella.");
            // "0 8" contains a zero width; Apply must leave Choices null and keep the dialog open
            // rather than accept the values.
            values.Text = "0 8";
            Descendants(dialog).OfType<Button>()
                .Single(item => AutomationProperties.GetAutomationId(item) == "ApplyBrailleTableWidths")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (dialog.Choices is not null || !dialog.IsVisible)
                throw new Exception("Input invalido applicato o finestra chiusa.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Paragraphs without formatting also count as not numbered, because a null ListKind is not
    /// equal to Numbered.
    /// </summary>
    internal static bool IsNotNumberedList(CoreParagraph p)
        => p.Formatting?.ListKind != ListKind.Numbered;

    /// <summary>
    /// Edits the layout of a recovered document and prepares a copy. Exactly one fragment must
    /// change, the single recovered TAB must survive, the text must match and the left indent must
    /// come out as 72.
    /// </summary>
    internal static void InitializedCopyKeepsTabsAndGeometry()
    {
        var bytes = InitializedTextFixture("0");
        var recovery = EbiblosTextRecovery.FromBytes(bytes, true);
        var edited = ParagraphLayoutEdit(recovery.Document);
        var copy = MainWindow.PrepareEbiblosCopyForSmokeTest(bytes, edited);
        if (copy.ChangedFragments != 1
            || copy.Recovery.RecoveredTabs != 1
            || copy.Recovery.Document.Paragraphs[0].Text != edited.Paragraphs[0].Text
            || copy.Recovery.Document.Paragraphs[0].Formatting?.IndentLeft != 72)
            throw new Exception("La copia inizializzata perde testo, TAB o geometria.");
        // Single() throws unless each ledger holds exactly one entry with this record type and
        // subtype.
        var original = recovery.Ledger.Entries.Single(e => e.RecordType == -9 && e.Subtype == 3);
        var preserved = copy.Recovery.Ledger.Entries.Single(e => e.RecordType == -9 && e.Subtype == 3);
        // Each ledger supplies its own offset and length, because the entry may sit at a different
        // position in the copy; only the bytes themselves must be identical.
        if (!bytes.AsSpan(original.SourceByteOffset, original.SourceByteLength)
                .SequenceEqual(copy.Bytes.AsSpan(preserved.SourceByteOffset, preserved.SourceByteLength)))
            throw new Exception("Stato iniziale modificato.");
    }

    /// <summary>
    /// Saves a styled edit through the copy path and requires one changed fragment, the extended
    /// text, a bold first run and centred paragraph alignment.
    /// </summary>
    internal static void SavedCopyKeepsStyle()
    {
        var bytes = StyledFixture(false);
        var document = EbiblosTextRecovery.FromBytes(bytes, true).Document;
        var copy = MainWindow.PrepareEbiblosCopyForSmokeTest(bytes, StyledEdit(document));
        var paragraph = copy.Recovery.Document.Paragraphs[0];
        // The expected text ends with a character outside the Basic Multilingual Plane, so the
        // copy must keep the surrogate pair intact.
        if (copy.ChangedFragments != 1
            || paragraph.Text != "Testo ampliato 😀"
            || paragraph.Runs[0].Formatting?.Bold != true
            || paragraph.Formatting?.Alignment != ParagraphAlignment.Center)
            throw new Exception("Il salvataggio perde stile o allineamento.");
    }

    /// <summary>
    /// Opening a recovered subdocument must create a separate editor, leave the parent editor and
    /// its text untouched, and keep provenance metadata and the unresolved-content marker on the
    /// opened copy.
    /// </summary>
    internal static void RecoveredSubdocumentOpensSeparately()
    {
        var document = DocumentContent.FromText("Testo del sottodocumento proprio.", "", "") with
        {
            Metadata = new DocumentMetadata("it", null, null, null, null, null,
                new Dictionary<string, string>
                {
                    { "talbelix.source.ebiblos.subdocument-origin-v1", "{\"ownTest\":true}" }
                })
        };
        document = EbiblosNestedRecovery.Attach(document,
            new[] { new EbiblosNestedUnresolved(1, -9, 0, "Contenuto annidato proprio non risolto.") });
        // JSON snapshot of the source document, taken before opening, to detect any in-place
        // change made by OpenRecoveredSubdocument.
        var json = JsonSerializer.Serialize(document);
        var window = new MainWindow();
        try
        {
            PlaceOffscreen(window);
            window.Show();
            PumpEvents();
            var parentEditor = window.EditorForSmokeTest;
            parentEditor.AppendText("Parent da conservare.");
            window.OpenRecoveredSubdocument(document, "Origine", "Nome proprio", 1);
            PumpEvents();
            var opened = window.SubdocumentContentForSmokeTest;
            // The current editor must be a different instance from the parent editor, and the
            // parent must still contain the text appended before opening.
            if (ReferenceEquals(parentEditor, window.EditorForSmokeTest)
                || !new System.Windows.Documents.TextRange(parentEditor.Document.ContentStart, parentEditor.Document.ContentEnd)
                    .Text.Contains("Parent da conservare."))
                throw new Exception("Apertura sostituisce il parent.");
            // The file name checked here combines the origin argument and the number 1 passed to
            // OpenRecoveredSubdocument.
            if (!window.RecoveryCopyStateForSmokeTest("Origine-sottodocumento-1.tadoc")
                || opened.Metadata?.Custom?.ContainsKey("talbelix.source.ebiblos.subdocument-origin-v1") != true
                || !EbiblosNestedRecovery.HasUnresolved(opened))
                throw new Exception("Copia priva di salvataggio separato, provenienza o guard.");
            // The serialized source must be unchanged, and keyboard focus must be inside the newly
            // opened editor.
            if (JsonSerializer.Serialize(document) != json
                || !window.EditorForSmokeTest.IsKeyboardFocusWithin)
                throw new Exception("Copia sorgente modificata o focus sottratto all'editor aperto.");
        }
        finally
        {
            window.CloseWithoutSavingForSmokeTest();
            // Pumps events once more so the window close is processed before the next check runs.
            PumpEvents();
        }
    }

    /// <summary>
    /// A dialog built from a plain document must leave Italian hyphenation unset in both the
    /// preview options and the captured project.
    /// </summary>
    internal static void HyphenationOffByDefault()
    {
        var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("documentazione", "", ""), BundledBrailleConfiguration())
            { SkipClosePromptForChecks = true };
        try
        {
            if (dialog.ReadStructureOptionsForChecks().ItalianHyphenation.HasValue
                || dialog.CaptureProject().Data.Structure.ItalianHyphenation.HasValue)
                throw new Exception("Sillabazione abilitata implicitamente.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// CreateBrailleWorkProject is expected to enable hyphenation; reopening it must keep the
    /// option as true without marking the project modified.
    /// </summary>
    internal static void HyphenationSurvivesReopen()
    {
        var dialog = new AdvancedBrailleDialog(CreateBrailleWorkProject(), BundledBrailleConfiguration()) { SkipClosePromptForChecks = true };
        try
        {
            if (dialog.ReadStructureOptionsForChecks().ItalianHyphenation != true
                || dialog.CaptureProject().Data.Structure.ItalianHyphenation != true
                || dialog.ProjectIsDirty)
                throw new Exception("Opzione persa o riapertura già modificata.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Exception rules written while hyphenation is off must be kept but stay inactive. Edits to
    /// them must reach both views, and invalid or over-long rules must be rejected when the project
    /// is captured.
    /// </summary>
    internal static void HyphenationExceptionsAreValidated()
    {
        var project = CreateBrailleWorkProject();
        var source = project.Data.Source;
        var layout = project.Data.Layout;
        var structure = project.Data.Structure with
        {
            ItalianHyphenation = null,
            ItalianHyphenationExceptions = "pa-u-ra"
        };
        project = BrailleWorkProjects.Create(source, layout, structure, project.Data.Selection,
            null, BundledBrailleConfiguration(), null, null);
        var dialog = new AdvancedBrailleDialog(project, BundledBrailleConfiguration()) { SkipClosePromptForChecks = true };
        try
        {
            if (dialog.ReadStructureOptionsForChecks().ItalianHyphenationExceptions != "pa-u-ra"
                || dialog.CaptureProject().Data.Structure.ItalianHyphenation.HasValue
                || dialog.ProjectIsDirty)
                throw new Exception("Regole inattive perse o attivate.");
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            // Expands every section so that controls inside collapsed ones are loaded before they
            // are searched.
            foreach (var expander in Descendants(dialog).OfType<Expander>())
                expander.IsExpanded = true;
            PumpEvents();
            var exceptions = Descendants(dialog).OfType<TextBox>()
                .Single(item => AutomationProperties.GetAutomationId(item) == "ItalianHyphenationExceptions");
            if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(exceptions))
                || !exceptions.AcceptsReturn
                || exceptions.MaxLength != 0)
                throw new Exception("Campo multilinea non accessibile.");
            exceptions.Text = "po-e-sia";
            if (!dialog.ProjectIsDirty
                || dialog.CaptureProject().Data.Structure.ItalianHyphenationExceptions != "po-e-sia"
                || dialog.ReadStructureOptionsForChecks().ItalianHyphenationExceptions != "po-e-sia")
                throw new Exception("Modifica non condivisa fra anteprima e progetto.");
            // "pa--ura" has an empty segment between two hyphens. The throw inside the try block
            // is not a BraillePreparationException, so it escapes and fails the check if capture
            // succeeds.
            exceptions.Text = "pa--ura";
            try
            {
                dialog.CaptureProject();
                throw new Exception("Eccezione invalida accettata.");
            }
            catch (BraillePreparationException)
            {
            }
            // A run of 262145 characters must make capture fail outright; it must not be silently
            // truncated and accepted.
            exceptions.Text = new string('a', 262145);
            try
            {
                dialog.CaptureProject();
                throw new Exception("Input oltre limite accettato o troncato.");
            }
            catch (BraillePreparationException)
            {
            }
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Unchecking the conservative hyphenation box must clear the option in both views and mark the
    /// project modified.
    /// </summary>
    internal static void HyphenationCanBeDisabled()
    {
        var dialog = new AdvancedBrailleDialog(CreateBrailleWorkProject(), BundledBrailleConfiguration()) { SkipClosePromptForChecks = true };
        try
        {
            PlaceOffscreen(dialog);
            dialog.Show();
            PumpEvents();
            foreach (var expander in Descendants(dialog).OfType<Expander>())
                expander.IsExpanded = true;
            PumpEvents();
            var conservative = Descendants(dialog).OfType<CheckBox>()
                .Single(item => AutomationProperties.GetAutomationId(item) == "ItalianConservativeHyphenation");
            if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(conservative)))
                throw new Exception("Nome accessibile assente.");
            conservative.IsChecked = false;
            // The Click event is raised by hand because setting IsChecked alone does not run the
            // dialog's click handling.
            conservative.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (dialog.ReadStructureOptionsForChecks().ItalianHyphenation.HasValue
                || dialog.CaptureProject().Data.Structure.ItalianHyphenation.HasValue
                || !dialog.ProjectIsDirty)
                throw new Exception("Disattivazione non conservata o anteprima non invalidata.");
        }
        finally
        {
            dialog.Close();
        }
    }

    /// <summary>
    /// Returns false only when the size is 3 and the language is exactly "IT-it". Null formatting
    /// yields true, and the ordinal comparison means "it-IT" does not match.
    /// </summary>
    internal static bool IsNotTinyItalianSpan(InlineSpan s)
        => s.Formatting?.FontSize != 3 || s.Formatting?.Language != "IT-it";

    /// <summary>
    /// Exact, case-sensitive match on the image id; spans with a null ImageId return false.
    /// </summary>
    internal static bool IsPreservedMissingImage(InlineSpan r)
        => r.ImageId == "missing-preserved";

    /// <summary>
    /// Exact string comparison with a fixed placeholder address; a null Link returns false.
    /// </summary>
    internal static bool HasPlaceholderLink(InlineSpan r)
        => r.Link == "https://example.invalid/";
}
