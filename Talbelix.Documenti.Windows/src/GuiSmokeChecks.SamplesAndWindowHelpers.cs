/*
 * Supplies the shared fixtures and WPF helpers that the GUI smoke checks build on. Sample
 * documents are built in memory as immutable records, and variants are derived from SampleDocument
 * with `with` copies, so the base sample is never changed. Binary inputs come from files under the
 * application folder or are assembled byte by byte. The window helpers let checks run on the
 * dispatcher thread without a visible window: they keep the dispatcher pumping while work
 * completes, walk logical trees and report editor state.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Talbelix.Documenti.Core;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static byte[] RasterEncodedFixture(bool jpeg)
    {
        // The file is resolved under the application base directory, so the samples folder must be
        // deployed next to the binaries; a missing file makes ReadAllBytes throw.
        string fixture = Path.Combine(AppContext.BaseDirectory, "samples", "raster-punti", "ingressi",
            jpeg ? "Campione.jpg" : "Campione.png");
        return File.ReadAllBytes(fixture);
    }

    /// <summary>
    /// Returns a new array with an Exif segment carrying the given orientation inserted right after
    /// the first two bytes of the input; the input array is left unchanged.
    /// </summary>
    private static byte[] RasterJpegOrientation(byte[] jpeg, int orientation)
    {
        byte[] tiff =
        [
            0x49, 0x49, 0x2A, 0x00,
            0x08, 0x00, 0x00, 0x00,
            0x01, 0x00,
            0x12, 0x01, 0x03, 0x00, 0x01, 0x00,
            0x00, 0x00, (byte)orientation, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        ];
        var exif = "Exif\0\0"u8.ToArray().Concat(tiff).ToArray();
        // The length field counts its own two bytes: the TIFF block is 26 bytes and the Exif
        // prefix is 6, so the payload is 32 and segmentLength is 34, written big-endian as 0x00,
        // 0x22.
        int segmentLength = exif.Length + 2;
        return jpeg[..2].Concat<byte>([0xFF, 0xE1, (byte)(segmentLength >> 8), (byte)segmentLength])
            .Concat(exif)
            .Concat(jpeg[2..])
            .ToArray();
    }

    private static void WaitForRaster(Task task)
    {
        if (!task.IsCompleted)
        {
            // A nested dispatcher frame keeps the UI thread processing messages, so a task that
            // continues on this dispatcher can finish instead of deadlocking a blocking wait.
            var frame = new DispatcherFrame();
            var watch = Stopwatch.StartNew();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            timer.Tick += (_, _) =>
            {
                // The timer polls every 10 ms and ends the frame on completion or after 20
                // seconds, whichever comes first.
                if (task.IsCompleted || watch.Elapsed.TotalSeconds > 20)
                {
                    frame.Continue = false;
                }
            };
            timer.Start();
            // The finally stops the timer even if pumping throws, so no timer keeps ticking on the
            // dispatcher afterwards.
            try { Dispatcher.PushFrame(frame); }
            finally { timer.Stop(); }
        }
        if (!task.IsCompleted) throw new TimeoutException("Preparazione raster oltre venti secondi.");
        // GetResult rethrows the task's own exception rather than an AggregateException, and it
        // returns at once because the task is already complete here.
        task.GetAwaiter().GetResult();
    }

    private static byte[] FormattedEbiblosFixture(bool withLayout = false)
    {
        using var stream = new MemoryStream();
        // leaveOpen is true, so disposing the writer leaves the stream open; the stream's own
        // using releases it.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        // Text writes raw ASCII bytes with no length prefix, unlike the blobs below, which
        // Write(int) precedes with a 4-byte little-endian length.
        void Text(string text) => writer.Write(Encoding.ASCII.GetBytes(text));
        byte[] schema = Encoding.UTF8.GetBytes("<Biblos/>");
        writer.Write("EBIBLOS3\r\n"u8);
        writer.Write(schema.Length);
        writer.Write(schema);
        Text("-8 1 3 2\r\n-9 2 0 0 2 0 1\r\nSynthetic fonts\r\n");
        byte[] props = Convert.FromHexString(
            "0e01055374796c650b066673426f6c640866734974616c69630b6673556e6465726c696e65000a53697a65446f75626c65041b00000005436f6c6f7204123456000000");
        writer.Write(props.Length);
        writer.Write(props);
        Text("-9 2 0 0 2 0 2\r\nSynthetic paragraphs\r\n");
        // withLayout only chooses a longer property blob for the single paragraph; the text and
        // the header lines stay the same.
        byte[] paragraph = Convert.FromHexString(withLayout
            ? "0e0109416c69676e6d656e74070972766143656e7465720a4c656674496e64656e7404600000000b4669727374496e64656e7404e8ffffff0b53706163654265666f726504080000000a5370616365416674657204100000000000"
            : "0e0109416c69676e6d656e74070972766143656e7465720000");
        writer.Write(paragraph.Length);
        writer.Write(paragraph);
        Text("0 1 0 8 0 0\r\n");
        // The body text is UTF-16 little-endian and ends with U+2029, the Unicode paragraph
        // separator.
        writer.Write(Encoding.Unicode.GetBytes("Copia formattata\u2029"));
        writer.Flush();
        return stream.ToArray();
    }

    private static RichTextBox PlainEditor(string text)
    {
        // Undo is turned off while the initial document is assigned and then turned back on, so
        // the starting text is not an undoable step and CanUndo starts false.
        var editor = new RichTextBox { IsDocumentEnabled = false, IsUndoEnabled = false };
        editor.Document = new FlowDocument(new System.Windows.Documents.Paragraph(new Run(text)));
        editor.IsUndoEnabled = true;
        return editor;
    }

    /// <summary>
    /// Builds a one-line snapshot for failure messages; the last field shows whether the editor is
    /// connected to a presentation source, meaning it sits in a shown window.
    /// </summary>
    private static string EditorState(RichTextBox editor) =>
        $"IsLoaded={editor.IsLoaded}; IsInitialized={editor.IsInitialized}; IsUndoEnabled={editor.IsUndoEnabled}; UndoLimit={editor.UndoLimit}; IsEnabled={editor.IsEnabled}; IsReadOnly={editor.IsReadOnly}; CanUndo={editor.CanUndo}; CanRedo={editor.CanRedo}; PresentationSource={PresentationSource.FromVisual(editor) is not null}.";

    /// <summary>
    /// Walks the logical tree depth-first in pre-order and includes the root itself, unlike
    /// Descendants below; OfType skips non-element children such as plain strings.
    /// </summary>
    private static IEnumerable<DependencyObject> HandoffDescendants(DependencyObject item)
    {
        yield return item;
        foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>())
            foreach (var descendant in HandoffDescendants(child)) yield return descendant;
    }

    /// <summary>
    /// A synchronous Invoke at ApplicationIdle returns only after the dispatcher has handled the
    /// work queued at higher priorities.
    /// </summary>
    private static void PumpEvents() =>
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

    private static void PlaceOffscreen(Window window)
    {
        // Both dialogs are marked first, so closing them during a check does not stop on a prompt.
        if (window is AdvancedBrailleDialog braille) braille.SkipClosePromptForChecks = true;
        if (window is TactileSceneDialog scene) scene.SkipClosePromptForChecks = true;
        // Presentiamo una vera finestra WPF, non mai mostrata all'utente, per
        // verificare anche stringhe/stato nativi e contratti Automation reali.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -32000;
        window.Top = -32000;
        window.Width = 700;
        window.Height = 500;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.Opacity = 0;
    }

    private static string Text(RichTextBox editor) => new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text;

    /// <summary>
    /// Same pre-order walk as HandoffDescendants but without the starting element.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject value)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(value).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    private static DocumentContent SampleForBrailleCopy()
    {
        var baseSample = SampleDocument();
        string docx = Path.Combine(AppContext.BaseDirectory, "samples", "matematica-docx", "Scheda-matematica.docx");
        // Single throws unless the first paragraph of the DOCX sample has exactly one run with a
        // formula.
        var formula = DocumentFormats.Load(docx).Document.Paragraphs[0].EffectiveRuns.Single(r => r.Formula is not null);
        // ToArray copies the array, so replacing the third paragraph does not alter baseSample;
        // the base must keep at least three paragraphs.
        Paragraph[] paragraphs = baseSample.Paragraphs.ToArray();
        // The paragraph text is the concatenation of its run texts, which keeps Text and Runs
        // consistent.
        paragraphs[2] = new Paragraph("Città e Unicode: è. " + formula.Text)
        {
            Runs = [new InlineSpan("Città e Unicode: è. ", null, null, null), formula]
        };
        // The base sample has exactly one table and one note, so Single succeeds; the rebuilt
        // table keeps only the first row, holding the augmented first cell.
        var table = baseSample.Tables.Single();
        var cell = table.Rows[0].Cells[0];
        var cellWithFormula = cell with
        {
            Paragraphs = cell.Paragraphs.Append(new Paragraph(formula.Text)
            {
                Runs = [formula]
            }).ToArray()
        };
        var note = baseSample.Notes.Single();
        return baseSample with
        {
            Paragraphs = paragraphs,
            Tables = [table with
            {
                Rows = [new DocumentTableRow([cellWithFormula])]
            }],
            Notes = [note with
            {
                Paragraphs = note.Paragraphs.Append(new Paragraph(formula.Text)
                {
                    Runs = [formula]
                }).ToArray()
            }]
        };
    }

    private static DocumentContent SampleWithHiddenMedia()
    {
        // Replaces the notes and adds images that are referenced only from inside notes or not at
        // all, reusing the PNG bytes of the first sample image.
        var document = SampleDocument();
        byte[] png = document.Images[0].Data;
        return document with
        {
            Notes =
            [
                new DocumentNote("nota-1", [
                    new Paragraph("Testo della nota.")
                    {
                        Runs = [new InlineSpan("Testo della nota.", null, null, null),
                            new InlineSpan("", null, null, "immagine-nota")]
                    }]),
                new DocumentNote("nota-orfana", [
                    new Paragraph("Nota preesistente senza rinvio.")
                    {
                        Runs = [new InlineSpan("Nota preesistente senza rinvio.", null, null, null),
                            new InlineSpan("", null, null, "immagine-nota-orfana")]
                    }])
            ],
            Images =
            [
                .. document.Images,
                new DocumentImage("immagine-nota", "image/png", png, "Immagine nella nota", 10, 10, -1),
                new DocumentImage("immagine-nota-orfana", "image/png", png,
                    "Immagine nella nota orfana", 10, 10, -1),
                new DocumentImage("immagine-orfana", "image/png", png,
                    "Allegato orfano preesistente", 10, 10, -1)
            ]
        };
    }

    private static DocumentContent SampleDocument()
    {
        byte[] png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");
        var runs = new[]
        {
            new InlineSpan("Grassetto ", new InlineFormatting(Bold: true, FontSize: 16, Color: "#123456"), null, null),
            new InlineSpan("collegamento ", new InlineFormatting(Underline: true),
                null, null, "https://example.invalid/prova"),
            new InlineSpan("[1]", null, "nota-1"),
            new InlineSpan("", null, null, "immagine-inline")
        };
        return new DocumentContent(
            "Documento di prova", "Talbelix",
            [
                new Paragraph("Titolo", ParagraphStyle.Heading1),
                new Paragraph(string.Concat(runs.Select(s => s.Text)), ParagraphStyle.Body)
                {
                    Runs = runs,
                    Bookmarks = ["inizio-prova"]
                },
                new Paragraph("Città e Unicode: α è.")
            ])
        {
            // The ids set in the runs (nota-1, immagine-inline) must match the note and image ids
            // declared below.
            Metadata = new DocumentMetadata("it", "Collaudo"),
            Notes =
            [
                new DocumentNote("nota-1", [new Paragraph("Testo della nota.")])
            ],
            Tables =
            [
                new DocumentTable("tabella-1", 1, [
                    new DocumentTableRow([new DocumentTableCell([new Paragraph("Cella di prova")], 2)])
                ], "Tabella di prova", true)
            ],
            Images =
            [
                new DocumentImage("immagine-inline", "image/png", png, "Punto rosso di prova", 10, 10, -1),
                new DocumentImage("immagine-blocco", "image/png", png, "Secondo punto rosso", 10, 10, 3)
            ]
        };
    }
}
