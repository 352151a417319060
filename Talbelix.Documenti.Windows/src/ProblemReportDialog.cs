/*
 * Builds a problem report from an exception, plus optional device and print-queue diagnostics. The
 * dialog shows guidance for the next step and collects free-text notes. It offers two outputs: a
 * mailto draft or a clipboard copy. Each action reads the notes box at click time and passes it to
 * the report's Mailto or Compose, so edits made after opening are included. The draft URI goes to
 * a replaceable delegate, and every outcome is written to a status line that is announced to
 * screen readers.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Talbelix.Documenti.Windows;

/// <summary>Public-beta diagnostic and feedback surface. Never transmits automatically and is not a crash reporter.</summary>
internal sealed class ProblemReportDialog : Window
{
    readonly ProblemReport _report;
    /// <summary>
    /// MaxLength caps the user's notes at 4000 characters, whether typed or pasted.
    /// </summary>
    readonly TextBox _notes = new() { AcceptsReturn = true, Height = 110, MaxLength = 4000, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Receives the mailto URI built from the report. When the caller passes none, the constructor
    /// falls back to a shell launch.
    /// </summary>
    readonly Action<Uri> _openDraft;
    internal ProblemReportDialog(string title, Exception error, Talbelix.Documenti.Core.Braille.EmbosserDeviceProfile? profile = null, Action<Uri>? openDraft = null, bool printing = false, Talbelix.Documenti.Core.Braille.BrailleQueueDiagnostic? queueDiagnostic = null, bool queueDiscovery = false)
    {
        Title = "Syvolor — assistenza per questa operazione"; Width = 760; Height = 700; MinWidth = 520; MinHeight = 460;
        _report = ProblemReport.Create(error, profile, queueDiagnostic, queueDiscovery);
        // UseShellExecute must be true so the shell hands the URI to the registered mail handler.
        // .NET defaults it to false, which would try to run the URI as a program.
        _openDraft = openDraft ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
        var panel = new DockPanel { Margin = new(18) }; Content = panel;
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        BrailleToolControls.Button(actions, "Apri _bozza email", (_, _) => OpenEmail());
        BrailleToolControls.Button(actions, "_Copia segnalazione", (_, _) =>
        {
            // Any exception except out-of-memory ends up in the status line with its message
            // instead of propagating. This includes the clipboard being held by another process.
            try { System.Windows.Clipboard.SetText(_report.Compose(_notes.Text)); SetStatus("Segnalazione copiata. Incollala in una mail a beta@assistenza.example e inviala dal tuo programma email."); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { SetStatus("Copia non riuscita. Apri i dettagli tecnici per selezionare il rapporto e copiarlo manualmente. " + exception.Message); }
        });
        // IsCancel makes Escape close the dialog through this button.
        BrailleToolControls.Button(actions, "_Torna a Syvolor", (_, _) => Close()).IsCancel = true;
        // The Polite setting lets announcements wait for current speech to finish. The text is
        // only announced because SetStatus raises the live-region event.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        var stack = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // In queue-discovery mode the wording is chosen here. The RAW-unsuitable text applies only
        // when a diagnostic exists and reports CanUseRaw false; a null diagnostic gets the retry
        // advice. Otherwise ProblemGuidance.For decides, and it is told this is a print case when
        // printing is set or a profile was given.
        var guidance = queueDiscovery
            ? new ProblemGuidance(
                "Syvolor non ha potuto completare la verifica della coda di stampa.",
                queueDiagnostic is not null && !queueDiagnostic.CanUseRaw
                    ? "Questa destinazione non è adatta al percorso RAW. Scegli un’altra coda configurata secondo le istruzioni del produttore oppure conserva il piano in BRF. Da questa finestra di verifica non è stato inviato alcun lavoro."
                    : "Puoi aggiornare l’elenco o scegliere un’altra coda. Se la lettura resta incompleta, puoi proseguire con le impostazioni verificate sul dispositivo, oppure conservare il piano in BRF. Da questa finestra di verifica non è stato inviato alcun lavoro.")
            : ProblemGuidance.For(error, printing || profile is not null);
        // The intro is made focusable so it can take initial focus on load. Its automation name is
        // set to its full text so screen readers read it completely.
        var intro = new TextBlock { Text = guidance.Explanation + "\n\n" + guidance.NextStep, Focusable = true, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) };
        AutomationProperties.SetName(intro, intro.Text);
        stack.Children.Add(intro);
        // The underscore sets the access key, and Target moves focus to the notes box when that
        // key is pressed.
        stack.Children.Add(new Label { Content = "_Cosa stavi facendo? Puoi aggiungere una descrizione:", Target = _notes });
        AutomationProperties.SetName(_notes, "Descrizione del problema e informazioni facoltative sulla stampante");
        stack.Children.Add(_notes);
        stack.Children.Add(new TextBlock { Text = "Syvolor è in beta e riceve aggiornamenti. La tua segnalazione ci aiuta a capire dove intervenire. Puoi contattarci a beta@assistenza.example.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 8) });
        stack.Children.Add(new TextBlock { Text = "La bozza contiene soltanto il riepilogo tecnico e quello che scegli di aggiungere. Il documento e il dettaglio completo qui sotto non vengono allegati automaticamente. Controlla il messaggio nel tuo programma email e premi Invia per farcelo arrivare.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        var detailsPanel = new StackPanel();
        detailsPanel.Children.Add(new TextBlock { Text = title + " — codice " + _report.Code, TextWrapping = TextWrapping.Wrap });
        // Shows the unprocessed exception message in its own box. The report summary below is kept
        // separate, since its label describes it as the content going into the draft.
        var rawErrorBox = new TextBox { Text = error.Message, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(rawErrorBox, "Dettaglio dell’errore, mostrato soltanto in questa finestra");
        detailsPanel.Children.Add(rawErrorBox);
        var reportBox = new TextBox { Text = _report.Summary, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        detailsPanel.Children.Add(new Label { Content = "Riepilogo tecnico incluso nella bozza:", Target = reportBox });
        AutomationProperties.SetName(reportBox, "Rapporto tecnico da inviare");
        detailsPanel.Children.Add(reportBox);
        // The expander starts collapsed, so the raw error and the summary appear only on request.
        stack.Children.Add(new Expander { Header = "_Mostra dettagli tecnici", Content = detailsPanel, IsExpanded = false });
        stack.Children.Add(_status);
        Loaded += (_, _) => intro.Focus();
    }

    /// <summary>
    /// Builds the mailto URI from the current notes and hands it to the draft delegate. Failures
    /// from either step, except out-of-memory, become a status message that includes the exception
    /// text.
    /// </summary>
    void OpenEmail()
    {
        try { _openDraft(_report.Mailto(_notes.Text)); SetStatus("Apertura della bozza richiesta. Controlla il messaggio e premi Invia nel tuo programma email. Syvolor non invia email automaticamente."); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { SetStatus("Bozza non aperta. Puoi usare Copia segnalazione e scrivere a beta@assistenza.example. " + exception.Message); }
    }
    /// <summary>
    /// WPF does not raise LiveRegionChanged by itself when text changes. This method reuses the
    /// element's automation peer or creates one, then raises the event so the new message is
    /// announced. The null check skips the event if no peer can be obtained.
    /// </summary>
    void SetStatus(string message)
    {
        _status.Text = message;
        var peer = UIElementAutomationPeer.FromElement(_status) ?? UIElementAutomationPeer.CreatePeerForElement(_status);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

}
