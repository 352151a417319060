/*
 * Registers WPF smoke checks for the eBiblos subdocuments dialog. Each dialog check builds a
 * catalog from the same fixture bytes, shows the dialog offscreen, and looks up controls by
 * automation id. It then throws when the enabled state, the automation name or help text, or the
 * summary wording breaks a rule. Every dialog is closed in a finally block, so a failing check
 * does not leave a window open for the next one. The last check calls the static text limiter
 * directly, without any window.
 */
using Talbelix.Documenti.Core;
using System.IO;
using System.Windows;

namespace Talbelix.Documenti.Windows;
internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Each check is a name plus a body passed to test; a body signals failure only by throwing.
    /// </summary>
    private static void RunEbiblosSubdocumentsChecks(Action<string, Action> test)
    {
        test("Sottodocumenti WPF: assegnazione di testata disabilitata senza prerequisiti e con aiuto leggibile", () =>
        {
            // Both dialog checks use the empty-catalog fixture, so the list has no items to select
            // or open.
            byte[] bytes = SubdocumentEmptyCatalogFixture();
            // The second argument is the uppercase hex SHA-256 of the same bytes. The next check
            // expects this value back in the summary as ParentSourceSha256.
            var catalog = Talbelix.Documenti.Core.Import.EbiblosSubdocumentRecovery.FromBytes(
                bytes, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
            // Both prerequisites are false here, so assigning the subdocument to a page must stay
            // unavailable.
            var dialog = new EbiblosSubdocumentsDialog(catalog, hasAssignableTextRange: false, hasAssignedPage: false);
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show(); PumpEvents();
                // Single throws if no button or more than one button carries this automation id,
                // so a missing or duplicated id also fails the check.
                System.Windows.Controls.Button assign = Descendants(dialog).OfType<System.Windows.Controls.Button>().Single(
                    control => System.Windows.Automation.AutomationProperties.GetAutomationId(control) == "EbiblosSubdocumentsAssignPage");
                System.Windows.Controls.TextBox status = Descendants(dialog).OfType<System.Windows.Controls.TextBox>().Single(
                    control => System.Windows.Automation.AutomationProperties.GetAutomationId(control) == "EbiblosSubdocumentsSummary");
                // The check passes only if the button is disabled, AssignToPage is false, the help
                // text is not blank, and the summary asks for the page to be set first.
                if (assign.IsEnabled || dialog.AssignToPage
                    || string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetHelpText(assign))
                    || !status.Text.Contains("impostarne prima la pagina"))
                    throw new Exception("Assegnazione disponibile senza prerequisiti o spiegazione mancante.");
            }
            finally { dialog.Close(); PumpEvents(); }
        });
        test("Sottodocumenti WPF: catalogo vuoto, controlli nominati e apertura disabilitata", () =>
        {
            byte[] bytes = SubdocumentEmptyCatalogFixture();
            var catalog = Talbelix.Documenti.Core.Import.EbiblosSubdocumentRecovery.FromBytes(
                bytes, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
            // A text range is available but no page is assigned, so only the empty catalog limits
            // the controls.
            var dialog = new EbiblosSubdocumentsDialog(catalog, hasAssignableTextRange: true, hasAssignedPage: false);
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show(); PumpEvents();
                System.Windows.Controls.ListBox list = Descendants(dialog).OfType<System.Windows.Controls.ListBox>().Single(
                    control => System.Windows.Automation.AutomationProperties.GetAutomationId(control) == "EbiblosSubdocumentsList");
                System.Windows.Controls.Button open = Descendants(dialog).OfType<System.Windows.Controls.Button>().Single(
                    control => System.Windows.Automation.AutomationProperties.GetAutomationId(control) == "EbiblosSubdocumentsOpen");
                // An empty list must still be focusable and named for screen readers, and Open
                // must be disabled with no selection.
                if (list.Items.Count != 0 || open.IsEnabled || dialog.SelectedSubdocument is not null || !list.Focusable
                    || string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetName(list)))
                    throw new Exception("Catalogo vuoto apribile o lista senza nome/tastiera.");
                System.Windows.Controls.TextBox status = Descendants(dialog).OfType<System.Windows.Controls.TextBox>().Single(
                    control => System.Windows.Automation.AutomationProperties.GetAutomationId(control) == "EbiblosSubdocumentsSummary");
                // The summary must be read-only and must show both the source hash and the note
                // about page position.
                if (!status.IsReadOnly || !status.Text.Contains(catalog.ParentSourceSha256)
                    || !status.Text.Contains("posizione nelle pagine"))
                    throw new Exception("Sorgente o limite di impaginazione non leggibile.");
                // Every TextBox in the dialog, not just the summary, must be read-only and carry
                // an automation name.
                if (Descendants(dialog).OfType<System.Windows.Controls.TextBox>().Any(
                    control => !control.IsReadOnly || string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetName(control))))
                    throw new Exception("Campo descrittivo modificabile o privo di nome.");
            }
            finally { dialog.Close(); PumpEvents(); }
        });
        test("Sottodocumenti WPF: copia separata conserva provenienza e guard senza toccare il parent", RecoveredSubdocumentOpensSeparately);
        test("Sottodocumenti WPF: nomi e anteprime non spezzano coppie surrogate", () =>
        {
            // 99 letters plus one emoji stored as a surrogate pair give a Length of 101. A cut at
            // 100 would fall between the two halves, so the expected result drops the whole pair
            // and keeps 99 chars.
            string source = new string('a', 99) + "\U0001F600";
            string output = EbiblosSubdocumentsDialog.LimitText(source, 100, false);
            if (output.Length != 99 || output.Any(char.IsSurrogate) || source.Length != 101)
                throw new Exception("Limite anteprima spezza Unicode o modifica l'originale.");
        });
    }
}
