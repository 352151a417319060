/*
 * Registers GUI smoke tests for the analytical index and for appearance handling by passing a name
 * and a body to the caller's test callback. Each body throws, directly or through Check, when an
 * expectation fails. The tests build real WPF windows and dialogs, mostly via PlaceOffscreen, and
 * call PumpEvents so the dispatcher settles layout and theme changes before controls are looked up
 * by automation name, button content or FindName. AppearanceManager.Current is global state shared
 * by the tests, so any test that applies a theme saves it first and reapplies it in finally.
 * RunAppearanceChecks also writes PNG theme previews next to outputPath.
 */
using System;
using System.Linq;
using Talbelix.Documenti.Core;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;
using System.Collections.Immutable;
using System.Windows.Controls;
using System.IO.Compression;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Automation.Peers;
using System.Windows.Automation;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Registers four analytical-index tests that cover dialog input capture, occurrence pagination
    /// across pages and runs, per-term page lists, and opening the index as a separate copy.
    /// </summary>
    private static void RunAnalyticalIndexChecks(Action<string, Action> test)
    {
        test("Indice analitico WPF: termini multilinea e opzioni con etichette accessibili", () =>
        {
            var dialog = new DocumentAnalyticalIndexDialog(false);
            // The controls are collected once, before any edits, and that same array serves both
            // the text box lookup and the later checkbox lookup.
            var controls = Descendants(dialog).ToArray();
            var termBox = controls.OfType<TextBox>().Single(candidate => AutomationProperties.GetName(candidate)
                == "Termini o frasi dell'indice analitico, uno per riga");
            // The input mixes CRLF, a blank line, padding spaces and a trailing newline. The
            // expected capture of exactly ["cane", "città"] means blank lines are dropped and each
            // entry is trimmed.
            termBox.Text = "cane\r\n\r\n città \r\n";
            var terms = dialog.CaptureTerms();
            var options = dialog.CaptureOptions();
            // Besides the terms, this checks the defaults: WholeWords and IgnoreCase must both
            // start as true.
            if (!terms.AsSpan().SequenceEqual(["cane", "città"]) || !options.WholeWords || !options.IgnoreCase)
            { throw new Exception("Termini o opzioni predefinite non conservati."); }
            // Ticking the case-sensitive box must turn IgnoreCase off, so CaptureOptions is read
            // again to see the live state.
            controls.OfType<CheckBox>().Single(candidate => AutomationProperties.GetName(candidate)
                == "Distingui maiuscole e minuscole nell'indice analitico").IsChecked = true;
            if (dialog.CaptureOptions().IgnoreCase) { throw new Exception("Scelta delle maiuscole ignorata."); }
            dialog.Close();
        });
        test("Indice analitico WPF: singola occorrenza in paragrafo multipagina e tra run collegati", () =>
        {
            // "testo normale " is 14 characters, so 800 copies give 11200 characters. That is long
            // enough for one paragraph to run over several pages.
            var longText = string.Concat(Enumerable.Repeat("testo normale ", 800));
            // The paragraph text ends in "bersaglio", but its runs split the word into "bersa"
            // (bold, with a link) and "glio" (different formatting). A match therefore has to
            // cross a run boundary.
            var document = new DocumentContent("Opera", string.Empty, [new Paragraph(longText + "bersaglio", ParagraphStyle.Normal)
            { Runs = [new(longText), new("bersa", new(Bold: true), null, null, "https://example.invalid/"), new("glio", new(false, true))] }]);
            // A JSON snapshot taken before Find and pagination lets the check below prove that
            // neither call mutates the document.
            var json = JsonSerializer.Serialize(document);
            var plan = DocumentAnalyticalIndex.Find(document, ["bersaglio"]);
            var indexPages = MainWindow.CaptureAnalyticalIndexPagination(document, plan);
            var contentsPages = MainWindow.CaptureContentsPagination(document);
            // The occurrence must land on a later page than the one where the paragraph starts,
            // not on that start page. Its UTF-16 index must be exactly 11200, just after longText,
            // and the serialized document must be unchanged.
            if (indexPages.PageCount < 2 || indexPages.OccurrencePages.Single().PageNumber
                <= contentsPages.ParagraphPages.Single().PageNumber
                || plan.Occurrences.Single().Utf16Index != longText.Length
                || JsonSerializer.Serialize(document) != json)
            { throw new Exception("Occorrenza assegnata alla pagina iniziale del paragrafo o posizione traRun errata."); }
        });
        test("Indice analitico WPF: stesse posizioni fra termini e nuove pagine esplicite", () =>
        {
            // The second paragraph is forced onto a new page, so the single occurrence of "cane"
            // there must be on page 2.
            var document = new DocumentContent("Opera", string.Empty,
            [
                new("cane nero", ParagraphStyle.Normal),
                new("cane", ParagraphStyle.Normal) { PageBreakBefore = true },
            ]);
            // The overlapping terms both match at the start of the first paragraph. Each term must
            // still get its own occurrence.
            var plan = DocumentAnalyticalIndex.Find(document, ["cane", "cane nero"]);
            var pagination = MainWindow.CaptureAnalyticalIndexPagination(document, plan);
            var preview = DocumentAnalyticalIndex.Preview(document, plan, pagination);
            var cane = preview.Entries.Single(entry => entry.Term == "cane");
            var caneNero = preview.Entries.Single(entry => entry.Term == "cane nero");
            // Expected result: "cane" is listed on pages 1 and 2, and "cane nero" only on page 1.
            if (!cane.Pages.SequenceEqual([1, 2]) || !caneNero.Pages.SequenceEqual([1]))
            { throw new Exception("Pagine delle singole occorrenze non corrette."); }
        });
        test("Indice analitico WPF: nuova copia, salvataggio separato e sorgente conservati", () =>
        {
            var window = new MainWindow();
            try
            {
                window.Show();
                var source = DocumentContent.FromText("cane e corpo originale");
                window.EditorForSmokeTest.Document = WpfRichAdapter.Create(source);
                PumpEvents();
                // The original editor is kept by reference to prove that opening the copy replaces
                // it and leaves its content intact.
                var original = window.EditorForSmokeTest;
                var plan = DocumentAnalyticalIndex.Find(source, ["cane"]);
                var pagination = MainWindow.CaptureAnalyticalIndexPagination(source, plan);
                var preview = DocumentAnalyticalIndex.Preview(
                    source, plan, pagination);
                window.OpenAnalyticalIndexCopy(source, preview);
                PumpEvents();
                // Passing requires four things: a new editor object, the original editor still
                // holding the source text, a recovery state for the separate file name, and
                // keyboard focus in the new editor.
                if (ReferenceEquals(original, window.EditorForSmokeTest)
                    || !new System.Windows.Documents.TextRange(original.Document.ContentStart, original.Document.ContentEnd)
                        .Text.Contains("corpo originale")
                    || !window.RecoveryCopyStateForSmokeTest("indice-analitico.tadoc")
                    || !window.EditorForSmokeTest.IsKeyboardFocusWithin)
                { throw new Exception("Originale, salvataggio separato o focus non conservati."); }
            }
            finally { window.CloseWithoutSavingForSmokeTest(); PumpEvents(); }
        });
    }

    /// <summary>
    /// Registers the appearance, layout, accessibility and reading-view tests. outputPath is used
    /// only to pick the directory for the preview PNGs.
    /// </summary>
    private static void RunAppearanceChecks(Action<string, Action> test, string outputPath)
    {
        test("Aspetto: valori invalidi rifiutati prima di applicare il tema", () =>
        {
            var current = AppearanceManager.Current;
            // Each case changes one argument of a valid (1, "System", 16) preference: the first
            // value, an unknown theme name, a size of 100, or a null theme.
            foreach (var invalid in new[]
            {
                new AppearancePreferences(2, "System", 16),
                new AppearancePreferences(1, "unknown", 16),
                new AppearancePreferences(1, "System", 100),
                new AppearancePreferences(1, null!, 16)
            })
            {
                // Apply must throw InvalidDataException. If it returns, the
                // InvalidOperationException raised here is not caught, so the test fails. Any
                // other exception type also propagates.
                try { AppearanceManager.Apply(invalid); throw new InvalidOperationException("Preferenza non valida accettata."); }
                catch (InvalidDataException) { }
                // The rejected preference must leave Current equal to the value captured before
                // the loop.
                Check(AppearanceManager.Current == current, "Preferenza corrente alterata da input invalido.");
            }
        });
        test("Fluent: chiaro e scuro cambiano realmente i colori della finestra", () =>
        {
            var original = AppearanceManager.Current;
            var window = new MainWindow();
            try
            {
                PlaceOffscreen(window); window.Show();
                PumpEvents();
                AppearanceManager.Apply(new AppearancePreferences(1, "Light", 16));
                PumpEvents();
                // The cast assumes the theme sets a SolidColorBrush. Any other brush type throws
                // InvalidCastException and fails the test.
                var light = ((SolidColorBrush)window.Background).Color;
                AppearanceManager.Apply(new AppearancePreferences(1, "Dark", 16));
                PumpEvents();
                var dark = ((SolidColorBrush)window.Background).Color;
                // The red channel serves as a brightness probe: above 200 for light and below 80
                // for dark.
                Check(light.R > 200 && dark.R < 80, $"Colori Fluent non applicati: {light} / {dark}.");
                // This runs after the dark theme is applied, so the foreground must have turned
                // light.
                Check(((SolidColorBrush)window.Foreground).Color.R > 200, "Testo della finestra non chiaro nel tema scuro.");
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                AppearanceManager.Apply(original);
            }
        });
        test("Leggibilità: testo dei controlli ingrandito senza modificare il documento", () =>
        {
            var original = AppearanceManager.Current;
            var window = new MainWindow();
            try
            {
                PlaceOffscreen(window); window.Show();
                PumpEvents();
                var editor = window.EditorForSmokeTest;
                var document = SampleDocument();
                editor.Document = WpfRichAdapter.Create(document);
                // The editor content is read back through WpfRichAdapter and serialized, so a
                // change of control text size can be shown not to touch document formatting.
                var before = JsonSerializer.Serialize(WpfRichAdapter.Read(editor.Document, document, document.Title, document.Author, null));
                AppearanceManager.Apply(new AppearancePreferences(1, "Dark", 28));
                PumpEvents();
                var command = Descendants(window).OfType<Button>().First(button =>
                    button.Content?.ToString() == "Cerca un comando");
                // Both the command button and the window must report size 28, which shows the size
                // reaches the controls and not just the root.
                Check(command.FontSize == 28 && window.FontSize == 28,
                    "Dimensione dei controlli non applicata.");
                var after = JsonSerializer.Serialize(WpfRichAdapter.Read(
                    editor.Document, document, document.Title, document.Author, null));
                Check(before == after, "Il cambio di aspetto ha modificato la formattazione del documento.");
                // The page keeps the Windows working colours, either as the same system brush
                // object or as a brush with the same colour.
                Check(ReferenceEquals(editor.Background, SystemColors.WindowBrush)
                    || ((SolidColorBrush)editor.Background).Color == SystemColors.WindowColor,
                    "La pagina non mantiene i colori di lavoro Windows.");
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                AppearanceManager.Apply(original);
            }
        });
        test("Layout: finestra minima e caratteri grandi conservano uno spazio di scrittura", () =>
        {
            var original = AppearanceManager.Current;
            var window = new MainWindow();
            try
            {
                // The theme is applied before Show at 680×480, so the first layout is already in
                // compact mode with large text.
                AppearanceManager.Apply(new AppearancePreferences(1, "Dark", 28));
                PlaceOffscreen(window);
                window.Width = 680;
                window.Height = 480;
                window.Show();
                PumpEvents();
                // UpdateLayout forces measure and arrange so that ActualHeight and RenderSize are
                // valid for the checks below.
                window.UpdateLayout();
                Check(((Border)window.FindName("ActionsPanel")).Visibility == Visibility.Collapsed,
                    "Azioni rapide non raccolte nella finestra compatta.");
                Check(((TextBlock)window.FindName("AppHeading")).Visibility == Visibility.Collapsed,
                    "L'intestazione ridondante occupa lo spazio dell'editor nella finestra compatta.");
                Check(Descendants(window).OfType<Button>().Any(button =>
                    button.Content?.ToString() == "Cerca un comando" && button.IsVisible && button.IsEnabled),
                    "La ricerca comandi non resta disponibile nella finestra compatta.");
                var search = (Button)window.FindName("CommandSearchButton");
                Check(search.FontSize == 28 && search.MinHeight >= 44,
                    "La modalità compatta riduce il carattere o l'altezza minima del comando.");
                var editor = window.EditorForSmokeTest;
                // The editor bounds are moved into window coordinates and clipped to the window
                // rectangle, so only the visible part counts. The failure message adds diagnostic
                // sizes.
                var writingSpace = Rect.Intersect(editor.TransformToAncestor(window)
                    .TransformBounds(new Rect(editor.RenderSize)), new Rect(window.RenderSize));
                Check(writingSpace.Height >= 80,
                    $"Spazio di scrittura insufficiente: {writingSpace.Height}; layout="
                    + $"{editor.ActualHeight}; scala={editor.LayoutTransform.Value.M22}; menu="
                    + $"{((Menu)window.FindName("MainMenu")).ActualHeight}");
                // Every top-level menu item must have a width, and its right edge must fall within
                // the window. The extra 1 allows for rounding.
                foreach (MenuItem item in ((Menu)window.FindName("MainMenu")).Items)
                { Check(item.ActualWidth > 0 && item.TranslatePoint(new System.Windows.Point(
                    item.ActualWidth, 0), window).X <= window.ActualWidth + 1,
                    "Un menu principale esce dalla finestra."); }
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                AppearanceManager.Apply(original);
            }
        });
        test("Controlli nativi: ruoli UIA e focus visivo conservati", () =>
        {
            var window = new MainWindow();
            try
            {
                PlaceOffscreen(window);
                window.Height = 780;
                window.Show();
                PumpEvents();
                var command = Descendants(window).OfType<Button>().First(button =>
                    button.Content?.ToString() == "Cerca un comando");
                // The UI Automation peer must report the Button control type and the visible label
                // as its name.
                var peer = UIElementAutomationPeer.CreatePeerForElement(command);
                Check(peer is not null && peer.GetAutomationControlType() == AutomationControlType.Button
                    && peer.GetName() == "Cerca un comando", "Ruolo o nome del pulsante non esposti da UIA.");
                Check(command.FocusVisualStyle is not null && command.FocusVisualStyle.Setters.Count > 0,
                    "Indicatore di focus assente.");
                Check(window.EditorForSmokeTest.IsKeyboardFocusWithin, "Il documento non riceve il focus iniziale.");
            }
            finally { window.CloseWithoutSavingForSmokeTest(); }
        });
        test("Aspetto: finestra con etichette accessibili e contenuto scorrevole", () =>
        {
            var dialog = new AppearanceDialog();
            try
            {
                PlaceOffscreen(dialog);
                dialog.Show();
                PumpEvents();
                var controls = Descendants(dialog);
                var combos = controls.OfType<ComboBox>().ToArray();
                // The dialog must have exactly two combo boxes, and each must have a non-blank
                // automation name. combos[0] is the first in visual-tree order.
                Check(combos.Length == 2 && combos.All(
                    c => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(c))), "Nomi accessibili mancanti.");
                Check(controls.OfType<ScrollViewer>().Any(), "Contenuto non scorrevole.");
                Check(combos[0].IsKeyboardFocusWithin, "La scelta del tema non riceve il focus.");
            }
            finally { dialog.Close(); }
        });
        test("Temi: anteprime WPF reali chiaro e scuro salvate", () =>
        {
            var original = AppearanceManager.Current;
            var window = new MainWindow();
            try
            {
                PlaceOffscreen(window);
                // Opacity is set to 1 so the captured bitmap holds opaque window pixels for the
                // alpha check below.
                window.Opacity = 1;
                window.Width = 1100;
                window.Height = 780;
                window.Show();
                PumpEvents();
                window.EditorForSmokeTest.AppendText(
                    "Syvolor\n\nUn ambiente per leggere, preparare e scrivere.\n\n" +
                    "Città, scuola e accessibilità.\nUsa Ctrl+Q per trovare un comando.");
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    AppearanceManager.Apply(new AppearancePreferences(1, theme, 20));
                    PumpEvents();
                    window.UpdateLayout();
                    // The window is drawn through a VisualBrush into a rectangle at the origin at
                    // 96 DPI, so the image covers exactly ActualWidth×ActualHeight.
                    var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
                        96, 96, PixelFormats.Pbgra32);
                    var drawing = new DrawingVisual();
                    using (var context = drawing.RenderOpen())
                    { context.DrawRectangle(new VisualBrush(window), null, new Rect(0, 0, window.ActualWidth, window.ActualHeight)); }
                    bitmap.Render(drawing);
                    // Pbgra32 uses 4 bytes per pixel, so the stride is width×4. A 1100×780 window
                    // needs 3,432,000 bytes.
                    var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
                    bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
                    // In BGRA order every fourth byte (index % 4 == 3) is alpha. At least one
                    // non-zero alpha means something was rendered.
                    Check(pixels.Where((_, index) => index % 4 == 3).Any(a => a > 0),
                        "Anteprima vuota o trasparente.");
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // This writes "alpha44-light.png" and "alpha44-dark.png" beside outputPath.
                    // The using declaration disposes the stream at the end of each loop iteration.
                    using var output = File.Create(
                        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!,
                            "alpha44-" + theme.ToLowerInvariant() + ".png"));
                    encoder.Save(output);
                }
            }
            finally
            {
                window.CloseWithoutSavingForSmokeTest();
                AppearanceManager.Apply(original);
            }
        });
        test("Lettura: testo scuro o chiaro, note e oggetti descritti senza riscrivere il documento", () =>
        {
            var original = AppearanceManager.Current;
            var document = SampleDocument();
            var before = System.Text.Json.JsonSerializer.Serialize(document);
            // The dark theme is applied before the dialog is constructed, so the dialog starts in
            // dark mode.
            AppearanceManager.Apply(new AppearancePreferences(1, "Dark", 16));
            var dialog = new ReadingViewDialog(document);
            try
            {
                PlaceOffscreen(dialog); dialog.Show();
                PumpEvents();
                Check(dialog.Reader.IsReadOnly && dialog.Reader.Text.Contains("Testo della nota.")
                    && dialog.Reader.Text.Contains("Cella di prova"), "Note o tabelle mancanti nella vista testuale.");
                Check(dialog.Reader.FontSize >= 24, "Testo di lettura troppo piccolo.");
                // The reader background is composited over the dialog background, because the
                // reader brush alone may not show the colour actually seen.
                var darkBackground = CompositeOver(((SolidColorBrush)dialog.Reader.Background).Color, ((SolidColorBrush)dialog.Background).Color);
                Check(darkBackground.R < 100 && ((SolidColorBrush)dialog.Reader.Foreground).Color.R > 180,
                    "La vista di lettura non segue il tema scuro.");
                Check(System.Text.Json.JsonSerializer.Serialize(document) == before, "Il documento sorgente è stato riscritto.");
                // Switching to light while the dialog is open checks that the reading view follows
                // live theme changes.
                AppearanceManager.Apply(new AppearancePreferences(1, "Light", 16));
                PumpEvents();
                var lightBackground = CompositeOver(((SolidColorBrush)dialog.Reader.Background).Color, ((SolidColorBrush)dialog.Background).Color);
                Check(lightBackground.R > 200 && ((SolidColorBrush)dialog.Reader.Foreground).Color.R < 100,
                    "La vista di lettura non segue il tema chiaro.");
            }
            finally { dialog.Close(); AppearanceManager.Apply(original); }
        });
    }
}
