/*
 * Hooks WPF rich text editors so that formatted content moves only between verified simple
 * selections in this process. On copy, RegisterCopy tags the data with a random token and keeps
 * the text and XAML in one static Offer. On paste, TryPreparePaste accepts XAML only when the
 * clipboard still carries that exact token, text and XAML; otherwise it falls back to plain text,
 * asking first when other formats are present. IsSimpleSelection defines what counts as simple and
 * also blocks Cut of anything else. Copies started by drag-and-drop are cancelled.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using InlineSpan = Talbelix.Documenti.Core.InlineSpan;
using ListKind = Talbelix.Documenti.Core.ListKind;
using ParagraphStyle = Talbelix.Documenti.Core.ParagraphStyle;

namespace Talbelix.Documenti.Windows;

/// <summary>Keeps ordinary copies interchangeable while forbidding cut from deleting unsupported structures.</summary>
internal static class WpfClipboardPolicy
{
    /// <summary>
    /// Custom clipboard format name that carries the per-copy token.
    /// </summary>
    private const string MarkerFormat = "Talbelix.Documenti.SimpleClipboard.v1";
    /// <summary>
    /// Text limit of 4 Mi characters; the XAML limit below is 8 MiB of serialized bytes.
    /// </summary>
    private const int MaximumCharacters = 4194304;
    private const long MaximumXamlBytes = 8388608L;
    /// <summary>
    /// Keyed weakly by editor, so registration does not keep a discarded editor alive; the value
    /// only marks presence.
    /// </summary>
    private static readonly ConditionalWeakTable<RichTextBox, object> Installed = [];
    /// <summary>
    /// Shared by all editors and holds only the most recent copy. RegisterCopy clears it first, so
    /// any later copy invalidates an earlier offer even when that later copy fails verification.
    /// </summary>
    private static Offer? _offer;

    /// <summary>Registers one editor once. Repeated XAML installation must not stack multiple prompts or clear the matching token.</summary>
    internal static void Attach(RichTextBox editor, Action<string>? notify = null, Func<string, bool>? confirm = null)
    {
        if (Installed.TryGetValue(editor, out _))
        {
            return;
        }
        Installed.Add(editor, new());
        // The default callbacks show a warning box owned by the editor's window; confirm counts
        // only Yes as consent.
        notify ??= message => Show(editor, message, question: false);
        confirm ??= message => Show(editor, message, question: true);
        // Runs before the editor executes Cut. Marking it handled stops the cut entirely, so
        // nothing is removed from the document. Other commands and simple selections pass through.
        CommandManager.AddPreviewExecutedHandler(editor, (_, args) =>
        {
            if (args.Command != ApplicationCommands.Cut || IsSimpleSelection(editor, out var reason))
            {
                return;
            }
            args.Handled = true;
            notify("Taglia interrotto: la selezione contiene " + reason
                + ". Il trasferimento interno conserva soltanto testo, formati visivi e collegamenti semplici. Usa Copia per una copia testuale esplicitamente confermata; il documento resta intatto.");
        });
        DataObject.AddCopyingHandler(editor, (_, args) =>
        {
            if (args.IsDragDrop)
            {
                args.CancelCommand();
                return;
            }
            try
            {
                // A verified simple copy lets WPF finish its own copy, with the token added to the
                // same data object.
                if (RegisterCopy(editor, args.DataObject))
                {
                    return;
                }
                // For anything else the original copy is cancelled first. A confirmed fallback
                // puts only plain text on the clipboard, with copy: true so the text stays
                // available after the application exits.
                args.CancelCommand();
                if (!confirm("La selezione include oggetti o proprietà che gli appunti semplici non conservano. Copiare soltanto il testo, perdendo nella copia formattazione, oggetti e proprietà strutturali? L’originale resta intatto."))
                {
                    return;
                }
                var text = editor.Selection.Text;
                // An oversized selection throws so the catch below reports it the same way as
                // other failures.
                if (text.Length > MaximumCharacters)
                {
                    throw new InvalidDataException("Selezione troppo grande per gli appunti verificati.");
                }
                Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), copy: true);
                notify("Copiato soltanto il testo, come confermato. Oggetti e proprietà strutturali restano nell’originale.");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any failure except out-of-memory cancels the copy and shows the exception
                // message. Out-of-memory propagates.
                args.CancelCommand();
                notify("Copia interrotta; selezione originale conservata. " + exception.Message);
            }
        });
        // Replaces the pasted data with a single-format object and tells the editor which format
        // to apply. A false result or an exception cancels the paste, leaving the document
        // unchanged.
        DataObject.AddPastingHandler(editor, (_, args) =>
        {
            try
            {
                if (!TryPreparePaste(args.DataObject, confirm, out var accepted, out var format))
                {
                    args.CancelCommand();
                    notify("Incolla annullato. Il documento e la selezione restano invariati.");
                    return;
                }
                args.DataObject = accepted;
                args.FormatToApply = format;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                args.CancelCommand();
                notify("Incolla interrotto senza modificare la selezione. " + exception.Message);
            }
        });
    }

    /// <summary>
    /// Returns true only for a Yes answer. For questions the default button is No, so pressing
    /// Enter declines. Without an owning window the box is shown unowned.
    /// </summary>
    private static bool Show(RichTextBox editor, string message, bool question)
    {
        if (Window.GetWindow(editor) is { } owner)
        {
            return MessageBox.Show(owner, message, "Appunti del documento",
                question ? MessageBoxButton.YesNo : MessageBoxButton.OK,
                MessageBoxImage.Warning, question ? MessageBoxResult.No : MessageBoxResult.OK) == MessageBoxResult.Yes;
        }
        return MessageBox.Show(message, "Appunti del documento",
            question ? MessageBoxButton.YesNo : MessageBoxButton.OK,
            MessageBoxImage.Warning, question ? MessageBoxResult.No : MessageBoxResult.OK) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Clears the previous offer before any check, so a refused copy leaves no stale offer.
    /// Requires a UnicodeText string already in the data. It reuses WPF's XAML if present,
    /// otherwise serializes the selection itself and adds the result. The 32 random bytes become a
    /// 64-character hex token, stored both in the data and in the offer.
    /// </summary>
    internal static bool RegisterCopy(RichTextBox editor, IDataObject data)
    {
        _offer = null;
        if (!IsSimpleSelection(editor, out _))
        {
            return false;
        }
        var text = data.TryGetData<string>(DataFormats.UnicodeText, autoConvert: false, out var unicode) ? unicode : null;
        if (text is null || text.Length > MaximumCharacters)
        {
            return false;
        }
        string xaml;
        if (data.TryGetData<string>(DataFormats.Xaml, autoConvert: false, out var existingXaml) && existingXaml is not null)
        {
            xaml = existingXaml;
        }
        else
        {
            using var stream = new MemoryStream();
            editor.Selection.Save(stream, DataFormats.Xaml);
            // The byte limit is checked before decoding; the decoded string is then held to the
            // character limit below.
            if (stream.Length > MaximumXamlBytes)
            {
                return false;
            }
            stream.Position = 0;
            using var reader = new StreamReader(stream);
            xaml = reader.ReadToEnd();
            // The generated XAML is written back so the clipboard content and the offer compare
            // equal on paste.
            data.SetData(DataFormats.Xaml, xaml, autoConvert: false);
        }
        if (xaml.Length > MaximumCharacters)
        {
            return false;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        data.SetData(MarkerFormat, token, autoConvert: false);
        _offer = new Offer(token, text, xaml);
        return true;
    }

    /// <summary>
    /// Both paths require a UnicodeText string within the character limit. On the verified path the
    /// remembered XAML is returned. On every other path the plain text is returned. Example: a
    /// clipboard offering only UnicodeText and Text pastes its text with no prompt, while one that
    /// also offers RTF asks first.
    /// </summary>
    internal static bool TryPreparePaste(IDataObject data, Func<string, bool> confirm,
        out IDataObject accepted, out string? format)
    {
        accepted = null!;
        format = null;
        var formats = data.GetFormats(autoConvert: false);
        if (!formats.Contains(DataFormats.UnicodeText, StringComparer.Ordinal))
        {
            return false;
        }
        var plain = data.TryGetData<string>(DataFormats.UnicodeText, autoConvert: false, out var unicode)
            ? unicode : null;
        if (plain is null || plain.Length > MaximumCharacters)
        {
            return false;
        }
        // Ordinal equality on token, text and XAML. Data copied elsewhere lacks the remembered
        // token, and any change to the clipboard since the copy alters the text or XAML.
        if (_offer is { } offer
            && formats.Contains(MarkerFormat, StringComparer.Ordinal)
            && data.TryGetData<string>(MarkerFormat, autoConvert: false, out var token) && token == offer.Token
            && plain == offer.Text
            && formats.Contains(DataFormats.Xaml, StringComparer.Ordinal)
            && data.TryGetData<string>(DataFormats.Xaml, autoConvert: false, out var xaml)
            && xaml == offer.Xaml)
        {
            // Builds the result from the offer's XAML, which was just compared equal to the
            // clipboard's.
            accepted = new DataObject(DataFormats.Xaml, offer.Xaml);
            format = DataFormats.Xaml;
            return true;
        }
        // These names count as plain-text formats; any other offered format requires confirmation
        // before only the text is kept.
        if (formats.Any(offered => offered is not ("UnicodeText" or "Text"
            or "System.String" or "OEMText" or "Locale"))
            && !confirm("Questi appunti non corrispondono a una copia semplice verificata di questa sessione. Incollare soltanto il testo, perdendo formattazione, collegamenti, tabelle e oggetti degli appunti? Usa Apri per importare un documento completo."))
        {
            return false;
        }
        accepted = new DataObject(DataFormats.UnicodeText, plain);
        format = DataFormats.UnicodeText;
        return true;
    }

    /// <summary>
    /// Inspects each top-level block that overlaps the selection, and the first problem found sets
    /// reason and returns false. A block is simple only as a Paragraph with no page break, bottom
    /// border or non-normal semantic style. It must also have no foreign Tag, no structural core
    /// paragraph property and only simple inlines inside the selection. Tables and lists fail
    /// immediately because they are not Paragraphs.
    /// </summary>
    internal static bool IsSimpleSelection(RichTextBox editor, out string reason)
    {
        reason = "oggetti o proprietà strutturali";
        // An empty selection is not simple, so Cut is blocked with its own reason and RegisterCopy
        // refuses it.
        if (editor.Selection.IsEmpty)
        {
            reason = "una selezione vuota";
            return false;
        }
        var start = editor.Selection.Start;
        var end = editor.Selection.End;
        // A block counts when it ends after the selection start and starts before the selection
        // end, so a block that only touches an edge is ignored.
        foreach (var block in editor.Document.Blocks.Cast<Block>()
            .Where(item => item.ContentEnd.CompareTo(start) > 0 && item.ContentStart.CompareTo(end) < 0))
        {
            if (block is not Paragraph paragraph)
            {
                reason = "tabelle, elenchi o contenitori strutturali";
                return false;
            }
            if (paragraph.BreakPageBefore || paragraph.BorderThickness.Bottom > 0
                || WpfRichAdapter.ReadSemanticStyle(paragraph) != ParagraphStyle.Normal)
            {
                reason = "titoli semantici, interruzioni di pagina o separatori di paragrafo";
                return false;
            }
            // A Tag of any other type keeps the generic reason set at the top.
            if (paragraph.Tag is not null and not Talbelix.Documenti.Core.Paragraph)
            {
                return false;
            }
            if (paragraph.Tag is Talbelix.Documenti.Core.Paragraph
                {
                    Style: not ParagraphStyle.Normal
                }
                or Talbelix.Documenti.Core.Paragraph { Bookmarks.Count: > 0 }
                or Talbelix.Documenti.Core.Paragraph { SectionPageLayout: not null }
                or Talbelix.Documenti.Core.Paragraph { PageBreakBefore: true }
                or Talbelix.Documenti.Core.Paragraph { HorizontalRule: true }
                or Talbelix.Documenti.Core.Paragraph
                {
                    Formatting.ListKind: not ListKind.None
                }
                or Talbelix.Documenti.Core.Paragraph { Formatting.TabStops.Count: > 0 }
                or Talbelix.Documenti.Core.Paragraph { Formatting.DetailedTabStops.Count: > 0 })
            {
                reason = "titoli semantici, segnalibri, sezioni, interruzioni o altre proprietà di paragrafo";
                return false;
            }
            if (!paragraph.Inlines.Cast<Inline>().All(IsSimpleInline))
            {
                reason = "formule, campi, note, immagini o oggetti incorporati";
                return false;
            }
        }
        return true;

        // Inlines outside the selection are accepted. Inside it, tagged notes, images, formulas,
        // text fields, field bookmarks and Tags of other types are refused. Runs and line breaks
        // pass. A hyperlink passes only with an http, https or mailto absolute target or a
        // relative target starting with '#'. Any Span, hyperlinks included, must contain only
        // simple inlines, checked recursively. Other inline types, such as InlineUIContainer,
        // return false.
        bool IsSimpleInline(Inline inline)
        {
            if (!(inline.ContentEnd.CompareTo(start) > 0 && inline.ContentStart.CompareTo(end) < 0))
            {
                return true;
            }
            if (inline.Tag is InlineSpan span
                && (span.NoteId is not null || span.ImageId is not null || span.Formula is not null
                    || span.TextField is not null || span.FieldBookmark is not null))
            {
                return false;
            }
            if (inline.Tag is not null and not InlineSpan)
            {
                return false;
            }
            if (inline is Run or LineBreak)
            {
                return true;
            }
            if (inline is Hyperlink { NavigateUri: { } uri }
                && !(uri.IsAbsoluteUri
                    ? uri.Scheme is "http" or "https" or "mailto"
                    : uri.OriginalString.StartsWith('#')))
            {
                return false;
            }
            return inline is Span structure
                && structure.Inlines.Cast<Inline>().All(IsSimpleInline);
        }
    }

    /// <summary>
    /// The last verified copy: token, plain text and XAML, compared on paste.
    /// </summary>
    private sealed record Offer(string Token, string Text, string Xaml);
}
