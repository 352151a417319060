/*
 * Registers GUI smoke checks that round-trip two embedded Base64 sources through the WPF rich-text
 * adapter and the nested-copy preparation methods on MainWindow. Each check decodes the bytes,
 * recovers a DocumentContent, then either builds a FlowDocument and reads it back or edits the
 * first note through EditFirstNote, and hands the result to a preparation method. Unchanged round
 * trips must reproduce the original bytes exactly, edited ones go through AssertNestedCopy, and
 * the last two checks pass only when preparation throws InvalidDataException. The supplied test
 * callback receives a name and a body and decides when each body runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;

namespace Talbelix.Documenti.Windows
{
    internal static partial class GuiSmokeChecks
    {
        /// <summary>
        /// Only registers checks; no check body runs here unless the callback invokes it
        /// immediately, so any failure surfaces inside the callback's handling.
        /// </summary>
        private static void RunNativeNestedEbiblosChecks(Action<string, Action> test)
        {
            // Source fed to the round-trip loop and to every note-editing check below.
            string simpleFootnoteNote = "RUJJQkxPUzMNCoMAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPk5vdGUgbmF0aXZlIG5vc3RyZTwvdGl0bGU+PGNyZWF0b3I+QXV0cmljZTwvY3JlYXRvcj48bGFuZ3VhZ2U+aXQtSVQ8L2xhbmd1YWdlPjwvQmlibGlvZ3JhcGh5PjwvQmlibG9zPi04IDEgMyAyDQotOSAyIDAgMCAyIDAgMQ0KQm9keVN0eWxlDQqwAAAADgEIRm9udE5hbWUSDQAAAE8AdwBuAFAAYQByAGUAbgB0AEYAbwBuAHQABFNpemUEDAAAAAhMYW5ndWFnZQQQBAAABVN0eWxlCwZmc0JvbGQABEp1bXAIAAEIRm9udE5hbWUSDQAAAE8AdwBuAFAAYQByAGUAbgB0AEYAbwBuAHQABFNpemUEDAAAAAhMYW5ndWFnZQQQBAAABVN0eWxlCwZmc0JvbGQABEp1bXAJAAAtOSAyIDAgMCAyIDAgMg0KQm9keVN0eWxlDQo5AAAADgEJQWxpZ25tZW50BwlydmFDZW50ZXIKTGVmdEluZGVudARgAAAAClNwYWNlQWZ0ZXIEEAAAAAAAMSAxIDAgOCAwICJodHRwczovL2V4YW1wbGUub3JnL0NpdHQlQzMlQTA/cXVlcnk9JTIwJTIyJTI1Jng9MSN2b2NlIg0KUAByAGkAbQBhACAAKSAtMjAzIDggLTEgMSAyIDANCjANCjANCjANCm5vIHByb3RlY3QNCjANCjENCkBmb290bm90ZUANClECAAAtOCAxIDMgMg0KLTkgMiAwIDAgMiAwIDENCkJvZHlTdHlsZQ0KrAAAAA4BCEZvbnROYW1lEgsAAABPAHcAbgBOAG8AdABlAEYAbwBuAHQABFNpemUECgAAAAhMYW5ndWFnZQQQBAAABVN0eWxlCwhmc0l0YWxpYwAESnVtcAgAAQhGb250TmFtZRILAAAATwB3AG4ATgBvAHQAZQBGAG8AbgB0AARTaXplBAoAAAAITGFuZ3VhZ2UEEAQAAAVTdHlsZQsIZnNJdGFsaWMABEp1bXAJAAAtOSAyIDAgMCAyIDAgMg0KQm9keVN0eWxlDQo3AAAADgEJQWxpZ25tZW50BwdydmFMZWZ0CkxlZnRJbmRlbnQEIAAAAApTcGFjZUFmdGVyBAgAAAAAAC0yIDEgMCAwIDAgMCAwIDANCk5vdGEgMQ0KMSAxIDAgOCAwICJodHRwczovL2V4YW1wbGUub3JnL0NpdHQlQzMlQTA/cXVlcnk9JTIwJTIyJTI1Jng9MSN2b2NlIg0KTgBvAHQAYQAgAGMAaQB0AHQA4AAgAD3YAN4pIDAgMSAtMSA5IDMgMA0KMjAwMDcwMDA2RjAwNjkwMDIwMDA2RTAwNkYwMDc0MDA2MTAwMjkyMA0KMSAxIDAgOCAwICJtYWlsdG86bm9tZUBleGFtcGxlLm9yZz9zdWJqZWN0PUNpdHQlQzMlQTAlMjAlMjYlMjBtYXJlIg0KUwBlAGMAbwBuAGQAbwAgAHAAYQByAGEAZwByAGEAZgBvACAAbgBvAHQAYQApIDAgMSAtMSA5IDAgMA0KIABkAG8AcABvACkgLTMgNiAtMSAxIDIgMCAwDQoNClRQbmdJbWFnZQ0Kd2lkdGg9NzINCmhlaWdodD0zNg0KYWx0PVB1bnRvIG5vc3Rybw0KRAAAAIlQTkcNChoKAAAADUlIRFIAAAABAAAAAQgEAAAAtRwMAgAAAAtJREFUeNpj/P8fAAMDAgDvo1dXAAAAAElFTkSuQmCCMCAxIDAgOCAwIDANClMAZQBjAG8AbgBkAG8AIAApIC0yMDQgOCAtMSAxIDIgMA0KMA0KMA0KMA0Kbm8gcHJvdGVjdA0KMA0KMQ0KQGVuZG5vdGVADQo3AgAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCqwAAAAOAQhGb250TmFtZRILAAAATwB3AG4ATgBvAHQAZQBGAG8AbgB0AARTaXplBAoAAAAITGFuZ3VhZ2UEEAQAAAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUSCwAAAE8AdwBuAE4AbwB0AGUARgBvAG4AdAAEU2l6ZQQKAAAACExhbmd1YWdlBBAEAAAFU3R5bGULCGZzSXRhbGljAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KNwAAAA4BCUFsaWdubWVudAcHcnZhTGVmdApMZWZ0SW5kZW50BCAAAAAKU3BhY2VBZnRlcgQIAAAAAAAtMiAxIDAgMCAwIDAgMCAwDQpOb3RhIDINCjEgMSAwIDggMCAiaHR0cHM6Ly9leGFtcGxlLm9yZy9DaXR0JUMzJUEwP3F1ZXJ5PSUyMCUyMiUyNSZ4PTEjdm9jZSINCk4AbwB0AGEAIABmAGkAbgBhAGwAZQAgAKkDKSAwIDEgLTEgOSAzIDANCjIwMDA2NTAwMjAwMDc0MDA2NTAwNzMwMDc0MDA2RjAwMjkyMA0KMSAxIDAgOCAwICJtYWlsdG86bm9tZUBleGFtcGxlLm9yZz9zdWJqZWN0PUNpdHQlQzMlQTAlMjAlMjYlMjBtYXJlIg0KVQBsAHQAaQBtAGEAIAByAGkAZwBhACkgMSAxIC0xIDkgMCAibWFpbHRvOm5vbWVAZXhhbXBsZS5vcmc/c3ViamVjdD1DaXR0JUMzJUEwJTIwJTI2JTIwbWFyZSINCiAAZgBpAG4AZQApIA==";
            // Source used by the round-trip loop and by the table-cell check, which needs a Table
            // in the first block position that Create produces.
            string tabularCellSource = "RUJJQkxPUzMNCoQAAAA8QmlibG9zPjxCaWJsaW9ncmFwaHk+PHRpdGxlPkNlbGxlIG5hdGl2ZSBub3N0cmU8L3RpdGxlPjxjcmVhdG9yPkF1dHJpY2U8L2NyZWF0b3I+PGxhbmd1YWdlPml0LUlUPC9sYW5ndWFnZT48L0JpYmxpb2dyYXBoeT48L0JpYmxvcz4tOCAxIDMgMg0KLTkgMiAwIDAgMiAwIDENCkJvZHlTdHlsZQ0KhgAAAA4BCEZvbnROYW1lBw1Pd25QYXJlbnRGb250BFNpemUCDghMYW5ndWFnZQMQBAVTdHlsZQsGZnNCb2xkAARKdW1wCAABCEZvbnROYW1lBw1Pd25QYXJlbnRGb250BFNpemUCDghMYW5ndWFnZQMQBAVTdHlsZQsGZnNCb2xkAARKdW1wCQAALTkgMiAwIDAgMiAwIDINCkJvZHlTdHlsZQ0KMwAAAA4BCUFsaWdubWVudAcJcnZhQ2VudGVyCkxlZnRJbmRlbnQCYApTcGFjZUFmdGVyAhAAADAgMSAwIDggMCAwDQpQAHIAaQBtAGEAKSAtNjAgMyAwIDAgMiAwDQoNCjENCuYCAABUUEYwClRSVlRhYmxlU1cAAUMCAwIDAQICAgICVEQABmMuRGF0YQq8AAAAuAAAAC04IDEgMyAyDQotMiAxIDAgMCAwIDAgMCAwDQpDZWxsYSB1bml0YSDwn5iADQowIDEgMCA4IDAgMA0KVQBuAGkAdABhACAAYwBpAHQAdADgACAAPdgA3iAAKSAxIDEgLTEgOSAwICJodHRwczovL2V4YW1wbGUub3JnL0NpdHQlQzMlQTA/cXVlcnk9JTIwJTIyJTI1I2NlbGxhIg0KYwBvAGwAbABlAGcAYQBtAGUAbgB0AG8AKSAAAAIBAgECVEQABmMuRGF0YQoiAQAAHgEAAC04IDEgMyAyDQotOSAyIDAgMCAyIDAgMQ0KQm9keVN0eWxlDQqGAAAADgEIRm9udE5hbWUHC093bkNlbGxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAIAAEIRm9udE5hbWUHC093bkNlbGxGb250BFNpemUCCwhMYW5ndWFnZQMJBAVTdHlsZQsIZnNJdGFsaWMABEp1bXAJAAAtOSAyIDAgMCAyIDAgMg0KQm9keVN0eWxlDQoxAAAADgEJQWxpZ25tZW50BwdydmFMZWZ0CkxlZnRJbmRlbnQCIApTcGFjZUFmdGVyAggAADAgMSAwIDggMCAwDQpBAHUAdABvAG4AbwBtAGEAKSAAAAIBAgICVEQABmMuRGF0YQpNAAAASQAAAC04IDEgMyAyDQowIDEgMCA4IDMgMA0KNTYwMDY1MDA3MjAwNzQwMDY5MDA2MzAwNjEwMDZDMDA2NTAwMjAwMEE5MDMyOTIwDQoAAAICAgECVEQABmMuRGF0YQo1AAAAMQAAAC04IDEgMyAyDQowIDEgMCA4IDAgMA0KVQBsAHQAaQBtAGEAIABjAGUAbABsAGEAKSAAAAARVC5IZWFkaW5nUm93Q291bnQCAQAAMCAxIDAgOCAwIDANCkQAbwBwAG8AKSAtMyA2IC0xIDEgMiAwIDANCg0KVFBuZ0ltYWdlDQp3aWR0aD03Mg0KaGVpZ2h0PTM2DQphbHQ9SW1tYWdpbmUgb3JpZ2luYWxlIG5vc3RyYQ0KRAAAAIlQTkcNChoKAAAADUlIRFIAAAABAAAAAQgEAAAAtRwMAgAAAAtJREFUeNpj/P8fAAMDAgDvo1dXAAAAAElFTkSuQmCCLTIwMyA4IC0xIDEgMiAwDQowDQowDQowDQpubyBwcm90ZWN0DQowDQoxDQpAZm9vdG5vdGVADQosAQAALTggMSAzIDINCi05IDIgMCAwIDIgMCAxDQpCb2R5U3R5bGUNCoYAAAAOAQhGb250TmFtZQcLT3duQ2VsbEZvbnQEU2l6ZQILCExhbmd1YWdlAwkEBVN0eWxlCwhmc0l0YWxpYwAESnVtcAgAAQhGb250TmFtZQcLT3duQ2VsbEZvbnQEU2l6ZQILCExhbmd1YWdlAwkEBVN0eWxlCwhmc0l0YWxpYwAESnVtcAkAAC05IDIgMCAwIDIgMCAyDQpCb2R5U3R5bGUNCjEAAAAOAQlBbGlnbm1lbnQHB3J2YUxlZnQKTGVmdEluZGVudAIgClNwYWNlQWZ0ZXICCAAAMCAxIDAgOCAwIDANCk4AbwB0AGEAIABpAG0AbQB1AHQAYQBiAGkAbABlACkgMCAxIDAgOCAwIDANCkYAaQBuAGUAKSA=";
            // Both sources go through the same unchanged round trip, so any byte drift in either
            // layout fails the loop.
            string[] cases =
            {
                simpleFootnoteNote,
                tabularCellSource
            };
            // Since C# 5 the foreach variable is fresh per iteration, so each registered lambda
            // captures its own source even if the callback runs it after the loop ends.
            foreach (string encoded in cases)
            {
                test("eBiblos annidato: apertura editor e salvataggio invariato conservano tutti i byte", () =>
                {
                    // Decoding happens inside the body, so malformed Base64 fails that check
                    // rather than the registration.
                    byte[] original = Convert.FromBase64String(encoded);
                    DocumentContent reference = RecoverDocument(original);
                    FlowDocument opened = WpfRichAdapter.Create(reference);
                    // The recovered reference goes in alongside the FlowDocument, together with
                    // its own Title and Author, so Read can map the unedited WPF content back onto
                    // the native model.
                    DocumentContent saved = WpfRichAdapter.Read(
                        opened, reference, reference.Title, reference.Author, null);
                    // Only Bytes is compared; with nothing edited, preparation must return a byte
                    // sequence identical to the input.
                    byte[] prepared = MainWindow.PrepareNestedEbiblosCopyForSmokeTest(
                        original, saved).Bytes;
                    // Span SequenceEqual checks both length and every byte; the second test also
                    // requires the note serialization of the re-read model to match the reference,
                    // catching model changes that still yield the same bytes.
                    if (!prepared.AsSpan().SequenceEqual(original) ||
                        SerializeNoteDocument(saved) != SerializeNoteDocument(reference))
                    { throw new Exception("Passaggio editor invariato altera il modello nativo."); }
                });
            }
            // Edits the first note of the recovered model with an empty string and the flag false,
            // then lets AssertNestedCopy judge the copy against the original bytes.
            test("eBiblos annidato: modifica nota WPF mantiene identità, tipo e stili", () =>
            {
                byte[] original = Convert.FromBase64String(simpleFootnoteNote);
                DocumentContent reference = RecoverDocument(original);
                AssertNestedCopy(original, EditFirstNote(reference, "", false));
            });
            test("eBiblos annidato: cella WPF cresce conservando unioni e oggetti", () =>
            {
                byte[] original = Convert.FromBase64String(tabularCellSource);
                DocumentContent reference = RecoverDocument(original);
                FlowDocument opened = WpfRichAdapter.Create(reference);
                // First() throws if Create produced no Table, and the index lookups throw on an
                // empty row group or row, so either shape change fails the check.
                Table table = opened.Blocks.OfType<Table>().First();
                TableCell cell = table.RowGroups[0].Rows[0].Cells[0];
                // Runs are gathered through EnumerateRuns across all paragraphs of the cell,
                // skipping empty ones, so the edit lands on real text even if the first paragraph
                // starts with an empty run.
                Run sourceRun = cell.Blocks.OfType<System.Windows.Documents.Paragraph>()
                    .SelectMany(p => EnumerateRuns(p.Inlines))
                    .First(r => r.Text.Length > 0);
                // The appended text has a BMP character (Ω) and an emoji stored as a surrogate
                // pair, so the write-back must cope with a UTF-16 length that differs from the
                // character count.
                sourceRun.Text += " Testo aggiunto Ω 😀";
                DocumentContent saved = WpfRichAdapter.Read(
                    opened, reference, reference.Title, reference.Author, null);
                // The edit is made in the FlowDocument rather than the model, so this exercises
                // Read's mapping of a grown cell back onto the native table.
                AssertNestedCopy(original, saved);
            });
            // Two-stage check: the output of the first preparation becomes the input of the
            // second, proving a copy produced by this path can be recovered and edited again.
            test("eBiblos annidato: frammento della nota svuotato e riempito dopo rilettura", () =>
            {
                byte[] original = Convert.FromBase64String(simpleFootnoteNote);
                DocumentContent reference = RecoverDocument(original);
                // The returned value carries both the rewritten Bytes and a Recovery whose
                // Document is the model reread from those bytes.
                var emptiedCopy =
                    MainWindow.PrepareNestedEbiblosCopyForSmokeTest(original, EditFirstNote(reference, "", false));
                const string replacement = "Nota ripristinata Ω";
                // The refill is compared against the emptied bytes, not the original source,
                // because those are what the second edit starts from.
                AssertNestedCopy(emptiedCopy.Bytes,
                    EditFirstNote(emptiedCopy.Recovery.Document, replacement, false));
            });
            test("eBiblos annidato: cambio di stile della nota richiede altro formato", () =>
            {
                byte[] original = Convert.FromBase64String(simpleFootnoteNote);
                // The flag is true here, unlike the other EditFirstNote calls, and the check
                // expects preparation to refuse the result.
                DocumentContent changed = EditFirstNote(RecoverDocument(original), "Nuova nota", true);
                // Success is returning from the catch; any other exception type escapes and fails
                // the check.
                try
                {
                    MainWindow.PrepareNestedEbiblosCopyForSmokeTest(original, changed);
                }
                catch (InvalidDataException) { return; }
                // Reached only when preparation completed without throwing.
                throw new Exception("Lo stile nativo è stato modificato dal profilo di solo testo.");
            });
            // Runs a text-only note rewrite through
            // PrepareStructuredLinkedEbiblosCopyForSmokeTest, which must still reject it with
            // InvalidDataException.
            test("eBiblos annidato: percorso precedente conserva rifiuto della modifica della nota", () =>
            {
                byte[] original = Convert.FromBase64String(simpleFootnoteNote);
                // The replacement text is longer than a plain label and contains Ω, so the rewrite
                // changes the note's length.
                DocumentContent rewritten = EditFirstNote(RecoverDocument(original), "Nota molto più lunga Ω", false);
                try
                {
                    MainWindow.PrepareStructuredLinkedEbiblosCopyForSmokeTest(original, rewritten);
                }
                catch (InvalidDataException) { return; }
                // Reached only if the older preparation accepted the edit instead of throwing.
                throw new Exception("La vecchia API ha acquisito ammissioni annidate.");
            });
        }
    }
}
