using System.Text.Json.Serialization;
using BrailleColumnTablePreparation;

namespace Talbelix.Documenti.Core.Braille;

/// <summary>Hash del file di tabella usato o esplicitamente consentito dal motore.</summary>
public sealed record BrailleTableEvidence(string FileName, string Sha256);

/// <summary>Esito diagnostico della traduzione, senza token o percorsi locali dell'utente.</summary>
public sealed record BrailleReport(
    string LibraryVersion,
    int NativeCharacterSize,
    string LibrarySha256,
    string MainTable,
    IReadOnlyList<BrailleTableEvidence> Tables,
    int SourceLines,
    int MaximumCellsInLine,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Profilo matematico usato nel trascritto, se presente.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MathProfileId { get; init; }

    /// <summary>Profilo chimico usato nel trascritto, se presente.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ChemistryProfileId { get; init; }

    /// <summary>Hash del motore usato per matematica e chimica.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MathEngineSha256 { get; init; }
}

/// <summary>Testo Braille Unicode finale con il relativo rapporto diagnostico.</summary>
public sealed record BraillePreview(string UnicodeText, BrailleReport Report)
{
    /// <summary>Formato richiesto per l'esportazione di un file di testo Braille.</summary>
    public const string ExportExtension = ".braille.txt";

    /// <summary>Separazioni sillabiche riga per riga.</summary>
    internal IReadOnlyList<HyphenationLine> HyphenationLines { get; init; }

    /// <summary>
    /// Posizione dei URL web nel testo Braille finale, con la stessa cadenza di
    /// <see cref="HyphenationLines"/>.
    /// </summary>
    internal IReadOnlyList<BrailleWebAddressBreaks> WebAddressLines { get; init; }

    /// <summary>Descrive l'esito senza dichiarare conformità o stampabilità non verificate.</summary>
    public string DescribeForReview()
    {
        // The summary lists engine version, main table, source line count and longest line in
        // cells, then appends every warning joined by single spaces; with no warnings the text
        // ends in a trailing space after "celle.". Tables, library hash and native character size
        // are never included, so this string alone cannot identify which table files were used. It
        // also states no compliance or printability claim, matching the method's documented
        // intent, so any added wording should keep to facts already present in the report.
        return $"Anteprima Braille Unicode. Motore Liblouis {Report.LibraryVersion}. " +
            $"Tabella {Report.MainTable}. {Report.SourceLines} righe sorgente. " +
            $"Riga più lunga: {Report.MaximumCellsInLine} celle. " +
            string.Join(" ", Report.Warnings);
    }
}

/// <summary>Errore ufficiale mostrabile all'utente se il bridge non può essere preparato.</summary>
public sealed class BraillePreparationException : Exception
{
    /// <summary>Crea un errore con messaggio già formulato in italiano.</summary>
    public BraillePreparationException(string message) : base(message) { }

    /// <summary>Crea un errore preservando la causa tecnica.</summary>
    public BraillePreparationException(string message, Exception inner) : base(message, inner) { }
}
