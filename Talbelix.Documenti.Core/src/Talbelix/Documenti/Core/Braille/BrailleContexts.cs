/*
 * Names the Braille profiles a paragraph span may use, fingerprints a document so a context plan
 * stays tied to the exact content it was made for, and checks plans before use. Create
 * materializes the client's ranges, stamps them with SourceFingerprint, runs Validate and returns
 * them sorted by paragraph and offset. Validate recomputes the fingerprint, then checks each range
 * for bounds, overlap, text-element edges, formula and link runs, abbreviation points and a trial
 * translation in its profile. ApplyContexts later hands each paragraph its non-literary ranges for
 * script detection.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using BrailleColumnTablePreparation;
namespace Talbelix.Documenti.Core.Braille;

public static class BrailleContexts
{
    public const string Italian = "it-literary-6";
    public const string Math = "it-math-linear-6";
    public const string Cells = "unicode-cells-6";
    public const string Chemistry = "it-chem-monza-subset-0.1";
    /// <summary>
    /// Profilo greco sperimentale.
    /// </summary>
    public const string Greek = "it-ancient-greek-6";
    public const int MaximumRanges = 2_048;

    /// <summary>
    /// Also serves as the profile check: Validate calls it only for the exception an unknown id
    /// raises and discards the description.
    /// </summary>
    public static string Describe(string profile) => profile switch
    {
        Italian => "Italiano letterario a sei punti",
        Math => "Matematica italiana lineare, sottoinsieme sperimentale",
        Cells => "Celle Unicode Braille già tradotte a sei punti",
        Chemistry => "Chimica italiana a sei punti, formula o reazione",
        Greek => "Greco antico letterario a sei punti, sperimentale",
        _ => throw new BraillePreparationException("Contesto Braille non supportato: scegliere un profilo disponibile.")
    };

    /// <summary>
    /// Impronta includendo metadati, liste, tabelle e collegamenti: cambiare la struttura
    /// rende stale una validazione e un contesto calcolati sul testo precedente.
    /// </summary>
    public static string SourceFingerprint(DocumentContent source)
    {
        // Valida l'intero modello prima dell'impronta: numerazioni o note non reciproche
        // non possono generare controlli o contesti diversi da quelli del compositore.
        BrailleStructuredDocumentService.ValidateForBraille(source, false, false, false, false, false, false);
        // Rileva testa o coda troncate o sostituite prima del trim delle righe composte.
        BrailleEditorialReviewService.TextFingerprint(source);
        if (source.Metadata?.Custom is { } custom)
        {
            // L'ordine nativo dei metadati non altera la traduzione;
            // non deve creare impronte divergenti tra export equivalenti.
            source = source with
            {
                Metadata = source.Metadata with
                {
                    Custom = new SortedDictionary<string, string>(
                        custom.ToDictionary(e => e.Key, e => e.Value),
                        StringComparer.Ordinal)
                }
            };
        }
        // Hashes the serialized record, with custom metadata already in ordinal key order.
        // ToHexString yields uppercase hex, which is why Validate compares fingerprints without
        // case.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(source)));
    }

    public static BrailleContextPlan Create(DocumentContent source, IEnumerable<BrailleContextRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        // Oltre 2048 + 1 intervalli non vengono mai materializzati.
        var materialized = ranges.Take(MaximumRanges + 1).ToArray();
        // The plan is checked in the client's order; the one element beyond the limit makes
        // Validate reject an overlong list instead of silently truncating it.
        var plan = new BrailleContextPlan(1, SourceFingerprint(source), materialized);
        Validate(source, plan);
        // Il Core fissa l'ordine anche a valle del client, mantenendolo documentabile.
        var normalized = materialized.OrderBy(r => r.Paragraph).ThenBy(r => r.CharacterOffset).ToArray();
        return plan with { Ranges = Array.AsReadOnly(normalized) };
    }

    public static void Validate(
        DocumentContent source, BrailleContextPlan plan,
        BrailleEditorialReview? review = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A schema other than 1, a null list, more than MaximumRanges entries or a fingerprint of
        // different content rejects the whole plan before any range is examined.
        if (plan.Schema != 1 || plan.Ranges is null || plan.Ranges.Count > MaximumRanges ||
            !string.Equals(plan.SourceSha256, SourceFingerprint(source), StringComparison.OrdinalIgnoreCase))
            throw new BraillePreparationException("I contesti non appartengono al documento attuale, hanno una versione non supportata o superano il limite di 2048 intervalli. Rivedere le selezioni.");
        if (review is not null) BrailleEditorialReviewService.Validate(source, review);
        if (plan.Ranges.Any(r => r is null)) throw new BraillePreparationException("Intervallo Braille mancante.");

        foreach (var group in plan.Ranges.GroupBy(r => r.Paragraph))
        {
            // Paragraph numbers are 1-based: with three paragraphs only 1 to 3 pass, and group.Key
            // - 1 indexes the list.
            if (group.Key is < 1 || group.Key > source.Paragraphs.Count)
                throw new BraillePreparationException("Il contesto indica un paragrafo inesistente.");
            var paragraph = source.Paragraphs[group.Key - 1];
            // Calcolati una volta sola e includono l'estremo finale del testo.
            var boundaries = StringInfo.ParseCombiningCharacters(paragraph.Text).ToHashSet();
            boundaries.Add(paragraph.Text.Length);
            // End of the previous accepted range in this paragraph; because ranges are visited by
            // offset, any start before it is an overlap, while a start exactly at it is allowed.
            int end = 0;
            foreach (var range in group.OrderBy(r => r.CharacterOffset))
            {
                Describe(range.ProfileId);
                // The length bound is tested before offset + length is formed, so that sum cannot
                // overflow. For an e followed by a combining acute accent the boundaries are {0,
                // 2}, so offset 0 with length 1 is rejected; a start inside a CR LF pair fails the
                // same way.
                if (range.CharacterOffset < end || range.Length <= 0 ||
                    range.CharacterOffset < 0 || range.CharacterOffset > paragraph.Text.Length ||
                    range.Length > paragraph.Text.Length - range.CharacterOffset ||
                    !boundaries.Contains(range.CharacterOffset) || !boundaries.Contains(range.CharacterOffset + range.Length))
                    throw new BraillePreparationException("I contesti devono essere disgiunti, non vuoti e contenere caratteri Unicode completi, senza dividere accenti o separatori CRLF.");
                end = range.CharacterOffset + range.Length;
                int runStart = 0;
                // runStart is the paragraph offset of the current run, so each run covers
                // [runStart, runStart + length) and is tested against the range's half-open span
                // [offset, end). Formula runs are refused for every profile, literary included.
                foreach (var run in paragraph.EffectiveRuns)
                {
                    if (run.Formula is not null && range.CharacterOffset < runStart + run.Text.Length && end > runStart)
                        throw new BraillePreparationException("La selezione include una formula Word nativa: il suo contesto matematico è già conservato automaticamente.");
                    // Un URL consegnato a matematica era normalizzato e conservato:
                    // per questo contratto sono disponibili solo esportazione o letterario.
                    if (range.ProfileId != Italian && !string.IsNullOrEmpty(run.Link) &&
                        range.CharacterOffset < runStart + run.Text.Length && end > runStart)
                        throw new BraillePreparationException("Un contesto matematico o di celle non può includere testo collegato: separare il collegamento senza perderne la destinazione.");
                    runStart += run.Text.Length;
                }
                // Abbreviation points conflict only with non-literary ranges; a point at offset
                // end lies outside the range. With no review the expression is null and nothing is
                // thrown.
                if (range.ProfileId != Italian && review?.AbbreviationPoints.Any(point =>
                    point.Paragraph == range.Paragraph &&
                    point.CharacterOffset >= range.CharacterOffset && point.CharacterOffset < end) == true)
                    throw new BraillePreparationException("Una marcatura di abbreviazione cade in un contesto matematico o di celle già tradotte. Rimuovere il conflitto prima di preparare.");
                // These translations run only so that text the profile cannot render fails here;
                // their results are discarded, and literary ranges get no trial.
                if (range.ProfileId == Chemistry || range.ProfileId == Math)
                    _ = TranslateMathOrChemistry(paragraph.Text.Substring(range.CharacterOffset, range.Length), range.ProfileId, range.Paragraph);
                if (range.ProfileId == Cells) ValidateCellsText(
                    paragraph.Text.Substring(range.CharacterOffset, range.Length));
                if (range.ProfileId == Greek)
                    _ = ItalianGreekBraille.Translate(paragraph.Text.Substring(range.CharacterOffset, range.Length));
            }
        }
    }

    internal static MathBrailleResult TranslateMathOrChemistry(string text, string profile, int paragraph)
    {
        var format = profile == Chemistry ? MathInputFormat.Chemistry : MathInputFormat.Linear;
        var result = ItalianMathBraille.Translate(text, format);
        // A non-null reason becomes an exception prefixed with the 1-based paragraph number, so an
        // unavailable translation never returns.
        if (result.BrailleUnavailableReason is { } reason)
            throw new BraillePreparationException($"Paragrafo {paragraph}. {reason}");
        return result;
    }

    internal static void ValidateCellsText(string text)
    {
        // Only CR, LF and U+2800 to U+283F, the 64 six-dot patterns, pass: U+2801 is accepted,
        // U+2840 with dot 7 is not. Empty text passes.
        if (text.Any(character => character is not ('\r' or '\n')
            and not (>= '\u2800' and <= '\u283f')))
            throw new BraillePreparationException("Il contesto celle accetta soltanto celle Unicode Braille a sei punti e separatori di riga. Nessuna ritraduzione o conversione implicita è applicata.");
    }

    internal static void ApplyContexts(DocumentContent source, BrailleContextPlan? plan)
    {
        // Literary ranges are dropped, so a paragraph covered only by them gets an empty list, as
        // with no ranges or a null plan; the plan is not revalidated here.
        var rangesByParagraph = plan is null ? null : plan.Ranges
            .Where(range => range.ProfileId != Italian)
            .GroupBy(range => range.Paragraph).ToDictionary(group => group.Key,
                group => group.OrderBy(range => range.CharacterOffset).ToArray());
        for (int index = 0; index < source.Paragraphs.Count; index++)
        {
            var paragraph = source.Paragraphs[index];
            // The 1-based paragraph number matches the keys of rangesByParagraph and the plan's
            // Paragraph values.
            ScriptDetector.ApplyLanguageContexts(
                paragraph,
                source.Metadata?.Language,
                index + 1,
                rangesByParagraph?.GetValueOrDefault(index + 1) ?? []);
        }
    }
}
