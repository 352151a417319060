/*
 * Tracks, per flow document, where paragraphs flagged to start a Braille volume begin, and stops
 * edits that would merge or shift those starts. Remember is called while the document is built and
 * adds one entry per flagged paragraph, in call order. Validate later checks the caller's list of
 * break paragraphs against those entries and throws on any mismatch. Attach hooks the editor's
 * preview command and text-input events, using Crosses to cancel deletes, cuts, pastes, breaks and
 * typing whose range spans a remembered start, and reports the message through notify.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Core = Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;

internal static class WpfVolumeBoundaries
{
	private static readonly ConditionalWeakTable<FlowDocument, List<Boundary>> Boundaries = new();
	private const string EditMessage = "La selezione attraversa un inizio di volume Braille. Modifica separatamente i due volumi.";

	internal static void Remember(FlowDocument flow, Paragraph? previous, Paragraph current, Core.Paragraph source)
	{
		if (!source.BrailleVolumeBreakBefore)
			return;
		// The pointers keep their direction, so the left one stays at the end of the previous
		// paragraph and the right one at the start of the flagged one; left is null when there is
		// no previous paragraph.
		var left = previous?.ContentEnd.GetPositionAtOffset(0, LogicalDirection.Backward);
		var right = current.ContentStart.GetPositionAtOffset(0, LogicalDirection.Forward);
		Boundaries.GetOrCreateValue(flow).Add(new(left, right, source));
	}

	internal static void Validate(FlowDocument flow, IReadOnlyList<Paragraph> observed)
	{
		if (!Boundaries.TryGetValue(flow, out var remembered))
			return;
		if (observed.Count != remembered.Count)
			throw new InvalidDataException("La modifica ha alterato un inizio di volume Braille. Usa Annulla per ripristinarlo prima di salvare o preparare i volumi.");
		for (int i = 0; i < remembered.Count; i++)
		{
			var expected = remembered[i];
			var actual = observed[i];
			// The break must still be set, still tagged with its source paragraph, and hold the
			// right pointer; if the left pointer's paragraph is gone or is this one, the two
			// paragraphs were merged.
			if (!actual.BreakPageBefore || actual.Tag != expected.Source || actual != expected.Right.Paragraph || expected.Left is { Paragraph: var previous } && (previous == null || previous == actual))
				throw new InvalidDataException("La modifica ha alterato un inizio di volume Braille. Usa Annulla per ripristinarlo prima di salvare o preparare i volumi.");
		}
	}

	/// <summary>
	/// Turning off a page break that opens a volume is refused.
	/// </summary>
	internal static void RequireToggleAllowed(IEnumerable<Paragraph> paragraphs)
	{
		if (paragraphs.Any(p => p.BreakPageBefore && p.Tag is Core.Paragraph { BrailleVolumeBreakBefore: true }))
			throw new InvalidOperationException("Il salto selezionato apre un volume Braille. Mantienilo per conservare la divisione del manoscritto.");
	}

	internal static bool Crosses(FlowDocument flow, TextPointer start, TextPointer end)
	{
		// An empty or reversed range never crosses.
		if (start.CompareTo(end) >= 0 || !Boundaries.TryGetValue(flow, out var remembered))
			return false;
		foreach (var boundary in remembered)
		{
			var right = boundary.Right.Paragraph;
			// For example, Delete at the end of the previous paragraph moves end to the flagged
			// paragraph's content start, so it crosses; a range starting inside that paragraph
			// does not.
			if (right != null && start.Paragraph != right && start.CompareTo(right.ElementStart) <= 0 && end.CompareTo(right.ContentStart) >= 0)
				return true;
		}
		return false;
	}

	internal static void Attach(RichTextBox editor, Action<string> notify)
	{
		CommandManager.AddPreviewExecutedHandler(editor, (_, args) =>
		{
			if (!Boundaries.TryGetValue(editor.Document, out var _))
				return;
			var command = args.Command;
			var backward = command == EditingCommands.Backspace || command == EditingCommands.DeletePreviousWord;
			var forward = command == EditingCommands.Delete || command == EditingCommands.DeleteNextWord || command == ApplicationCommands.Delete;
			var broad = command == ApplicationCommands.Cut || command == ApplicationCommands.Paste || command == EditingCommands.EnterParagraphBreak || command == EditingCommands.EnterLineBreak;
			if (!backward && !forward && !broad)
				return;
			var start = editor.Selection.Start;
			var end = editor.Selection.End;
			// A caret is widened by one insertion position in the deletion direction, keeping the
			// pointer at the document's edge.
			if (editor.Selection.IsEmpty)
			{
				if (backward)
					start = start.GetNextInsertionPosition(LogicalDirection.Backward) ?? start;
				else if (forward)
					end = end.GetNextInsertionPosition(LogicalDirection.Forward) ?? end;
			}
			if (!Crosses(editor.Document, start, end))
				return;
			// Marking the command handled keeps it from running.
			args.Handled = true;
			notify(EditMessage);
		});
		// Typed text replaces the selection, so only a non-empty selection over a boundary is
		// blocked.
		editor.PreviewTextInput += (_, args) =>
		{
			if (!Crosses(editor.Document, editor.Selection.Start, editor.Selection.End))
				return;
			args.Handled = true;
			notify(EditMessage);
		};
	}

	private sealed record Boundary(TextPointer? Left, TextPointer Right, Core.Paragraph Source);
}
