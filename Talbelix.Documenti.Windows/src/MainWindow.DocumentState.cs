/*
 * Holds the per-tab state of the main window: each open document pairs its tab and rich text
 * editor with a file path, dirty and loading flags, metadata, a content model, zoom and an
 * optional braille project, alongside a preferences record for zoom and recent documents.
 */
using System.Windows;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

public partial class MainWindow : Window
{
    private sealed partial record RecentEditorDocument;

    private sealed record EditorPreferences(int Version, int Zoom, IReadOnlyList<RecentEditorDocument> Recent);

    private sealed class OpenDocument
    {
        public required TabItem Tab { get; init; }
        public required RichTextBox Editor { get; init; }
        public string? Path { get; set; }
        public bool Dirty { get; set; }
        public bool Loading { get; set; }
        public string Title { get; set; } = "";
        public string Author { get; set; } = "";
        /// <summary>
        /// Starts as content built from empty strings, so the model is set before any file is
        /// loaded.
        /// </summary>
        public DocumentContent Model { get; set; } = DocumentContent.FromText("", "", "");
        public int Zoom { get; set; } = 100;
        public bool RequireSaveAs { get; set; }
        public string? SuggestedFileName { get; set; }
        public string DisplayName => Path == null ? "Senza nome" : System.IO.Path.GetFileName(Path);
        public string? LabelOverride { get; set; }
        public BrailleWorkProject? ItalbraProject { get; set; }
        /// <summary>
        /// Override wins, then a non-blank Title, then the file name or "Senza nome" when Path is
        /// null; for example Title "  " with Path "C:\a\b.txt" gives "b.txt".
        /// </summary>
        public string Label => LabelOverride ?? (string.IsNullOrWhiteSpace(Title) ? DisplayName : Title);
    }
}
