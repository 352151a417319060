/*
 * Turns an edited document into a plain-text DOCX for the CometLight Leo Minor BTP workflow, along
 * with Italian instructions for the user. Prepare takes the device name and cell width from the
 * target id. It rejects documents that are empty, that carry content a text-only copy would drop,
 * or that already hold Braille cells. It then rebuilds each paragraph through sanitizeParagraph
 * and writes the result to DOCX in memory. The DOCX is read back with ImportDocx and compared
 * paragraph by paragraph with similar, so a copy is returned only if it survives this round trip.
 */
using System.IO;
using CompoundFile;

namespace Talbelix.Documenti.Core;

/// <summary>Verified text-only DOCX copy for the CometLight BTP translator.</summary>
public sealed record CometLightTranslationCopy(byte[] Bytes, string Instructions)
    {
        public const string LeoMinor1 = "cometlight-leo-minor-1-docx";
        public const string LeoMinor1L = "cometlight-leo-minor-1l-docx";

        public static CometLightTranslationCopy Prepare(DocumentContent source, string target)
        {
            // Only the two target constants are accepted. The second value is the cells-per-row
            // limit quoted in the guidance: 32 for Leo Minor 1 and 40 for Leo Minor 1L.
            var (device, width) = target switch
            {
                LeoMinor1 => ("Leo Minor 1", 32),
                LeoMinor1L => ("Leo Minor 1L", 40),
                _ => throw new ArgumentException("Scegli una CometLight Leo Minor 1 oppure 1L.")
            };
            DocumentModel.Validate(source);
            if (!source.Paragraphs.Any(paragraph => !string.IsNullOrWhiteSpace(paragraph.Text)))
                throw new InvalidDataException("Scrivi il testo da far tradurre prima di preparare il file.");
            // Notes, images, tables, headers or footers, horizontal rules, list paragraphs, and
            // runs with formulas, fields, note or image references, or links make the document
            // fail here instead of being silently dropped.
            if (source.Notes?.Count > 0 || source.Images?.Count > 0 || source.Tables?.Count > 0 ||
                HasLayout(source.PageLayout) ||
                source.Paragraphs.Any(paragraph => HasLayout(paragraph.SectionPageLayout) || paragraph.HorizontalRule || paragraph.Formatting is { } formatting && formatting.ListKind != ListKind.None || paragraph.Runs?.Any(span => span.Formula is not null || span.TextField.HasValue || span.NoteId is not null || span.ImageId is not null || span.Link is not null) == true))
                throw new InvalidDataException("Il documento comprende elementi che la copia di solo testo perderebbe. Crea un documento con il brano desiderato oppure usa l’esportazione Word completa.");
            // Characters in the Unicode Braille Patterns block, U+2800 to U+28FF, show that the
            // text is already in Braille cells, so it is refused.
            if (source.Paragraphs.Any(paragraph => paragraph.Text.Any(character => character is >= '\u2800' and <= '\u28FF')))
                throw new InvalidDataException("Il brano contiene celle Braille già composte. Per BTP scegli il testo originale da tradurre.");
            Paragraph[] paragraphs = source.Paragraphs.Select(sanitizeParagraph).ToArray();
            string? sourceLanguage = source.Metadata?.Language;
            // Only the document language is carried over. A null or empty language leaves Metadata
            // null, and the round-trip check then compares null with the imported value.
            var exportSource = new DocumentContent("", "", paragraphs) { Metadata = string.IsNullOrEmpty(sourceLanguage) ? null : new DocumentMetadata(sourceLanguage) };
            using var stream = new MemoryStream();
            DocumentFormats.WriteDocxPackage(exportSource, stream);
            // The stream must be rewound before ImportDocx reads it. The same stream later
            // supplies the returned bytes and the size check.
            stream.Position = 0;
            DocumentContent verified = DocumentFormats.ImportDocx(stream).Document;
            // Zip pairs paragraphs by position, so the count comparison is what catches extra or
            // missing paragraphs after reimport.
            if (exportSource.Metadata?.Language != verified.Metadata?.Language ||
                paragraphs.Length != verified.Paragraphs.Count || !paragraphs.Zip(verified.Paragraphs).All(pair => similar(pair.First, pair.Second, exportSource.Metadata?.Language)))
                throw new InvalidDataException("La rilettura del DOCX non conserva testo, titoli, direzione o lingua dei brani. Usa l’esportazione Word completa.");
            string guidance =
                $"CometLight {device}. Copia DOCX verificata per il traduttore BTP. Conserva i paragrafi, i livelli dei titoli, la direzione di lettura e le lingue indicate nel documento. Le proprietà personali, i segnalibri, gli stili visivi dei caratteri e la disposizione sulla pagina sono esclusi dalla copia.\n\n" +
                "Per stampare, usa la postazione Windows con il driver CometLight e il dispositivo collegato. Apri BTP, crea un lavoro di traduzione e scegli personalmente questo DOCX. Il manuale descrive il cinese con inserti inglesi e l’inglese di primo grado. Per l’inglese scegli la materia inglese. Controlla che la tabella richiesta dalla commessa sia disponibile.\n\n" +
                $"Imposta la larghezza in BTP entro {width} celle per riga per la {device}. " +
                "Controlla i punti e l’impaginazione nell’anteprima. Seleziona una pagina iniziale per la prova sul dispositivo a singola facciata.";
            // Above 10,000,000 bytes the guidance gains a warning, but the copy is still returned.
            if (stream.Length > 10_000_000)
                guidance += "\nIl file supera 10 MB. Il produttore consiglia di dividerlo in documenti più piccoli.";
            return new CometLightTranslationCopy(stream.ToArray(), guidance);
        }
        /// <summary>
        /// Keeps only text, style, right-to-left direction and per-run languages, so the copy
        /// carries no character styles or other formatting.
        /// </summary>
        private static Paragraph sanitizeParagraph(Paragraph paragraph)
        {
            // Right-to-left paragraphs get one fixed formatting that carries the RTL flag. All
            // other paragraphs get null formatting, whatever they had before.
            Paragraph plain = new Paragraph(NormalizeLineEndings(paragraph.Text), paragraph.Style)
            {
                Formatting = paragraph.Formatting?.RightToLeft == true ? new ParagraphFormatting(ParagraphAlignment.Left, 0, 0, 0, 0, 0, 1, true, ListKind.None, 0) : null
            };
            var runs = paragraph.Runs;
            // With no runs, or no run that sets a language, the plain text alone is enough.
            if (runs is null || !runs.Any(run => WordRunLanguages.FromFormatting(run.Formatting).Specified))
                return plain;
            // Runs are checked against the unnormalized paragraph text, so mismatched language
            // ranges fail before any line ending is rewritten.
            if (string.Concat(runs.Select(run => run.Text)) != paragraph.Text)
                throw new InvalidDataException("Le lingue sono associate a intervalli che non corrispondono più al testo. Controlla le lingue nell’editor prima della consegna o scegli il DOCX completo.");
            var sanitized = new List<InlineSpan>();
            bool separated = false;
            foreach (var span in runs)
            {
                if (span.Text.Length == 0) continue;
                // A CRLF can be split across runs, as "a\r" and "\nb". Dropping the leading '\n'
                // yields "a\n" and "b" after normalization, one break as in the paragraph text
                // instead of two.
                string text = separated && span.Text[0] == '\n' ? span.Text[1..] : span.Text;
                separated = span.Text[^1] == '\r';
                // A run that held only that trailing '\n' is now empty and is skipped.
                if (text.Length == 0) continue;
                var effective = WordRunLanguages.FromFormatting(span.Formatting);
                // Each kept run starts from a blank InlineFormatting with only its languages
                // applied; runs without a language get null formatting.
                sanitized.Add(new InlineSpan(NormalizeLineEndings(text),
                    effective.Specified ? effective.ApplyTo(new InlineFormatting(false, false, false, null)) : null));
            }
            return plain with { Runs = sanitized };
        }
        /// <summary>
        /// Compares text, style, the RTL flag (null formatting counts as false) and the non-empty
        /// runs as ordered (text, languages) pairs. On the expected side a missing Latin language
        /// falls back to the document language, so runs read back with that default still match.
        /// </summary>
        private static bool similar(Paragraph expected, Paragraph actual, string? defaultLatin) => expected.Text == actual.Text && expected.Style == actual.Style &&
            (expected.Formatting?.RightToLeft ?? false) == (actual.Formatting?.RightToLeft ?? false) &&
            expected.EffectiveRuns.Where(run => run.Text.Length > 0).Select(run => (run.Text, Effective: WordRunLanguages.FromFormatting(run.Formatting) with { Latin = WordRunLanguages.FromFormatting(run.Formatting).Latin ?? defaultLatin })).SequenceEqual(actual.EffectiveRuns.Where(run => run.Text.Length > 0).Select(run => (run.Text, WordRunLanguages.FromFormatting(run.Formatting))));
        /// <summary>
        /// A null layout counts as none; any one of the six header or footer slots is enough to
        /// reject.
        /// </summary>
        private static bool HasLayout(DocumentPageLayout? layout) => layout is not null && (layout.Header is not null || layout.Footer is not null || layout.FirstHeader is not null || layout.FirstFooter is not null || layout.EvenHeader is not null || layout.EvenFooter is not null);
        /// <summary>
        /// CRLF is replaced first so "\r\n" becomes a single '\n'. For example, "a\r\nb\rc" becomes
        /// "a\nb\nc", whereas replacing '\r' first would produce two breaks.
        /// </summary>
        internal static string NormalizeLineEndings(string value) => value.Replace("\r\n", "\n").Replace('\r', '\n');
    }
