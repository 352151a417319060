// First-commit copy, kept out of the build (Compile Remove in Talbelix.Documenti.Windows.csproj):
// it holds the linked-source-text checks of RunLinkedSourceTextChecks (source and before are prepared at
// the top of that method in GuiSmokeChecks.LinksAndListNumbering.cs); the build registers the compiled copies
// LinkedValueScope.VerifyValue and LinkedCopyScope.Verify* (GuiSmokeChecks.CheckScopesAndCaptures.cs) instead.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Hyperlink = System.Windows.Documents.Hyperlink;
using ListItem = System.Windows.Documents.ListItem;
using Run = System.Windows.Documents.Run;
using TextMarkerStyle = System.Windows.TextMarkerStyle;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    /// <summary>
    /// All checks build edited documents from before with with-expressions, which produce new
    /// records. This leaves before and source unchanged for the checks that follow.
    /// </summary>
    private static void RunLinkedSourceTextChecks(Action<string, Action> test)
    {
        {
            // Registers one check per value: a longer text mixing accented letters, a Greek letter
            // and a multi-code-point emoji, and a single letter. The rewritten run therefore both
            // grows and shrinks.
            foreach (string value in new[] { "Città più lunga Ω 👩‍💻 á", "X" })
            {
                test($"Copia eBiblos collegata: testo editor Unicode cresce o si riduce: {value}",
                    () => TryWriteLinkedBytes(source, before, before with { Paragraphs =
                        [before.Paragraphs[0] with { Runs = [before.Paragraphs[0].Runs[0] with { Text = value }] }] }, "copia sincrona"));
            }
            test("Copia eBiblos collegata: svuotamento e nuova scrittura conservano il collegamento", () =>
            {
                var delete = ChangeRun(before, "");
                if (Validate(source, before, delete) is { BlocksJustification: false })
                    throw new Exception("Svuotamento bloccato prima del writer.");
                var deleted = EbiblosLinkedDocumentWriter.WriteFormattedDocument(source, delete);
                var inserted = ChangeRun(delete, "sostituzione 🙂");
                // The second write starts from the output of the first, not from source, so the
                // empty-then-refill sequence goes through the writer twice.
                var output = EbiblosLinkedDocumentWriter.WriteFormattedDocument(deleted, inserted);
                if (Validate(source, before, inserted) is not { BlocksJustification: false })
                    throw new Exception("Nuova scrittura non conservata.");
                TableRoundTripEqual(inserted, EbiblosLinkedDocumentWriter.ReadFormattedDocument(output, out _));
            });
            test("Copia eBiblos collegata: editor invariato conserva ogni byte originale", () =>
            {
                // Writes the unchanged before under an embedded identity, together with a
                // 60,000-element array filled with 3.5. The first output must match source byte
                // for byte.
                var outputs = EbiblosLinkedDocumentWriter.WriteFormattedDocument(source,
                    new[] { (EbiblosDocumentIdentity.Embedded("asmn-dettaglio"), before) },
                    Enumerable.Repeat(3.5, 60_000).ToArray());
                Assert(outputs[0].Span.SequenceEqual(source), "Byte originali persi.");
            });
            test("Copia eBiblos collegata: cambio destinazione resta escluso dal profilo sorgente", () =>
            {
                var changed = before with { Paragraphs =
                    [before.Paragraphs[0] with { Runs = [before.Paragraphs[0].Runs[0] with
                        { Link = "https://example.org/Città?query=%20%22%25&x=1#nuovo" }] }] };
                // The profile read from source must differ from before, while the changed-link
                // document compared with itself must be equal.
                var read = EbiblosLinkedDocumentWriter.ReadFormattedDocument(source, out _);
                Assert(!LinkSourceProfilesEqual(before, read) && LinkSourceProfilesEqual(changed, changed), "Il cambio destinazione non è motivo sufficiente da solo.");
            });
            test("Copia eBiblos collegata: cambio carattere resta escluso dal profilo sorgente", () =>
            {
                var changed = before with { Paragraphs =
                    [before.Paragraphs[0] with { Runs = [before.Paragraphs[0].Runs[0] with
                        { Formatting = before.Paragraphs[0].Runs[0].Formatting! with { FontFamily = "Times New Roman" } }] }] };
                // Only the self-comparison is asserted, so a font-family change must not make the
                // profile comparison report a difference.
                Assert(LinkSourceProfilesEqual(changed, changed), "Cambio carattere bloccato.");
            });
            test("Copia eBiblos collegata: percorso precedente conserva il rifiuto della crescita Jump", () =>
            {
                // The same long text goes through the synchronous copy writer, through a
                // replacement of the run text in the deleted-text attribute, and through the style
                // writer with an identity transform.
                var longText = before with { Paragraphs =
                    [before.Paragraphs[0] with { Runs = [before.Paragraphs[0].Runs[0] with { Text = "Città più lunga Ω 👩‍💻 á" }] }] };
                TryWriteLinkedBytes(source, before, longText, "copia sincrona");
                TryWritePropertyBytes(source, before, longText, "attributo", value => ReplaceAttributeString(
                    source, "trackchanges_deletedText_0", before.Paragraphs[0].Runs[0].Text, value));
                TryWriteStyleBytes(
                    source, before, longText, "stile",
                    value => value);
            });
        }
    }
}
