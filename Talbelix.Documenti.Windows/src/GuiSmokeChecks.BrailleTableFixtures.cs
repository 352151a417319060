/*
 * Builds the fixtures for GUI smoke checks of braille table output. Each Create...Configuration
 * method loads the bundled LibLouis profile from the application base directory. Each
 * Create...Document method adds one or two small tables to a plain "Corpo" body, and each table
 * exercises one table feature. The Find... helpers and ClickButton search the controls returned by
 * Descendants to reach dialog inputs by automation name, automation id or button content.
 * InsertEditedParagraph and ExpectInvalidData support checks that edit a WPF FlowDocument and
 * expect rejected input.
 */
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Paragraph = Talbelix.Documenti.Core.Paragraph;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// Renders an edited copy of the first source paragraph through WpfRichAdapter and places that
    /// block between the first and second WPF paragraphs of flow. The source document must have at
    /// least one paragraph with at least one run, and flow needs at least two Paragraph blocks, or
    /// the indexing throws.
    /// </summary>
    internal static void InsertEditedParagraph(FlowDocument flow, DocumentContent original)
    {
        var first = original.Paragraphs[0];
        // The replacement text contains an emoji, which is a surrogate pair in UTF-16. The single
        // new run reuses the formatting of the original last run.
        var edited = first with { Text = "Centro città 😀", Runs = [new InlineSpan("Centro città 😀", first.Runs[^1].Formatting)] };
        var output = WpfRichAdapter.Create(original with { Paragraphs = [edited] });
        // The block is detached from the rendered document first, because a WPF block can belong
        // to only one collection and could not be inserted into flow otherwise.
        var inserted = output.Blocks.FirstBlock; output.Blocks.Remove(inserted);
        flow.Blocks.InsertBefore(flow.Blocks.OfType<System.Windows.Documents.Paragraph>().ElementAt(1), inserted);
    }

    /// <summary>
    /// Succeeds only when the action throws InvalidDataException. Any other exception propagates
    /// unchanged. If the action completes normally, a plain Exception is thrown instead.
    /// </summary>
    internal static void ExpectInvalidData(Action action)
    {
        try { action(); } catch (InvalidDataException) { return; }
        throw new Exception("Bibliografia o splice non corrente accettati.");
    }

    /// <summary>
    /// A null configuration means no bundled profile was found, and the fixture fails at once. The
    /// other Create...Configuration methods below repeat this rule.
    /// </summary>
    internal static LibLouisConfiguration CreateColumnsConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// One row holds two cells with span value 1, and the table carries the caption "Didascalia".
    /// </summary>
    internal static DocumentContent CreateColumnsDocument() => DocumentContent.FromText("Corpo", "", "") with
    {
        Tables = [new DocumentTable("colonne", 0, [new DocumentTableRow([
            new DocumentTableCell([new Paragraph("Nome", ParagraphStyle.Normal)], 1),
            new DocumentTableCell([new Paragraph("Valore", ParagraphStyle.Normal)], 1)])], "Didascalia", false)]
    };

    /// <summary>
    /// Single throws unless exactly one TextBox has an automation name beginning with the prefix,
    /// compared ordinally, so ambiguous prefixes fail loudly.
    /// </summary>
    internal static TextBox FindTextBox(Window dialog, string prefix) =>
        Descendants(dialog).OfType<TextBox>().Single(t => AutomationProperties.GetName(t).StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// The button is matched by Equals on its Content, so only a button whose content is exactly
    /// that string matches. The Click event is raised on it directly, without simulated input.
    /// </summary>
    internal static void ClickButton(Window dialog, string label) =>
        ((System.Windows.UIElement)Descendants(dialog).OfType<Button>().Single(b => Equals(b.Content, label))).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    internal static LibLouisConfiguration CreateHorizontalMergeConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// The "Titolo" cell has the value 2, equal to the sum 1 + 1 of the two cells in the row below.
    /// The table has no caption, and its final flag is true.
    /// </summary>
    internal static DocumentContent CreateHorizontalMergeDocument() =>
        DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("orizzontale", 0, [new DocumentTableRow([
                new DocumentTableCell([new Paragraph("Titolo", ParagraphStyle.Normal)], 2)]),
                new DocumentTableRow([
                    new DocumentTableCell([new Paragraph("Nome", ParagraphStyle.Normal)], 1),
                    new DocumentTableCell([new Paragraph("Valore", ParagraphStyle.Normal)], 1)])], null, true)]
        };

    internal static LibLouisConfiguration CreateRepeatedHeaderConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// Two rows of one cell each, with the final flag true as in the horizontal merge fixture.
    /// </summary>
    internal static DocumentContent CreateRepeatedHeaderDocument() =>
        DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("ripetizioni", 0, [new DocumentTableRow([
                new DocumentTableCell([new Paragraph("Nome", ParagraphStyle.Normal)], 1)]),
                new DocumentTableRow([
                    new DocumentTableCell([new Paragraph("Valore", ParagraphStyle.Normal)], 1)])], null, true)]
        };

    internal static LibLouisConfiguration CreateRowContinuationConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// A minimal table of one row and one cell holding the word "nome".
    /// </summary>
    internal static DocumentContent CreateRowContinuationDocument() =>
        DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("tabella", 1, [new DocumentTableRow([
                new DocumentTableCell([new Paragraph("nome", ParagraphStyle.Normal)], 1)])], null, false)]
        };

    /// <summary>
    /// Single requires exactly one CheckBox with this automation id in the dialog.
    /// </summary>
    internal static CheckBox FindRowContinuationCheckBox(AdvancedBrailleDialog dialog) =>
        Descendants(dialog).OfType<CheckBox>().Single(item => AutomationProperties.GetAutomationId(item) == "BrailleTableRowContinuation");

    internal static LibLouisConfiguration CreateCellHyphenationConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// The single cell holds one long word, "documentazione".
    /// </summary>
    internal static DocumentContent CreateCellHyphenationDocument() =>
        DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("tabella", 1, [new DocumentTableRow([
                new DocumentTableCell([new Paragraph("documentazione", ParagraphStyle.Normal)], 1)])], null, false)]
        };

    internal static CheckBox FindCellHyphenationCheckBox(AdvancedBrailleDialog dialog) =>
        Descendants(dialog).OfType<CheckBox>().Single(item => AutomationProperties.GetAutomationId(item) == "BrailleTableCellHyphenation");

    internal static LibLouisConfiguration CreateMathematicsConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    internal static DocumentContent CreateMathematicsDocument()
    {
        // Builds an Office Math element, oMath containing r containing t with the text "x+1", and
        // DocumentMath.Recover turns it into an InlineSpan.
        XNamespace ns = DocumentMath.OfficeMath;
        InlineSpan span = DocumentMath.Recover(new XElement(ns + "oMath", new XElement(ns + "r",
            new XElement(ns + "t", "x+1"))));
        // The paragraph text is set to span.Text and its Runs to that one span, so the text and
        // the runs stay consistent.
        return DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("formula", 1, [new DocumentTableRow([
                new DocumentTableCell([new Paragraph(span.Text, ParagraphStyle.Normal) { Runs = [span] }], 1)])], null, false)]
        };
    }

    internal static CheckBox FindMathematicsCheckBox(AdvancedBrailleDialog dialog) =>
        Descendants(dialog).OfType<CheckBox>().Single(item => AutomationProperties.GetAutomationId(item) == "BrailleTableMathematics");

    internal static LibLouisConfiguration CreateMixedMathematicsConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// Same formula as CreateMathematicsDocument, but preceded by plain text in the same cell.
    /// </summary>
    internal static DocumentContent CreateMixedMathematicsDocument()
    {
        XNamespace ns = DocumentMath.OfficeMath;
        InlineSpan span = DocumentMath.Recover(new XElement(ns + "oMath", new XElement(ns + "r",
            new XElement(ns + "t", "x+1"))));
        return DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("formula", 1, [new DocumentTableRow([
                new DocumentTableCell([new Paragraph("Prima " + span.Text, ParagraphStyle.Normal)
                {
                    // The plain run has null formatting, and "Prima " plus span.Text equals the
                    // paragraph text, so the runs concatenate to it exactly.
                    Runs = [new InlineSpan("Prima ", null), span]
                }], 1)])], null, false)]
        };
    }

    internal static CheckBox FindMixedMathematicsCheckBox(AdvancedBrailleDialog dialog) =>
        Descendants(dialog).OfType<CheckBox>().Single(item => AutomationProperties.GetAutomationId(item) == "BrailleTableMixedMathematics");

    internal static LibLouisConfiguration CreateCaptionedTablesConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// Two tables with distinct names, second arguments 0 and 1, and separate captions "Prima" and
    /// "Seconda".
    /// </summary>
    internal static DocumentContent CreateCaptionedTablesDocument() =>
        DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [
                new DocumentTable("prima", 0, [new DocumentTableRow([
                    new DocumentTableCell([new Paragraph("Nome", ParagraphStyle.Normal)], 1),
                    new DocumentTableCell([new Paragraph("Valore", ParagraphStyle.Normal)], 1)])],
                    "Prima", false),
                new DocumentTable("seconda", 1, [new DocumentTableRow([
                    new DocumentTableCell([new Paragraph("Altra", ParagraphStyle.Normal)], 1),
                    new DocumentTableCell([new Paragraph("Voce", ParagraphStyle.Normal)], 1)])], "Seconda", false)]
        };

    internal static LibLouisConfiguration CreateVerticalMergeConfiguration() =>
        BundledBraille.CreateConfiguration(AppContext.BaseDirectory) ?? throw new Exception("Profilo assente.");

    /// <summary>
    /// The first row's cell has RowSpan 2, and the second row is left empty because that merged
    /// cell covers it.
    /// </summary>
    internal static DocumentContent CreateVerticalMergeDocument() =>
        DocumentContent.FromText("Corpo", "", "") with
        {
            Tables = [new DocumentTable("verticale", 1, [
                new DocumentTableRow([new DocumentTableCell([new Paragraph("Testo",
                    ParagraphStyle.Normal)], 1) { RowSpan = 2 }]),
                new DocumentTableRow([])], null, false)]
        };

    /// <summary>
    /// Looks up the CheckBox with automation id "BrailleVerticalMerges". Single throws if none or
    /// several match.
    /// </summary>
    internal static CheckBox FindVerticalMergesCheckBox(AdvancedBrailleDialog dialog) =>
        Descendants(dialog).OfType<CheckBox>().Single(item => AutomationProperties.GetAutomationId(item) == "BrailleVerticalMerges");
}
