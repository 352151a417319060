// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the body of RunBrailleTableWidthChecks (three table-width checks);
// the build registers the compiled copies TableWidthsAreSnapshotted, ReopenedTableWidthsMatch and
// TableWidthsDialogKeepsDraft (GuiSmokeChecks.BrailleDialogsAndCopies.cs) instead.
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
using CoreTextAlignment = Talbelix.Documenti.Core.ParagraphAlignment;

namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Registers three checks through the test callback. Each builds an AdvancedBrailleDialog,
    /// finds controls by automation id and throws when the dialog's state differs from the expected
    /// state. Every check sets SkipClosePromptForChecks before the try and closes the dialog in
    /// finally.
    /// </summary>
    private static void RunBrailleTableWidthChecks(Action<string, Action> test)
    {
        test("Larghezze Braille: applicazione condivisa conserva snapshot e invalida la preparazione", () =>
        {
            var dialog = new AdvancedBrailleDialog(SmokePlainTableContent(), SmokeBrailleConfiguration());
            dialog.SkipClosePromptForChecks = true;
            var previewStarted = false;
            string notice = "";
            // The handlers record the start flag and the last status text, so the conditions after
            // the simulated click can compare against them.
            dialog.PreparationStarted += _ => previewStarted = true;
            dialog.PreparationNotice += status => notice = status;
            try
            {
                var first = SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable0");
                var second = SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable1");
                var apply = SmokeFindControlWithAutomationId<Button>(dialog, "BrailleTableWidthApply");
                first.Text = "12";
                second.Text = "13";
                // Raising ClickEvent directly runs the button's Click handlers without any mouse
                // or keyboard input.
                apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // After applying, the check requires that a preparation started, that the
                // invalidation notice was shown and that the preview is null. It also requires
                // that the project is not reported dirty.
                if (!previewStarted || notice != "Preparazione invalidata; anteprima da rinnovare." ||
                    dialog.ProjectIsDirty || dialog.Preview != null)
                    throw new Exception("L’applicazione non ha invalidato la preparazione attuale.");
                // The request is captured after applying. Its TextSize is then changed and a new
                // draft of 18 is typed into the first field, and the check throws if the request's
                // effective widths then equal 20, 20, 10, 10.
                var request = dialog.CreateRequest();
                request.Layout.TextSize = 72;
                first.Text = "18";
                if (request.Structure.EffectiveColumnWidths().SequenceEqual([20, 20, 10, 10]))
                    throw new Exception("I bozze modificate hanno alterato la preparazione in corso.");
            }
            finally { dialog.Close(); }
        });
        test("Larghezze Braille: progetto riaperto conserva le scelte senza modifica implicita", () =>
        {
            // Saved per-table widths are 12, 0, 7, 7 for table 0 and 0, 10, 8, 8 for table 1. The
            // check expects the two fields to show 12 and 10 after reopening.
            var structure = new BrailleStructureOptions(2, 2, true, true, true) { ColumnWidth = 12 };
            structure.SetTableColumnWidths(0, [12, 0, 7, 7]);
            structure.SetTableColumnWidths(1, [0, 10, 8, 8]);
            var project = BrailleWorkProjects.Create(SmokePlainTableContent(),
                new BrailleLayoutOptions(40, 25, 1, 1, 0, 0, "", true, false, 1), structure,
                new BraillePrintSelection(""), null, SmokeBrailleConfiguration());
            // Opening from a saved project rather than from raw content takes the restore path of
            // the dialog.
            var dialog = new AdvancedBrailleDialog(project, SmokeBrailleConfiguration());
            dialog.SkipClosePromptForChecks = true;
            try
            {
                // After restoring, the dialog must not be dirty, and a new capture must give the
                // same table widths as the saved project, element by element.
                var restored = dialog.CaptureProject();
                if (dialog.ProjectIsDirty || SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable0").Text != "12" ||
                    SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable1").Text != "10" ||
                    !project.Data.Structure.TableColumnWidths.SequenceEqual(restored.Data.Structure.TableColumnWidths))
                    throw new Exception("Le scelte riaperte o la disponibilità hanno modificato il progetto.");
            }
            finally { dialog.Close(); }
        });
        test("Larghezze Braille: campi accessibili, bozze per tabella e applicazione invalida atomica", () =>
        {
            var dialog = new AdvancedBrailleDialog(SmokePlainTableContent(), SmokeBrailleConfiguration());
            dialog.SkipClosePromptForChecks = true;
            string notice = "";
            dialog.PreparationNotice += status => notice = status;
            try
            {
                var first = SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable0");
                var second = SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable1");
                var apply = SmokeFindControlWithAutomationId<Button>(dialog, "BrailleTableWidthApply");
                // Before any edit, both fields need non-blank accessible names and the apply
                // button must be disabled, because no draft exists yet.
                if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(first)) ||
                    string.IsNullOrWhiteSpace(AutomationProperties.GetName(second)) || apply.IsEnabled)
                    throw new Exception("Nomi accessibili o bozze iniziali errati.");
                first.Text = "12";
                second.Text = "13";
                // Typing must keep the same TextBox instance, post the ready notice and enable
                // apply.
                if (!ReferenceEquals(SmokeFindControlWithAutomationId<TextBox>(dialog, "BrailleTableWidthTable0"), first) ||
                    !string.Equals(notice, "Larghezze pronte; applicale per aggiornare.", StringComparison.Ordinal) || !apply.IsEnabled)
                    throw new Exception("Una bozza ha ricostruito il controllo o non è pronta all’applicazione.");
                apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // After applying, the project is dirty, the preview is null and the single
                // ColumnWidth is 0. The per-table profiles must equal WidthProfile(12, 7, 7) and
                // WidthProfile(10, 8, 8), and the invalidation notice must be posted.
                if (!dialog.ProjectIsDirty || dialog.Preview != null || dialog.CaptureProject().Data.Structure.ColumnWidth != 0 ||
                    !dialog.CaptureProject().Data.Structure.TableColumnWidths.SequenceEqual([new WidthProfile(12, 7, 7), new WidthProfile(10, 8, 8)]) ||
                    notice != "Preparazione invalidata; anteprima da rinnovare.")
                    throw new Exception("Applicazione per-tabella, profilo unico o stato invalidato incoerente.");
                // A later draft of 18 must leave the applied first-table value at 12.
                first.Text = "18";
                if (dialog.CaptureProject().Data.Structure.TableColumnWidths[0].Value != 12)
                    throw new Exception("Una bozza successiva ha modificato la preparazione già applicata.");
            }
            finally { dialog.Close(); }
        });
    }
}
