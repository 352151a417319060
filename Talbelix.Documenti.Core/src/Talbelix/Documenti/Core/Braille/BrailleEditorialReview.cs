namespace Talbelix.Documenti.Core.Braille;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Position in the original text; identified by paragraph and UTF-16 offset, not by visual page.</summary>
public sealed record BrailleAbbreviationPoint(int Paragraph, int CharacterOffset);

/// <summary>Optional review that marks which periods of the original text are abbreviation points.</summary>
public sealed record BrailleEditorialReview(int Schema, string TextSha256, IReadOnlyList<BrailleAbbreviationPoint> AbbreviationPoints)
{
    /// <summary>Overall original-page markers; absent in old reviews, empty to clear them.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<BrailleOriginalPageStart>? OriginalPages { get; init; }
}

/// <summary>Candidate to be reviewed by a human; a period is not a linguistic certainty.</summary>
public sealed record BraillePeriodCandidate(
    BrailleAbbreviationPoint Position,
    int Line,
    int Column,
    string Context,
    int ContextPointOffset)
{
    /// <summary>Plain-text location description announced to the user.</summary>
    public string Description =>
        $"Paragrafo {Position.Paragraph}, riga {Line}, colonna {Column}. Contesto: {Context}";
}

/// <summary>
/// Service for reviews applied only by additive edits to a copy of the document. It never changes the
/// original file and never saves results unless the caller writes to a new destination.
/// </summary>
public static class BrailleEditorialReviewService
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>Upper bound on unambiguous points; above it the document must be divided.</summary>
    public const int MaximumPoints = 10_000;
    /// <summary>Upper bound on potential points examined; above it no partial list is returned.</summary>
    public const int MaximumCandidates = 50_000;
    /// <summary>Maximum size accepted for a human-readable review.</summary>
    public const int MaximumReviewBytes = 2 * 1024 * 1024;
    /// <summary>Braille cell that replaces a period marked as an abbreviation point.</summary>
    public const char AbbreviationCell = '⠄';

    /// <summary>Canonical fingerprint of paragraphs and markers for a transparent original text.</summary>
    public static string TextFingerprint(DocumentContent source)
    {
        ArgumentNullException.ThrowIfNull(source);
        DocumentModel.Validate(source);
        if (source.Paragraphs.Count > 100_000)
        {
            throw new BraillePreparationException("Troppi paragrafi per la revisione Braille.");
        }

        long length = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> count = stackalloc byte[4];
        // The paragraph count and each UTF-8 byte length are hashed as 4-byte little-endian
        // prefixes, so moving text across a paragraph boundary changes the fingerprint. Example:
        // "a","bc" and "ab","c" hash differently.
        BinaryPrimitives.WriteInt32LittleEndian(count, source.Paragraphs.Count);
        hash.AppendData(count);
        foreach (Paragraph paragraph in source.Paragraphs)
        {
            length += paragraph.Text.Length;
            // The running total is checked before the text is validated or encoded, so an
            // oversized document fails without hashing the rest.
            if (length > 1_000_000)
            {
                throw new BraillePreparationException("Revisione oltre il limite di un milione di unità UTF-16.");
            }

            BraillePreparationService.ValidateSourceText(paragraph.Text);
            byte[] bytes = Encoding.UTF8.GetBytes(paragraph.Text);
            BinaryPrimitives.WriteInt32LittleEndian(count, bytes.Length);
            hash.AppendData(count);
            hash.AppendData(bytes);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Creates a canonical review after checking the source and every marker.</summary>
    public static BrailleEditorialReview Create(
        DocumentContent source,
        IEnumerable<BrailleAbbreviationPoint> points,
        IEnumerable<BrailleOriginalPageStart>? originalPages = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Taking one more than the limit keeps a huge or endless sequence from being read in full,
        // while Validate still sees enough items to reject it.
        var unique = points.Take(MaximumPoints + 1).ToArray();
        BrailleOriginalPageStart[] references = (originalPages?.Take(MaximumPoints + 1).ToArray())
            ?? Array.Empty<BrailleOriginalPageStart>();
        var review = new BrailleEditorialReview(
            references.Length == 0 ? 1 : 2,
            TextFingerprint(source),
            unique)
        {
            OriginalPages = references.Length == 0
                ? null : Array.AsReadOnly(references.OrderBy(reference => reference?.Paragraph).ToArray()),
        };
        Validate(source, review);
        // Points are sorted only after validation, so the stored order is canonical no matter the
        // input order.
        return review with
        {
            AbbreviationPoints = Array.AsReadOnly(unique.OrderBy(point => point.Paragraph).ThenBy(
                point => point.CharacterOffset).ToArray()),
        };
    }

    /// <summary>Checks schema, size, source version, duplicates and exact presence of `.`.</summary>
    public static void Validate(DocumentContent source, BrailleEditorialReview review)
    {
        ArgumentNullException.ThrowIfNull(review);
        // Comparison ignores case, so a fingerprint written in lower-case hex still matches the
        // upper-case value TextFingerprint returns.
        if (review.Schema is not (1 or 2)
            || review.AbbreviationPoints is null
            || review.AbbreviationPoints.Count > MaximumPoints
            || (review.Schema == 1 && review.OriginalPages?.Count > 0)
            || (review.Schema == 2 && (review.OriginalPages is null || review.OriginalPages.Count == 0))
            || review.OriginalPages?.Count > MaximumPoints
            || review.TextSha256 is null
            || !string.Equals(review.TextSha256, TextFingerprint(source), StringComparison.OrdinalIgnoreCase))
        {
            throw new BraillePreparationException(
                "La revisione non appartiene a questo testo, ha una versione non supportata o supera i limiti. "
                + "Rivedere i punti sul documento attuale.");
        }

        var unique = new HashSet<BrailleAbbreviationPoint>();
        foreach (BrailleAbbreviationPoint point in review.AbbreviationPoints)
        {
            // The bounds are checked before indexing, so a bad paragraph or offset raises this
            // error rather than an index exception; record equality lets the set catch duplicates.
            if (point is null
                || point.Paragraph < 1
                || point.Paragraph > source.Paragraphs.Count
                || point.CharacterOffset < 0
                || point.CharacterOffset >= source.Paragraphs[point.Paragraph - 1].Text.Length
                || source.Paragraphs[point.Paragraph - 1].Text[point.CharacterOffset] != '.'
                || !unique.Add(point))
            {
                throw new BraillePreparationException("Una marcatura non identifica un singolo punto del testo originale, oppure è duplicata.");
            }
        }

        var authorityPages = new HashSet<int>();
        foreach (BrailleOriginalPageStart reference in review.OriginalPages ?? Array.Empty<BrailleOriginalPageStart>())
        {
            BrailleOriginalPages.ValidateReference(reference);
            // The reference is validated first; this adds the upper bound against this document
            // and allows only one label per paragraph.
            if (reference.Paragraph > source.Paragraphs.Count || !authorityPages.Add(reference.Paragraph))
            {
                throw new BraillePreparationException(
                    "Ogni riferimento originale deve iniziare prima di un paragrafo esistente, con una sola etichetta per paragrafo.");
            }
        }
    }

    /// <summary>Returns inspectable candidates; it does not modify the original and does not choose abbreviations.</summary>
    public static IReadOnlyList<BraillePeriodCandidate> FindPeriods(DocumentContent source)
    {
        // This is called only for its checks and limits, so candidates are never listed for a text
        // that could not be reviewed.
        _ = TextFingerprint(source);
        var result = new List<BraillePeriodCandidate>();
        for (int paragraphIndex = 0; paragraphIndex < source.Paragraphs.Count; paragraphIndex++)
        {
            string text = source.Paragraphs[paragraphIndex].Text;
            int line = 1;
            int column = 1;
            for (int offset = 0; offset < text.Length; offset++)
            {
                if (text[offset] == '.')
                {
                    // The check comes before adding, so at most MaximumCandidates entries are
                    // built and the call throws instead of returning a cut-off list.
                    if (result.Count == MaximumCandidates)
                    {
                        throw new BraillePreparationException(
                            "Oltre cinquantamila punti nel testo: suddividere il documento prima della revisione. Nessun elenco parziale viene accettato.");
                    }

                    // The window is 35 units before and 35 after the period. Example: offset 50
                    // gives start 15 and end 86, with the period at context index 35.
                    int start = Math.Max(0, offset - 35);
                    int end = Math.Min(text.Length, offset + 36);
                    // A window edge on a low surrogate is widened by one, so the context never
                    // splits a surrogate pair.
                    if (start > 0 && char.IsLowSurrogate(text[start]))
                    {
                        start--;
                    }

                    if (end < text.Length && char.IsLowSurrogate(text[end]))
                    {
                        end++;
                    }

                    // Each replacement keeps the length unchanged, so ContextPointOffset still
                    // points at the period.
                    string context = text[start..end].Replace('\r', ' ').Replace('\n', ' ');
                    result.Add(new BraillePeriodCandidate(
                        new BrailleAbbreviationPoint(paragraphIndex + 1, offset),
                        line,
                        column,
                        context,
                        offset - start));
                }

                // CR, LF and CRLF each represent one line: adjacent CRLF sequences are not doubled.
                if (text[offset] == '\r')
                {
                    line++;
                    column = 1;
                }
                else if (text[offset] == '\n')
                {
                    // LF right after CR is not counted again, because the CR has already advanced
                    // the line.
                    if (offset == 0 || text[offset - 1] != '\r')
                    {
                        line++;
                    }

                    column = 1;
                }
                else if (!char.IsLowSurrogate(text[offset]))
                {
                    column++;
                }
            }
        }

        return result.AsReadOnly();
    }

    internal static DocumentContent ApplyAbbreviationMarks(DocumentContent source, BrailleEditorialReview review)
    {
        Validate(source, review);
        Dictionary<int, BrailleAbbreviationPoint[]> groups = review.AbbreviationPoints.GroupBy(point => point.Paragraph)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var paragraphs = source.Paragraphs.Select((paragraph, index) =>
        {
            if (!groups.TryGetValue(index + 1, out BrailleAbbreviationPoint[]? points))
            {
                return paragraph;
            }

            // The runs must concatenate to exactly Text, because the new runs are cut from the
            // replaced text by running length; any mismatch would shift formatting onto the wrong
            // characters.
            if (paragraph.Runs is not null && string.Concat(paragraph.Runs.Select(run => run.Text)) != paragraph.Text)
            {
                throw new BraillePreparationException("Le sequenze formattate non corrispondono al testo da rivedere.");
            }

            char[] characters = paragraph.Text.ToCharArray();
            foreach (BrailleAbbreviationPoint point in points)
            {
                // Validate has already proved each offset is in range and holds '.', so this write
                // never falls outside the array and never overwrites another character.
                characters[point.CharacterOffset] = '⠄';
            }

            string text = new(characters);
            int offset = 0;
            InlineSpan[]? runs = paragraph.Runs is null
                ? null
                : paragraph.Runs.Select(run =>
                {
                    // A single char is swapped for a single char, so every run keeps its length
                    // and offset walks the new text in step with the old runs. Example: runs "Dr"
                    // and ". Rossi" with a mark at offset 2 give "Dr" and "⠄ Rossi".
                    InlineSpan copy = run with { Text = text[offset..(offset + run.Text.Length)] };
                    offset += run.Text.Length;
                    return copy;
                }).ToArray();
            return paragraph with { Text = text, Runs = runs };
        }).ToArray();
        return source with { Paragraphs = paragraphs };
    }

    /// <summary>Serializes the review as canonical JSON after checking it against the source.</summary>
    public static byte[] Serialize(DocumentContent source, BrailleEditorialReview review)
    {
        Validate(source, review);
        // The review goes back through Create, so the written JSON is always in canonical order
        // and the schema matches the markers present.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
            Create(source, review.AbbreviationPoints, review.OriginalPages), Json);
        if (bytes.Length > MaximumReviewBytes)
        {
            throw new BraillePreparationException("Revisione oltre il limite di due megabyte.");
        }

        return bytes;
    }

    /// <summary>Reads a JSON review, rejects unknown fields, and checks the version and all markers.</summary>
    public static BrailleEditorialReview Read(DocumentContent source, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[16 * 1024];
        int read;
        while ((read = stream.Read(chunk)) > 0)
        {
            if (buffer.Length + read > MaximumReviewBytes)
            {
                throw new BraillePreparationException("Revisione oltre il limite di due megabyte.");
            }

            buffer.Write(chunk, 0, read);
        }

        try
        {
            byte[] bytes = buffer.ToArray();
            // Accept the UTF-8 BOM used by many editors; unknown fields and trailing content remain invalid.
            int start = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? 3 : 0;
            // A literal JSON null becomes a JsonException and so gives the same user-facing error
            // as any other malformed file.
            BrailleEditorialReview review = JsonSerializer.Deserialize<BrailleEditorialReview>(bytes.AsSpan(start), Json)
                ?? throw new JsonException("Revisione vuota.");
            Validate(source, review);
            // Rewrite in canonical order, so equivalent files produce the same review artifact.
            return Create(source, review.AbbreviationPoints, review.OriginalPages);
        }
        catch (JsonException exception)
        {
            throw new BraillePreparationException(
                "File di revisione JSON non valido o con campi sconosciuti.", exception);
        }
    }
}
