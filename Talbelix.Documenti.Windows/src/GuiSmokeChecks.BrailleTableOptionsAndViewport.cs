/*
 * Registers GUI smoke checks through a callback that takes a test name and a body, covering the
 * advanced Braille dialog's table options (cell hyphenation, formulas, mixed text, widths,
 * vertical merges) and the layout of that dialog and the BRF handoff dialog. Each option group
 * follows the same three steps: on a fresh dialog, check the detected default and accessible name,
 * then toggle the box and read back the dirty flag, live options and captured project. It then
 * rebuilds a project with the option stored and expects the dialog to reopen it unchanged and
 * clean. Last, it expects a plain-text document to disable the control and leave the option null.
 * Every dialog is closed in a finally block. The viewport checks change the global appearance and
 * restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using WpfTextAlignment = System.Windows.TextAlignment;

namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Each check throws on the first mismatch, so the callback sees a failure as an exception from
    /// the body it ran.
    /// </summary>
    private static void RunBrailleTableHyphenationChecks(Action<string, Action> test)
    {
        test("Sillabazione celle: scelta accessibile indipendente e invalidazione condivisa", () =>
        {
            var dialog = new AdvancedBrailleDialog(CreateCellHyphenationDocument(), CreateCellHyphenationConfiguration());
            // Lets Close in the finally block run without the unsaved-changes prompt, which the
            // toggles below would otherwise trigger.
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var hyphenation = FindCellHyphenationCheckBox(dialog);
                // For a table document, the box must start unchecked and enabled, and it must
                // carry a non-blank automation name for screen readers.
                if (hyphenation.IsChecked.GetValueOrDefault() || !hyphenation.IsEnabled ||
                    string.IsNullOrWhiteSpace(AutomationProperties.GetName(hyphenation)))
                    throw new Exception("Default o nome accessibile errati.");
                hyphenation.IsChecked = true;
                // Raising ClickEvent directly does not toggle a WPF toggle button, so IsChecked is
                // set first and the routed event then reaches Click handlers, as a real click
                // would.
                hyphenation.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                var options = dialog.ReadStructureOptionsForChecks();
                // Turning on the cell option must mark the project dirty and must store true in
                // both the live options and the captured project. The body's ItalianHyphenation
                // must stay null, so the two choices remain separate.
                if (!dialog.ProjectIsDirty || options.TableCellHyphenation != true || options.ItalianHyphenation != null ||
                    dialog.CaptureProject().Data.Structure.TableCellHyphenation != true)
                    throw new Exception("Scelta persa o attivazione implicita del corpo.");
            }
            finally { dialog.Close(); }
        });
        test("Sillabazione celle: riapertura ripristina politica e relative eccezioni", () =>
        {
            // Structure and layout arguments match those in the other reopen checks. Only the
            // named properties vary between them.
            var structure = new BrailleStructureOptions(2, 2, true, true, true)
            {
                ParallelTables = true,
                TableCellHyphenation = true,
                ItalianHyphenationExceptions = "pa-u-ra"
            };
            // The dialog is built from a saved project rather than a bare document, so it must
            // restore its state from that project's stored options.
            var dialog = new AdvancedBrailleDialog(BrailleWorkProjects.Create(CreateCellHyphenationDocument(),
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1), structure,
                new BraillePrintSelection(""), null, CreateCellHyphenationConfiguration()), CreateCellHyphenationConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var restored = dialog.CaptureProject().Data.Structure;
                // Reopening must not count as a change. The box and the captured structure must
                // show the stored policy, and the exceptions text must come back exactly as
                // stored.
                if (dialog.ProjectIsDirty || FindCellHyphenationCheckBox(dialog).IsChecked != true ||
                    restored.TableCellHyphenation != true || restored.ItalianHyphenation != null ||
                    restored.ItalianHyphenationExceptions != "pa-u-ra")
                    throw new Exception("Progetto riaperto incoerente.");
            }
            finally { dialog.Close(); }
        });
        test("Sillabazione celle: controllo disabilitato su documento senza tabelle", () =>
        {
            // A plain-text document has no tables, which is the case the disabled state depends
            // on.
            var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("Testo"), CreateCellHyphenationConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                // Both conditions are checked: the box must be disabled, and the option must read
                // null rather than false.
                if (FindCellHyphenationCheckBox(dialog).IsEnabled ||
                    dialog.ReadStructureOptionsForChecks().TableCellHyphenation != null)
                    throw new Exception("Opzione tabellare attivata senza tabelle.");
            }
            finally { dialog.Close(); }
        });
    }

    private static void RunBrailleTableMathChecks(Action<string, Action> test)
    {
        test("Formule nelle celle: percorso diretto, controllo accessibile e invalidazione", () =>
        {
            var source = CreateMathematicsDocument();
            // The formula document must be rejected by the three-flag call and accepted once the
            // fourth flag is passed. This pins down which flag opens the direct route for
            // formulas.
            if (BrailleColumnTables.CanPrepareSource(source, true, true) ||
                !BrailleColumnTables.CanPrepareSource(source, true, true, true))
                throw new Exception("Percorso matematico incoerente.");
            var dialog = new AdvancedBrailleDialog(source, CreateMathematicsConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var control = FindMathematicsCheckBox(dialog);
                // Formula detection should pre-check the box, unlike cell hyphenation, which
                // starts off.
                if (control.IsChecked != true || !control.IsEnabled ||
                    string.IsNullOrWhiteSpace(AutomationProperties.GetName(control)))
                    throw new Exception("Riconoscimento o accessibilità mancanti.");
                control.IsChecked = false;
                control.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Unchecking stores null rather than false, and it must still mark the project
                // dirty.
                if (!dialog.ProjectIsDirty || dialog.ReadStructureOptionsForChecks().TableMathematics != null)
                    throw new Exception("Disattivazione persa.");
                control.IsChecked = true;
                control.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Re-checking must reach the captured project, not just the live options read
                // above.
                if (dialog.CaptureProject().Data.Structure.TableMathematics != true)
                    throw new Exception("Scelta non conservata.");
            }
            finally { dialog.Close(); }
        });
        test("Formule nelle celle: progetto ripristina oggetto e opzione indipendente", () =>
        {
            var structure = new BrailleStructureOptions(2, 2, true, true, true)
            {
                ParallelTables = true,
                TableMathematics = true
            };
            var project = BrailleWorkProjects.Create(CreateMathematicsDocument(),
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1),
                structure, new BraillePrintSelection(""), null, CreateMathematicsConfiguration());
            var dialog = new AdvancedBrailleDialog(project, CreateMathematicsConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var restored = dialog.CaptureProject();
                // Restoring the formula option must leave cell hyphenation null. The captured
                // source must still contain formulas, so the document survives the round trip.
                if (dialog.ProjectIsDirty || FindMathematicsCheckBox(dialog).IsChecked != true ||
                    restored.Data.Structure.TableMathematics != true || restored.Data.Structure.TableCellHyphenation != null ||
                    !DocumentMath.HasFormulas(restored.Data.Source))
                    throw new Exception("Progetto matematico riaperto incoerente.");
            }
            finally { dialog.Close(); }
        });
        test("Formule nelle celle: controllo disabilitato senza tabelle", () =>
        {
            var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("Testo"), CreateMathematicsConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                if (FindMathematicsCheckBox(dialog).IsEnabled ||
                    dialog.ReadStructureOptionsForChecks().TableMathematics != null)
                    throw new Exception("Opzione disponibile senza tabelle.");
            }
            finally { dialog.Close(); }
        });
    }

    private static void RunBrailleTableMixedMathChecks(Action<string, Action> test)
    {
        test("Testo misto nelle celle: percorso diretto, controllo accessibile e invalidazione", () =>
        {
            var source = CreateMixedMathematicsDocument();
            // Mixed text needs one more flag than pure formulas. The four-flag call must refuse
            // the source and the five-flag call must accept it.
            if (BrailleColumnTables.CanPrepareSource(source, true, true, true) ||
                !BrailleColumnTables.CanPrepareSource(source, true, true, true, true))
                throw new Exception("Percorso matematico incoerente.");
            var dialog = new AdvancedBrailleDialog(source, CreateMixedMathematicsConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var control = FindMixedMathematicsCheckBox(dialog);
                if (control.IsChecked != true || !control.IsEnabled ||
                    string.IsNullOrWhiteSpace(AutomationProperties.GetName(control)))
                    throw new Exception("Riconoscimento o accessibilità mancanti.");
                control.IsChecked = false;
                control.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (!dialog.ProjectIsDirty || dialog.ReadStructureOptionsForChecks().TableMixedMathematics != null)
                    throw new Exception("Disattivazione persa.");
                control.IsChecked = true;
                control.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (dialog.CaptureProject().Data.Structure.TableMixedMathematics != true)
                    throw new Exception("Scelta non conservata.");
            }
            finally { dialog.Close(); }
        });
        test("Testo misto nelle celle: progetto ripristina oggetto e opzione indipendente", () =>
        {
            // TableMathematics is also stored here, but the checks below look only at the mixed
            // option and cell hyphenation.
            var structure = new BrailleStructureOptions(2, 2, true, true, true)
            {
                ParallelTables = true,
                TableMathematics = true,
                TableMixedMathematics = true
            };
            var project = BrailleWorkProjects.Create(CreateMixedMathematicsDocument(),
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1),
                structure, new BraillePrintSelection(""), null, CreateMixedMathematicsConfiguration());
            var dialog = new AdvancedBrailleDialog(project, CreateMixedMathematicsConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var restored = dialog.CaptureProject();
                // HasFormulas on the restored source confirms that the mixed document keeps its
                // formula content after the project round trip.
                if (dialog.ProjectIsDirty || FindMixedMathematicsCheckBox(dialog).IsChecked != true ||
                    restored.Data.Structure.TableMixedMathematics != true || restored.Data.Structure.TableCellHyphenation != null ||
                    !DocumentMath.HasFormulas(restored.Data.Source))
                    throw new Exception("Progetto matematico riaperto incoerente.");
            }
            finally { dialog.Close(); }
        });
        test("Testo misto nelle celle: controllo disabilitato senza tabelle", () =>
        {
            var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("Testo"), CreateMixedMathematicsConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                // As with the other options, the mixed-text control must be disabled and null when
                // there are no tables.
                if (FindMixedMathematicsCheckBox(dialog).IsEnabled ||
                    dialog.ReadStructureOptionsForChecks().TableMixedMathematics != null)
                    throw new Exception("Opzione disponibile senza tabelle.");
            }
            finally { dialog.Close(); }
        });
    }

    private static void RunBrailleTableWidthChecks(Action<string, Action> test)
    {
        // The width checks pass method groups instead of lambdas, and each named method is that
        // test's whole body.
        test("Larghezze Braille: applicazione condivisa conserva snapshot e invalida la preparazione", TableWidthsAreSnapshotted);
        test("Larghezze Braille: progetto riaperto conserva le scelte senza modifica implicita", ReopenedTableWidthsMatch);
        test("Larghezze Braille: campi accessibili, bozze per tabella e applicazione invalida atomica", TableWidthsDialogKeepsDraft);
    }

    private static void RunBrailleVerticalMergeChecks(Action<string, Action> test)
    {
        test("Unioni verticali Braille: percorso diretto e controllo accessibile con invalidazione", () =>
        {
            var source = CreateVerticalMergeDocument();
            // The two-argument call must reject the merge document and the three-argument call
            // must accept it.
            if (BrailleColumnTables.CanPrepareSource(source, true) || !BrailleColumnTables.CanPrepareSource(source, true, true))
                throw new Exception("Percorso diretto incoerente.");
            var dialog = new AdvancedBrailleDialog(source, CreateVerticalMergeConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var control = FindVerticalMergesCheckBox(dialog);
                // Like formulas, vertical merges are detected and start checked.
                if (control.IsChecked != true || !control.IsEnabled || string.IsNullOrWhiteSpace(AutomationProperties.GetName(control)))
                    throw new Exception("Riconoscimento o nome accessibile assente.");
                control.IsChecked = false;
                control.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (!dialog.ProjectIsDirty || dialog.ReadStructureOptionsForChecks().VerticalTableMerges != null)
                    throw new Exception("Disattivazione persa.");
                control.IsChecked = true;
                control.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (dialog.CaptureProject().Data.Structure.VerticalTableMerges != true)
                    throw new Exception("Scelta non salvata.");
            }
            finally { dialog.Close(); }
        });
        test("Unioni verticali Braille: progetto riaperto conserva opzioni indipendenti", () =>
        {
            var structure = new BrailleStructureOptions(2, 2, true, true, true)
            {
                ParallelTables = true,
                VerticalTableMerges = true
            };
            var project = BrailleWorkProjects.Create(CreateVerticalMergeDocument(),
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1), structure,
                new BraillePrintSelection(""), null, CreateVerticalMergeConfiguration());
            var dialog = new AdvancedBrailleDialog(project, CreateVerticalMergeConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                var restored = dialog.CaptureProject().Data.Structure;
                // A stored vertical-merge policy must not switch on horizontal merges or cell
                // hyphenation, so each option reopens as null unless it was saved.
                if (dialog.ProjectIsDirty || FindVerticalMergesCheckBox(dialog).IsChecked != true ||
                    restored.VerticalTableMerges != true || restored.HorizontalTableMerges != null || restored.TableCellHyphenation != null)
                    throw new Exception("Politica riaperta incoerente.");
            }
            finally { dialog.Close(); }
        });
        test("Unioni verticali Braille: controllo disabilitato senza tabelle", () =>
        {
            var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("Testo"), CreateVerticalMergeConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                if (FindVerticalMergesCheckBox(dialog).IsEnabled || dialog.ReadStructureOptionsForChecks().VerticalTableMerges != null)
                    throw new Exception("Scelta disponibile senza tabelle.");
            }
            finally { dialog.Close(); }
        });
    }

    private static void RunBrailleViewportChecks(Action<string, Action> test)
    {
        test("Braille viewport: azioni raggiungibili con finestra compatta e testo grande", () =>
        {
            // AppearanceManager holds global state, and SaveAndApply both persists and applies it.
            // The outer finally restores this value even if a dialog check throws.
            var original = AppearanceManager.Current;
            // A missing bundled Braille component fails the test with an exception rather than
            // passing a null configuration.
            var configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                ?? throw new InvalidOperationException("Componente Braille assente.");
            try
            {
                // Two text sizes times two window sizes give four dialogs per test, each built
                // after its text size is applied.
                foreach (var textSize in new[] { 16, 28 })
                foreach (var windowSize in new[] { new Size(700, 500), new Size(1050, 760) })
                {
                    // The with expression copies the saved appearance and changes only TextSize,
                    // so other settings stay as the user had them.
                    AppearanceManager.SaveAndApply(original with { TextSize = textSize });
                    var dialog = new AdvancedBrailleDialog(DocumentContent.FromText("Prova Braille"), configuration);
                    try
                    {
                        // Before any resizing, the dialog's own limits must fit the work area,
                        // with half a unit of tolerance for rounding. Its initial size must also
                        // fall within those limits.
                        if (dialog.MaxHeight > SystemParameters.WorkArea.Height + .5 ||
                            dialog.Height > dialog.MaxHeight || dialog.Width > dialog.MaxWidth)
                            throw new InvalidOperationException("Dimensioni iniziali oltre l’area di lavoro.");
                        PlaceOffscreen(dialog);
                        // The requested size is clamped to the dialog's maximum. For example, a
                        // MaxWidth of 900 turns the 1050 request into 900.
                        dialog.Width = Math.Min(windowSize.Width, dialog.MaxWidth);
                        dialog.Height = Math.Min(windowSize.Height, dialog.MaxHeight);
                        dialog.Show();
                        // Pumping events and then forcing layout gives measured sizes before any
                        // bounds are read.
                        PumpEvents();
                        dialog.UpdateLayout();
                        var viewer = dialog.Content as ScrollViewer ??
                            throw new InvalidOperationException("Manca l’area scorrevole dei comandi.");
                        // Scrolling is required in every one of the four runs, including text 16
                        // at 1050×760, so the command content must always be taller than the
                        // viewport.
                        if (viewer.ViewportHeight <= 0d || viewer.ScrollableHeight <= 0d)
                            throw new InvalidOperationException("Scorrimento verticale non disponibile nella finestra compatta.");
                        // Disabled buttons are skipped, because only commands the user can
                        // activate need to be reachable.
                        var actions = HandoffDescendants(dialog).OfType<Button>().Where(button => button.IsEnabled).ToArray();
                        // The close button's content carries the underscore access-key marker, so
                        // the comparison includes it.
                        if (!actions.Any(button => button.Content?.ToString() == "_Chiudi"))
                            throw new InvalidOperationException("Manca il comando di chiusura raggiungibile.");
                        foreach (var action in actions)
                        {
                            // Each button is scrolled into view and laid out again before
                            // measuring, so a button counts as reachable if scrolling can reveal
                            // it fully.
                            action.BringIntoView();
                            PumpEvents();
                            dialog.UpdateLayout();
                            // The button's own rectangle is mapped into the viewer's coordinates,
                            // so the bounds are relative to the visible scroll area.
                            var bounds = action.TransformToAncestor(viewer).TransformBounds(new Rect(action.RenderSize));
                            // A tolerance of one unit applies on each side. Against a viewer
                            // height of 400, a bottom edge of 400.8 passes and 401.5 fails. Width
                            // is checked against ViewportWidth, which excludes the scrollbar.
                            if (bounds.Top < -1 || bounds.Bottom > viewer.ActualHeight + 1 ||
                                bounds.Left < -1 || bounds.Right > viewer.ViewportWidth + 1)
                                throw new InvalidOperationException($"Comando tagliato: {action.Content}; testo {textSize}, finestra {windowSize}, rettangolo {bounds}.");
                        }
                    }
                    finally { dialog.Close(); }
                }
            }
            finally { AppearanceManager.SaveAndApply(original); }
        });
        test("Consegna ViewPlus: comandi visibili e campi raggiungibili con testo grande", () =>
        {
            var original = AppearanceManager.Current;
            var configuration = BundledBraille.CreateConfiguration(AppContext.BaseDirectory)
                ?? throw new InvalidOperationException("Componente Braille assente.");
            // A short word on a 10×4 page gives the handoff dialog real prepared content and BRF
            // output, built once and reused by all four runs.
            var prepared = new BrailleDocumentService().PreparePaginated("casa", configuration,
                new BrailleLayoutOptions(10, 4, 0, 0, 0, 0, "", false, false, 1));
            var brf = new BrailleExportService().ToBrf(prepared, configuration,
                BraillePrinterProfile.GenericBrf(prepared.Options));
            try
            {
                foreach (var textSize in new[] { 16, 28 })
                foreach (var windowSize in new[] { new Size(700, 500), new Size(900, 760) })
                {
                    AppearanceManager.SaveAndApply(original with { TextSize = textSize });
                    var dialog = new EmbosserBrfHandoffDialog(brf, prepared);
                    try
                    {
                        if (dialog.MaxHeight > SystemParameters.WorkArea.Height + .5 ||
                            dialog.Height > dialog.MaxHeight || dialog.Width > dialog.MaxWidth)
                            throw new InvalidOperationException("Finestra consegna oltre l’area di lavoro.");
                        PlaceOffscreen(dialog);
                        dialog.Width = Math.Min(windowSize.Width, dialog.MaxWidth);
                        dialog.Height = Math.Min(windowSize.Height, dialog.MaxHeight);
                        dialog.Show();
                        PumpEvents();
                        dialog.UpdateLayout();
                        // The cast throws if the dialog's content is not a DockPanel, which ends
                        // the test.
                        var panel = (DockPanel)dialog.Content;
                        // The fields are measured against the first ScrollViewer that
                        // HandoffDescendants yields.
                        var viewer = HandoffDescendants(panel).OfType<ScrollViewer>().First();
                        // Only buttons whose automation id starts with the handoff prefix are
                        // checked, and the prefix is compared ordinally.
                        foreach (var action in HandoffDescendants(panel).OfType<Button>().Where(b =>
                            AutomationProperties.GetAutomationId(b).StartsWith("BrfHandoff", StringComparison.Ordinal)))
                        {
                            // These buttons are measured against the whole panel without
                            // BringIntoView, so they must be visible without scrolling at every
                            // text and window size.
                            var bounds = action.TransformToAncestor(panel).TransformBounds(new Rect(action.RenderSize));
                            if (bounds.Top < -1 || bounds.Bottom > panel.ActualHeight + 1 ||
                                bounds.Left < -1 || bounds.Right > panel.ActualWidth + 1)
                                throw new InvalidOperationException($"Comando consegna tagliato: {action.Content}, {textSize}, {windowSize}, {bounds}.");
                        }
                        // Only combo boxes, check boxes and text boxes with the handoff prefix are
                        // treated as fields.
                        foreach (var control in HandoffDescendants(viewer).OfType<Control>().Where(c =>
                            (c is ComboBox or CheckBox or TextBox) &&
                            AutomationProperties.GetAutomationId(c).StartsWith("BrfHandoff", StringComparison.Ordinal)))
                        {
                            // Unlike the buttons, fields may need scrolling, so each is brought
                            // into view and laid out before measuring.
                            control.BringIntoView();
                            PumpEvents();
                            dialog.UpdateLayout();
                            var bounds = control.TransformToAncestor(viewer).TransformBounds(new Rect(control.RenderSize));
                            // Only the vertical extent is checked for fields, with the same
                            // one-unit tolerance.
                            if (bounds.Top < -1 || bounds.Bottom > viewer.ActualHeight + 1)
                                throw new InvalidOperationException($"Campo consegna irraggiungibile: {control.GetType().Name}, {bounds}.");
                        }
                    }
                    finally { dialog.Close(); }
                }
            }
            finally { AppearanceManager.SaveAndApply(original); }
        });
    }
}
