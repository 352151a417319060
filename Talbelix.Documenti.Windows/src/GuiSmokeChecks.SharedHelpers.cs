/*
 * Helpers for GUI smoke checks that run WPF editors, dialogs and document conversions and fail by
 * throwing. Fixture methods return embedded bytes. The Create/Read helpers turn `DocumentContent`
 * into a `FlowDocument` through `WpfRichAdapter` and back. The Expect…Rejected helpers pass only
 * when their action throws `InvalidDataException`. `LoadedEditorHost` and `InvokeButton` drive
 * controls inside a real shown window, and `WaitForTask` polls a task. Several helpers call
 * `PumpEvents` after acting on the UI, so results are read only after that call returns.
 */
using System.Linq;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Uses `System.Text.Json` default options, so a null value serializes as the literal null.
    /// </summary>
    internal static string SerializeValue(object value)
    {
        return System.Text.Json.JsonSerializer.Serialize(value);
    }

    internal static byte[] TopologyFixtureBytes()
    {
        return System.Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAxIDEgLTEgOSAwIDANCnAAYQByAG8AbABhACkgMCAxIDEgOCAwIDANCkIAZQB0AGEAIABhAAEDIAA92ADeKSAxIDEgMCA4IDAgMA0KRwBhAG0AbQBhACAAZgBpAG4AZQApIA==");
    }

    /// <summary>
    /// Reuses the original's own Title and Author, so only the body read back from the flow can
    /// differ from the original.
    /// </summary>
    internal static DocumentContent ReadTopologyDocument(System.Windows.Documents.FlowDocument flow, DocumentContent original)
    {
        return WpfRichAdapter.Read(flow, original, original.Title, original.Author, null);
    }

    /// <summary>
    /// Edits the live flow in place. Both `First` calls throw when there is no top-level
    /// `Paragraph` or no `Run` in it. Offset 2 counts symbols from the run's content start, so a
    /// run "abcdef" becomes "ab" and "cdef" in two paragraphs.
    /// </summary>
    internal static void SplitFirstParagraph(System.Windows.Documents.FlowDocument flow)
    {
        var paragraphs = flow.Blocks.OfType<System.Windows.Documents.Paragraph>().First();
        var run = paragraphs.Inlines.OfType<System.Windows.Documents.Run>().First();
        run.ContentStart.GetPositionAtOffset(2, System.Windows.Documents.LogicalDirection.Forward).InsertParagraphBreak();
    }

    /// <summary>
    /// Passes only if the action throws `InvalidDataException` or a subclass. Any other exception
    /// propagates unchanged. Normal completion is turned into a failure.
    /// </summary>
    internal static void ExpectTopologyRejected(System.Action action)
    {
        try
        {
            action();
        }
        catch (System.IO.InvalidDataException)
        {
            return;
        }

        throw new System.Exception("Topologia non corrente accettata.");
    }

    /// <summary>
    /// `GetBytes` emits no byte-order mark, so the stream holds exactly the UTF-8 text bytes,
    /// positioned at 0.
    /// </summary>
    internal static System.IO.MemoryStream Utf8Stream(string text)
    {
        return new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// A null match yields the empty string rather than throwing.
    /// </summary>
    internal static string MatchedText(QuickFindMatch match)
    {
        return match == null ? "" : new System.Windows.Documents.TextRange(match.Start, match.End).Text;
    }

    /// <summary>
    /// Fails unless the match text equals expected exactly, and also fails if Find changed the
    /// document.
    /// </summary>
    internal static void AssertQuickFind(System.Windows.Documents.FlowDocument document, System.Windows.Documents.TextPointer start, string query, string expected)
    {
        // The XAML snapshot is taken before Find runs, so comparing it afterwards catches any
        // change to text, formatting or structure.
        var snapshot = System.Windows.Markup.XamlWriter.Save(document);
        var match = QuickFind.Find(document, start, query);
        if (match == null || MatchedText(match) != expected)
        {
            // The message carries the JSON-encoded match text (null when absent) and the start:end
            // symbol offsets measured from ContentStart.
            throw new System.InvalidOperationException("Ricerca rapida non seleziona il testo esatto: " + query + "; risultato=" + System.Text.Json.JsonSerializer.Serialize(match == null ? null : MatchedText(match)) + "; estremi=" + (match == null ? "assenti" : document.ContentStart.GetOffsetToPosition(match.Start) + ":" + document.ContentStart.GetOffsetToPosition(match.End)));
        }

        if (System.Windows.Markup.XamlWriter.Save(document) != snapshot)
        {
            throw new System.InvalidOperationException("Ricerca rapida modifica testo, formattazione o struttura.");
        }
    }

    internal static System.Windows.Controls.RichTextBox NoteEditorBox(RichNoteEditorDialog dialog)
    {
        // `Single` throws if the dialog has no `RichTextBox` or more than one, so this also checks
        // that there is exactly one editor.
        return Descendants(dialog).OfType<System.Windows.Controls.RichTextBox>().Single();
    }

    internal static System.Windows.Controls.RichTextBox TableCellEditorBox(RichTableCellEditorDialog dialog)
    {
        return Descendants(dialog).OfType<System.Windows.Controls.RichTextBox>().Single();
    }

    /// <summary>
    /// Throws `InvalidOperationException` with the given text when the condition is false.
    /// `RequireReason` below behaves the same way.
    /// </summary>
    internal static void RequireDetail(bool value, string detail)
    {
        if (!value)
        {
            throw new System.InvalidOperationException(detail);
        }
    }

    /// <summary>
    /// Yields a depth-first pre-order walk: the node itself, then each child's subtree in
    /// `GetChildren` order. Children that are not `DependencyObject`, such as plain strings, are
    /// skipped.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> LogicalTree(System.Windows.DependencyObject item)
    {
        yield return item;
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(item).OfType<System.Windows.DependencyObject>())
        {
            foreach (var visual in LogicalTree(child))
            {
                yield return visual;
            }
        }
    }

    /// <summary>
    /// Same pre-order logical-tree walk as `LogicalTree`, starting with the item itself.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> LogicalTreeItems(System.Windows.DependencyObject item)
    {
        yield return item;
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(item).OfType<System.Windows.DependencyObject>())
        {
            foreach (var visual in LogicalTreeItems(child))
            {
                yield return visual;
            }
        }
    }

    /// <summary>
    /// Same pre-order logical-tree walk, starting with the item itself.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> LogicalTreeNodes(System.Windows.DependencyObject item)
    {
        yield return item;
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(item).OfType<System.Windows.DependencyObject>())
        {
            foreach (var visual in LogicalTreeNodes(child))
            {
                yield return visual;
            }
        }
    }

    /// <summary>
    /// Finds the field by its UI Automation name. `Single` throws when no field or more than one
    /// field has that name, so duplicate names fail instead of writing to an arbitrary box.
    /// </summary>
    private static void SetMetadataField(string name, string value, System.Windows.Controls.TextBox[] fields)
    {
        System.Linq.Enumerable.Single(fields, (System.Windows.Controls.TextBox t) =>
        {
            return System.Windows.Automation.AutomationProperties.GetName(t) == name;
        }).Text = value;
    }

    internal static void RequireReason(bool value, string reason)
    {
        if (!value)
        {
            throw new System.InvalidOperationException(reason);
        }
    }

    internal static void InvokeButton(System.Windows.Controls.Button button)
    {
        // Goes through the automation peer's Invoke pattern rather than raising Click. A null peer
        // or a missing pattern both end in the exception below.
        if (System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(button)?.GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke) as System.Windows.Automation.Provider.IInvokeProvider is not { } invoke)
        {
            throw new System.InvalidOperationException("Il pulsante non espone l’azione a UI Automation.");
        }

        invoke.Invoke();
        // Pumping after Invoke is what lets the caller inspect the button's effects right away.
        PumpEvents();
    }

    internal static LibLouisConfiguration BrailleConfiguration()
    {
        // A null configuration from the application's base directory is reported as a failure
        // rather than returned.
        return BundledBraille.CreateConfiguration(System.AppContext.BaseDirectory) ?? throw new System.Exception("Componente Braille Windows assente.");
    }

    /// <summary>
    /// Polls instead of blocking so that UI work the task depends on can still run on this thread.
    /// </summary>
    internal static void WaitForTask(System.Threading.Tasks.Task task)
    {
        // Example: a task that ends after about 40 ms is seen as complete after roughly eight
        // pump-and-sleep rounds. One still running at 15 s makes the check fail.
        var deadline = System.DateTime.UtcNow.AddSeconds(15);
        while (!task.IsCompleted && System.DateTime.UtcNow < deadline)
        {
            PumpEvents();
            System.Threading.Thread.Sleep(5);
        }

        if (!task.IsCompleted)
        {
            throw new System.Exception("Calcolo non terminato entro15secondi.");
        }

        // `GetResult` rethrows the task's own exception, not an `AggregateException`, so a faulted
        // or cancelled task fails the check with its real cause.
        task.GetAwaiter().GetResult();
    }

    internal static byte[] FinalRequestFixtureBytes()
    {
        return System.Convert.FromBase64String("RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAxIDEgLTEgOSAwIDANCnAAYQByAG8AbABhACkgMCAxIDEgOCAwIDANCkIAZQB0AGEAIABhAAEDIAA92ADeKSAxIDEgMCA4IDAgMA0KRwBhAG0AbQBhACAAZgBpAG4AZQApIA==");
    }

    internal static DocumentContent ReadFinalRequestDocument(System.Windows.Documents.FlowDocument flow, DocumentContent basis)
    {
        return WpfRichAdapter.Read(flow, basis, basis.Title, basis.Author, null);
    }

    /// <summary>
    /// Copies the original's last paragraph with new text held in a single span that keeps the
    /// formatting of that paragraph's last run. Throws if the original has no paragraphs or that
    /// paragraph has no runs.
    /// </summary>
    internal static void AppendParagraphWithText(System.Windows.Documents.FlowDocument flow, DocumentContent original, string text)
    {
        var paragraph = original.Paragraphs[original.Paragraphs.Count - 1];
        var other = paragraph with { Text = text, Runs = [new InlineSpan(text, paragraph.Runs[paragraph.Runs.Count - 1].Formatting)] };
        var converted = WpfRichAdapter.Create(original with { Paragraphs = [other] });
        var block = converted.Blocks.FirstBlock;
        // A WPF `Block` can belong to only one `BlockCollection`. It must leave the temporary
        // document before it is added to flow.
        converted.Blocks.Remove(block);
        flow.Blocks.Add(block);
    }

    internal static void ExpectFinalRequestRejected(System.Action action)
    {
        try
        {
            action();
        }
        catch (System.IO.InvalidDataException)
        {
            return;
        }

        throw new System.Exception("Richiesta finale non corrente accettata.");
    }

    /// <summary>
    /// `one` picks between two embedded fixtures.
    /// </summary>
    internal static byte[] UniformBodyFixtureBytes(bool one)
    {
        return System.Convert.FromBase64String(one ? "RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAwIDEgLTEgOSAwIDANCmMAbwByAHAAbwApIA==" : "RUJJQkxPUzMNCogAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkZvcm1hdGkgYW5uaWRhdGkgbm9zdHJpPC90aXRsZT48Y3JlYXRvcj5BdXRyaWNlPC9jcmVhdG9yPjxsYW5ndWFnZT5pdC1JVDwvbGFuZ3VhZ2U+PC9CaWJsaW9ncmFwaHk+PC9CaWJsb3M+LTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCugAAAAOAQhGb250TmFtZQcNT3duUGFyZW50Rm9udARTaXplAg4ITGFuZ3VhZ2UDEAQFU3R5bGULBmZzQm9sZAAESnVtcAgJU3R5bGVOYW1lEhEAAABGAG8AbgB0AGUAIABvAHIAaQBnAGkAbgBhAGwAZQAgADAAAAEIRm9udE5hbWUHDU93blBhcmVudEZvbnQEU2l6ZQIOCExhbmd1YWdlAxAEBVN0eWxlCwZmc0JvbGQABEp1bXAICVN0eWxlTmFtZRIRAAAARgBvAG4AdABlACAAbwByAGkAZwBpAG4AYQBsAGUAIAAxAAAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KSAAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYAABCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50AiAAADAgMSAwIDggMCAwDQpBAGwAZgBhACAAKSAwIDEgLTEgOSAwIDANCmMAbwByAHAAbwApIDAgMSAwIDggMCAwDQpCAGUAdABhACkgMCAxIDAgOCAwIDANCkcAYQBtAG0AYQApIA==");
    }

    /// <summary>
    /// Builds two paragraphs from the first source paragraph, each using the formatting of its
    /// first run. The first text mixes an accented letter and a surrogate-pair emoji. The second is
    /// split into two spans with the same formatting whose concatenation equals its Text.
    /// </summary>
    internal static System.Windows.Documents.FlowDocument CreateUniformBodyDocument(DocumentContent original)
    {
        var source = original.Paragraphs[0];
        var font = source.Runs[0].Formatting;
        return WpfRichAdapter.Create(original with { Paragraphs = [source with { Text = "Nuovo corpo città 😀", Runs = [new InlineSpan("Nuovo corpo città 😀", font)] }, source with { Text = "Secondo paragrafo", Runs = [new InlineSpan("Secondo ", font), new InlineSpan("paragrafo", font)] }] });
    }

    internal static DocumentContent ReadUniformBodyDocument(System.Windows.Documents.FlowDocument flow, DocumentContent original)
    {
        return WpfRichAdapter.Read(flow, original, original.Title, original.Author, null);
    }

    internal static void ExpectUniformBodyRejected(System.Action action)
    {
        try
        {
            action();
        }
        catch (System.IO.InvalidDataException)
        {
            return;
        }

        throw new System.Exception("Corpo uniforme non corrente accettato.");
    }

    /// <summary>
    /// Outcome of one check. Detail and Exception default to null when not supplied.
    /// </summary>
    private sealed record CheckResult(string Name, bool Passed, string? Detail = null, string? Exception = null);

    /// <summary>
    /// Hosts a plain editor in a shown native window so that focus, layout and undo behave as in
    /// real use. Dispose closes the window.
    /// </summary>
    private sealed class LoadedEditorHost : System.IDisposable
    {
        private readonly System.Windows.Window _window;
        public System.Windows.Controls.RichTextBox Editor { get; }

        public LoadedEditorHost(string text)
        {
            Editor = PlainEditor(text);
            // Undo depth is capped at 100 entries.
            Editor.UndoLimit = 100;
            _window = new System.Windows.Window { Content = Editor };
            PlaceOffscreen(_window);
            _window.Show();
            Editor.ApplyTemplate();
            _window.UpdateLayout();
            PumpEvents();
            // A loaded control with no `PresentationSource` is not attached to a native window.
            // The window is closed before throwing so it is not left open.
            if (!Editor.IsLoaded || System.Windows.PresentationSource.FromVisual(Editor) == null)
            {
                _window.Close();
                throw new System.InvalidOperationException("Il controllo WPF non è stato caricato in una finestra nativa reale.");
            }

            // Sets logical focus and then keyboard focus, then pumps again before use.
            Editor.Focus();
            System.Windows.Input.Keyboard.Focus(Editor);
            PumpEvents();
            // Turning undo off clears the undo stack. Turning it back on leaves an empty history,
            // so the setup steps above cannot be undone by the checks.
            Editor.IsUndoEnabled = false;
            Editor.IsUndoEnabled = true;
        }

        public void Dispose()
        {
            _window.Close();
            PumpEvents();
        }
    }
}
