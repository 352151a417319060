using System.Buffers;
using System.IO.Compression;

namespace Talbelix.Documenti.Core;

/// <summary>Posizione di un testo nel contenuto del documento.</summary>
public sealed record DocumentTextAddress(
    DocumentTextScope Scope,
    string OwnerId,
    int ParagraphIndex,
    int RowIndex = -1,
    int CellIndex = -1,
    int ColumnIndex = -1)
{
    /// <summary>
    /// Indexes are zero-based and shown plus one, so ParagraphIndex 0 reads as "paragrafo 1".
    /// RowIndex and ColumnIndex keep their -1 default outside tables; CellIndex is not part of the
    /// text.
    /// </summary>
    public string Description => Scope switch
    {
        DocumentTextScope.Body => $"Corpo, paragrafo {ParagraphIndex + 1}",
        DocumentTextScope.Note => $"Nota {OwnerId}, paragrafo {ParagraphIndex + 1}",
        DocumentTextScope.TableCell =>
            $"Tabella {OwnerId}, riga {RowIndex + 1}, colonna {ColumnIndex + 1}, paragrafo {ParagraphIndex + 1}",
        _ => throw new ArgumentOutOfRangeException(nameof(Scope)),
    };
}

/// <summary>Ambito della ricerca.</summary>
public sealed record DocumentSearchOptions(
    bool Body = true,
    bool Notes = true,
    bool Tables = true,
    bool WholeWords = false);

/// <summary>Occorrenza individuata e motivo dell'eventuale protezione.</summary>
public sealed record DocumentTextOccurrence(
    DocumentTextAddress Address,
    int RuleNumber,
    int Utf16Index,
    int Length,
    string Value,
    string Replacement,
    bool CanReplace,
    string ProtectionReason);

/// <summary>Anteprima serializzata con l'hash SHA-256 del documento sorgente.</summary>
public sealed class DocumentSearchPreview
{
    private readonly byte[] _result;

    /// <summary>Hash SHA-256 del documento.</summary>
    public string DocumentSha256 { get; }

    /// <summary>Occorrenze trovate, comprese quelle da non sostituire.</summary>
    public IReadOnlyList<DocumentTextOccurrence> Occurrences { get; }

    /// <summary>Numero di occorrenze modificate.</summary>
    public int ChangedOccurrences { get; }

    /// <summary>Numero di corrispondenze Unicode saltate.</summary>
    public int SkippedUnicodeMatches { get; }

    /// <summary>Numero di occorrenze non sostituibili.</summary>
    public int ProtectedOccurrences =>
        Occurrences.Count(static occurrence => !occurrence.CanReplace);

    internal DocumentSearchPreview(
        string sha256,
        DocumentContent result,
        List<DocumentTextOccurrence> occurrences,
        int changed,
        int skipped)
    {
        DocumentSha256 = sha256;
        // AsReadOnly wraps the caller's list rather than copying it, so later changes to that list
        // show through Occurrences.
        Occurrences = occurrences.AsReadOnly();
        ChangedOccurrences = changed;
        SkippedUnicodeMatches = skipped;
        // The content is serialized once here, so later changes to the passed instance do not
        // reach the preview, and each CreateCopy call deserializes a separate instance.
        _result = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result);
        // The limit is applied to the UTF-8 JSON bytes, not to the document's text length: 64 *
        // 1024 * 1024 = 67,108,864 bytes, so a preview serializing to 67,108,865 bytes is
        // rejected.
        if (_result.Length > 64 * 1024 * 1024)
        {
            throw new InvalidDataException("Anteprima oltre 64 MiB: suddividere il documento.");
        }
    }

    /// <summary>Ricostruisce una copia del contenuto dell'anteprima.</summary>
    public DocumentContent CreateCopy() =>
        System.Text.Json.JsonSerializer.Deserialize<DocumentContent>(_result)
        ?? throw new InvalidDataException("Anteprima non leggibile.");
}
