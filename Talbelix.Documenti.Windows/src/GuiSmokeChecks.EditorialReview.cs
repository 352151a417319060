/*
 * These checks drive the editorial-review dialogs and the WPF rich-text adapter against shared
 * fixtures, and each outcome is asserted with Require. The three dialog checks are chained through
 * the printPageReview field. The original-pages dialog sets page references and stores its review,
 * the abbreviation dialog edits that review, and pagination plus the index dialog consume it, so
 * they depend on running in that order. The adapter checks convert source into a FlowDocument with
 * WpfRichAdapter.Create and back with Read. Some reuse the read field, and others edit the flow
 * between the two calls to see that deletions and additions survive. Every dialog is shown
 * offscreen and closed in a finally block, with events pumped after Show and Close.
 */
using System.IO.Compression;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using Paragraph = System.Windows.Documents.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private sealed partial class EditorialReviewChecks
    {
        internal void OriginalPagesDialogKeepsAbbreviations()
        {

        // The baseline review carries two abbreviation points, and the final assertion of this
        // check expects both to survive the page-reference edits.
        var printPageBaseline = BrailleEditorialReviewService.Create(printPageSource!, new[] {
            new BrailleAbbreviationPoint(1, 1), new BrailleAbbreviationPoint(1, 3)});
        var originalPagesDialog = new BrailleOriginalPagesDialog(printPageSource!, printPageBaseline);
        try {
            PlaceOffscreen(originalPagesDialog);
            originalPagesDialog.Show();
            // Events are pumped after Show so the dialog's controls are loaded before Descendants
            // walks them.
            PumpEvents();
            var originalPageControls = Descendants(originalPagesDialog).ToArray();
            var originalList = originalPageControls.OfType<ListBox>().Single();
            // Controls are found by automation name or button content, and Single throws on zero
            // or several matches, so relabelling a control in the dialog breaks this check.
            var originalReference = originalPageControls.OfType<TextBox>().Single(
                b => AutomationProperties.GetName(b) == "Numero della pagina originale, arabo o romano");
            var originalSearch = originalPageControls.OfType<TextBox>().Single(
                b => AutomationProperties.GetName(b) == "Filtra i paragrafi del testo originale");
            var originalApply = originalPageControls.OfType<Button>().Single(b =>
                b.Content?.ToString() == "_Imposta riferimento");
            // Three listed paragraphs and an empty reference box mean opening the dialog created
            // no references by itself.
            Require(originalList.Items.Count == 3 && originalReference.Text == "",
                "Riferimenti impliciti creati all'apertura.");
            originalReference.Text = "XIV";
            originalApply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            originalReference.Text = "IIV";
            originalApply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Selecting the third item and applying 12 gives a second reference, which the index
            // check later finds on Braille page 2.
            originalList.SelectedIndex = 2;
            originalReference.Text = "12";
            originalApply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // A filter matching nothing empties the list, and Apply must then be disabled so that
            // no reference can be set without a target paragraph.
            originalSearch.Text = "SenzaCorrispondenze";
            Require(originalList.Items.Count == 0 && !originalApply.IsEnabled,
                "Filtro non valido lascia una destinazione modificabile.");
            originalSearch.Clear();
            Require(originalReference.Text == "XIV", "Etichetta invalida o filtro ha cancellato il riferimento valido.");
            originalPageControls.OfType<Button>().Single(b =>
                b.Content?.ToString() == "_Applica riferimenti"
            ).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The accepted review is kept in the field, because the next two checks build on it.
            printPageReview = originalPagesDialog.Review;
            // Two original pages (XIV and 12) plus both baseline abbreviation points must be
            // present after acceptance.
            Require(originalPagesDialog.Accepted && printPageReview?.OriginalPages?.Count == 2
                && printPageReview.AbbreviationPoints.Count == 2,
                "Riferimenti o decisioni preesistenti persi.");
            // Setting page references must change only the review, never the source paragraph
            // text.
            Require(printPageSource!.Paragraphs[0].Text == "a.C.", "Modificato il testo originale.");
        } finally {
            originalPagesDialog.Close();
            PumpEvents();
        }
        }

        internal void AbbreviationReviewKeepsOriginalPages()
        {

        // This check depends on OriginalPagesDialogKeepsAbbreviations having stored its review.
        Require(printPageReview is not null, "Revisione delle pagine assente.");
        var abbreviationDialog = new BrailleEditorialReviewDialog(printPageSource!, printPageReview!);
        try {
            PlaceOffscreen(abbreviationDialog);
            abbreviationDialog.Show();
            PumpEvents();
            var abbreviationControls = Descendants(abbreviationDialog).ToArray();
            var abbreviationPoint = abbreviationControls.OfType<CheckBox>().Single();
            // RaiseEvent with ClickEvent only invokes Click handlers and does not toggle the box,
            // so IsChecked is set first to give the handler the unchecked state.
            abbreviationPoint.IsChecked = false;
            abbreviationPoint.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            abbreviationControls.OfType<Button>().Single(b =>
                b.Content?.ToString() == "_Applica revisione"
            ).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Unchecking leaves one of the two abbreviation points, while both original page
            // references must still be carried through.
            Require(abbreviationDialog.Accepted && abbreviationDialog.Review?.OriginalPages?.Count == 2
                && abbreviationDialog.Review.AbbreviationPoints.Count == 1,
                "Il dialogo delle abbreviazioni ha perso i riferimenti originali.");
            // The stored review still holds two points, which shows the dialog edited a copy
            // rather than the instance passed to it.
            Require(printPageReview!.AbbreviationPoints.Count == 2,
                "La copia della revisione ha alterato le decisioni precedenti.");
        } finally {
            abbreviationDialog.Close();
            PumpEvents();
        }
        }

        internal void OriginalPagesIndexReachesBraillePage()
        {

        // CreateConfiguration can return null, which is turned into an exception here so
        // pagination never runs without a configuration.
        var print = BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ??
            throw new InvalidOperationException("Liblouis assente.");
        // The review is passed to pagination so that original page references become part of the
        // paginated pages that the index reads.
        var paginated = new BrailleStructuredDocumentService().PreparePaginated(
            printPageSource!, print, new BrailleLayoutOptions(30, 4, 1, 1), new BrailleStructureOptions(
                0, 2, true, true, true),
            printPageReview);
        // Two Braille pages and two index entries follow from the two original page references set
        // in OriginalPagesDialogKeepsAbbreviations.
        Require(paginated.Pages.Count == 2
            && BrailleOriginalPages.Index(paginated).Count == 2,
            "Impaginazione con riferimenti o indice non coerenti.");
        var indexDialog = new BrailleOriginalPagesIndexDialog(paginated);
        try {
            PlaceOffscreen(indexDialog);
            indexDialog.Show();
            PumpEvents();
            var indexControls = Descendants(indexDialog).ToArray();
            var indexList = indexControls.OfType<ListBox>().Single();
            var indexSearch = indexControls.OfType<TextBox>().Single(
                b => AutomationProperties.GetName(b) == "Cerca il numero della pagina originale nell'indice");
            var indexPrimary = indexControls.OfType<ComboBox>().Single();
            indexSearch.Text = "12";
            // SelectedItem holds a boxed value, and the pattern is 2 matches only an int equal to
            // 2. Searching 12 must leave one entry and preselect Braille page 2.
            Require(indexList.Items.Count == 1 && indexPrimary.SelectedItem is 2,
                "La ricerca della pagina originale12 non individua la pagina Braille2.");
            indexControls.OfType<Button>().Single(
                b => b.Content?.ToString() == "_Vai alla pagina Braille"
            ).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The dialog exposes the chosen destination after Go, and it must match the
            // preselected page.
            Require(indexDialog.SelectedBraillePage == 2,
                "Destinazione dell'indice persa.");
        } finally {
            indexDialog.Close();
            PumpEvents();
        }
        }

        internal void AdapterRoundTripsUnicodeParagraphs()
        {
        // The result is cached in the read field so later adapter checks can reuse this round
        // trip.
        var flow = WpfRichAdapter.Create(source);
        read = WpfRichAdapter.Read(flow, source, source.Title, source.Author);
        Require(read.Paragraphs.Count == source.Paragraphs.Count, "Numero paragrafi modificato.");
        Require(read.Paragraphs.Select(p => p.Text).SequenceEqual(source.Paragraphs.Select(p => p.Text)),
            "Testo Unicode o ordine paragrafi modificato.");
        // The first paragraph must come back with the Heading1 style and not only as formatted
        // text.
        Require(read.Paragraphs[0].Style == ParagraphStyle.Heading1, "Titolo semantico perso.");
        }

        internal void AdapterKeepsBoldItalicAndLinks()
        {
        // Falling back to a fresh round trip lets this check pass even when the cached read has
        // not been filled.
        var runs = (read ?? WpfRichAdapter.Read(WpfRichAdapter.Create(source), source, source.Title, source.Author)).Paragraphs
            .SelectMany(p => p.EffectiveRuns).ToArray();
        Require(runs.Any(r => r.Text == "Grassetto " && r.Formatting?.Bold == true), "Grassetto perso.");
        Require(runs.Any(r => r.Text == "collegamento " && r.Formatting?.Italic == true &&
            r.Link == "https://example.invalid/prova"), "Link o corsivo perso.");
        }

        internal void AdapterKeepsFontSizeAndColour()
        {
        var bold = WpfRichAdapter.Read(WpfRichAdapter.Create(source), source, source.Title, source.Author).Paragraphs
            .SelectMany(p => p.EffectiveRuns).Single(r => r.Text == "Grassetto ");
        // WPF measures in device-independent pixels (1/96 inch), so 16 pt becomes 16 × 96 / 72 ≈
        // 21.33 DIP in the flow. The tolerance absorbs floating rounding when converting back to
        // points.
        Require(Math.Abs((bold.Formatting?.FontSize ?? 0) - 16) < 0.001,
            "Conversione punti/DIP errata: il carattere non conserva 16 pt.");
        // The colour is compared without regard to case, so #123456 and hex digits in either case
        // both pass.
        Require(string.Equals(bold.Formatting?.Color, "#123456", StringComparison.OrdinalIgnoreCase),
            "Colore non conservato nel formato #RRGGBB.");
        }

        internal void AdapterKeepsMetadataNotesAndBookmarks()
        {
        // This local shadows the field, using the cached result when
        // AdapterRoundTripsUnicodeParagraphs has already filled it.
        var read = this.read ?? WpfRichAdapter.Read(WpfRichAdapter.Create(source), source, source.Title, source.Author);
        Require(read.Title == source.Title && read.Author == source.Author &&
            read.Metadata?.Subject == "Collaudo", "Metadati persi.");
        Require(read.Notes?.Single().Paragraphs.Single().Text == "Testo della nota.",
            "Contenuto nota perso.");
        // The bookmark is expected on the second paragraph, the same one that holds the note
        // reference.
        Require(read.Paragraphs[1].Bookmarks?.Contains("inizio-prova") == true, "Segnalibro perso.");
        Require(read.Paragraphs[1].EffectiveRuns.Any(r => r.NoteId == "nota-1"),
            "Riferimento alla nota perso.");
        }

        internal void AdapterKeepsTablesAndImages()
        {
        var read = this.read ?? WpfRichAdapter.Read(WpfRichAdapter.Create(source), source, source.Title, source.Author);
        // Single throws if more than one table comes back, and a missing table list gives null,
        // which Require rejects.
        var table = read.Tables?.Single();
        Require(table is not null && table.AnchorParagraphIndex == 1 &&
            table.Rows.Single().Cells.Single().ColumnSpan == 2 &&
            table.Rows.Single().Cells.Single().Paragraphs.Single().Text == "Cella di prova",
            "Struttura tabella persa.");
        // Exactly two images guards against both loss and duplication. The loop then matches each
        // source image by Id and compares its bytes and alt text.
        Require(read.Images?.Count == 2, "Immagini perse o duplicate.");
        foreach (var image in source.Images)
        {
            var copy = read.Images!.Single(i => i.Id == image.Id);
            Require(copy.Data.SequenceEqual(image.Data) && copy.AltText == image.AltText,
                "Dati o descrizione immagine persi.");
        }
        Require(read.Paragraphs[1].EffectiveRuns.Any(r => r.ImageId == "immagine-inline"),
            "Ancora immagine inline persa.");
        }

        internal void AdapterKeepsDeletedBlockImageDeleted()
        {
        var flow = WpfRichAdapter.Create(source);
        // The adapter tags each image element with its DocumentImage, so the block image paragraph
        // is located through the Tag of its InlineUIContainer child.
        var imageParagraph = flow.Blocks.OfType<Paragraph>().Single(p =>
            p.Inlines.OfType<InlineUIContainer>().Any(c =>
                (c.Child as FrameworkElement)?.Tag is DocumentImage image && image.Id == "immagine-blocco"));
        // Replacing the paragraph's inlines with text simulates a user deleting the image, and
        // Read must not bring it back from the source model.
        imageParagraph.Inlines.Clear();
        imageParagraph.Inlines.Add(new Run("Testo al posto dell'immagine."));

        var read = WpfRichAdapter.Read(flow, source, source.Title, source.Author);
        Require(read.Images?.All(i => i.Id != "immagine-blocco") == true,
            "Immagine cancellata ricreata dai metadati del paragrafo.");
        Require(read.Paragraphs.Any(p => p.Text == "Testo al posto dell'immagine."),
            "Testo inserito nel precedente paragrafo immagine perso.");
        }

        internal void AdapterKeepsTextBesideBlockImage()
        {
        const string caption = "Didascalia nuova.";
        var flow = WpfRichAdapter.Create(source);
        var imageParagraph = flow.Blocks.OfType<Paragraph>().Single(p =>
            p.Inlines.OfType<InlineUIContainer>().Any(c =>
                (c.Child as FrameworkElement)?.Tag is DocumentImage image && image.Id == "immagine-blocco"));
        // Text is appended beside the image, and Read must keep both the text and the image
        // reference in the same paragraph.
        imageParagraph.Inlines.Add(new Run(caption));

        var read = WpfRichAdapter.Read(flow, source, source.Title, source.Author);
        Require(read.Paragraphs.Any(p => p.Text == caption &&
            p.EffectiveRuns.Any(r => r.ImageId == "immagine-blocco")),
            "Testo accanto all'immagine non conservato insieme al suo riferimento.");
        }

        internal void AdapterDropsRemovedInlineImage()
        {
        var flow = WpfRichAdapter.Create(source);
        var paragraph = flow.Blocks.OfType<Paragraph>().Single(p =>
            p.Inlines.OfType<InlineUIContainer>().Any(c =>
                (c.Child as FrameworkElement)?.Tag is DocumentImage image && image.Id == "immagine-inline"));
        // Only the image container is removed and the paragraph stays, so any leftover reference
        // would come from the previous model and not from the flow.
        var removed = paragraph.Inlines.OfType<InlineUIContainer>().Single(c =>
            (c.Child as FrameworkElement)?.Tag is DocumentImage image && image.Id == "immagine-inline");
        paragraph.Inlines.Remove(removed);

        var read = WpfRichAdapter.Read(flow, source, source.Title, source.Author);
        // The removed image must be absent both from the image list and from every run's ImageId.
        Require(read.Images?.All(i => i.Id != "immagine-inline") == true &&
            read.Paragraphs.SelectMany(p => p.EffectiveRuns).All(r => r.ImageId != "immagine-inline"),
            "Immagine inline eliminata conservata dal modello precedente.");
        }
    }
}
