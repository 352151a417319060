/*
 * Rebuilds an embedded subdocument after its paragraphs are edited, and returns both the new bytes
 * and byte patches that reproduce them from the original child. The child is wrapped in a
 * temporary EBIBLOS3 frame with local style definitions inserted after its RVF header, and the
 * frame must parse back to exactly the original paragraphs. The edited paragraphs then go through
 * the conservative rewriter, and the temporary definitions are stripped out again. Changed text
 * fragments are paired record by record to build the patches, which must replay onto the untouched
 * child to give the normalized result.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal static class SubdocumentRebuilder
{
    /// <summary>
    /// Both the incoming child and the rebuilt child are limited to one MiB (1,048,576 bytes).
    /// </summary>
    private const int MaximumSubdocumentBytes = 1048576;

    /// <summary>
    /// No byte order mark is emitted, and invalid byte sequences throw instead of being silently
    /// replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Copies the raw bytes of each ledger entry with record type -9 and subtype 1, 2 or 9, in
    /// ledger order, so the copies outlive the source buffer.
    /// </summary>
    internal static IReadOnlyList<byte[]> ExtractStyleBytes(byte[] source, EbiblosRecoveryLedger ledger)
        => ledger.Entries
            .Where(e => e.RecordType == -9 && e.Subtype is 1 or 2 or 9)
            .Select(e => source.AsSpan(e.SourceByteOffset, e.SourceByteLength).ToArray())
            .ToArray();

    /// <summary>
    /// Reads only the first CRLF-terminated line and splits it on single spaces, so a doubled space
    /// adds an empty field. It requires exactly seven fields, and the seventh must parse as an int.
    /// </summary>
    private static int RvfLength(byte[] source)
    {
        int end = source.AsSpan().IndexOf("\r\n"u8);
        if (end < 0) throw new InvalidDataException("Collezione di stile senza intestazione.");
        string[] header = Utf8.GetString(source, 0, end).Split(' ');
        if (header.Length != 7 || !int.TryParse(header[6], out int length)) throw new InvalidDataException("Intestazione della collezione non verificata.");
        return length;
    }

    internal static RebuildResult BuildSubdocument(
        byte[] childSource,
        IReadOnlyList<Paragraph> originalParagraphs,
        IReadOnlyList<Paragraph> editedParagraphs,
        IReadOnlyList<byte[]> localTemplateDefinitions)
    {
        if (childSource.Length > MaximumSubdocumentBytes)
            throw new InvalidDataException("Sottodocumento oltre un MiB.");
        EbiblosRecoveryResult verified = EbiblosTextRecovery.RecoverNested(childSource, null, 10000, 100000, 500000, null);
        // Collects the subtypes of the child's own -9 entries, using the same 1, 2 or 9 filter as
        // ExtractStyleBytes.
        HashSet<int> localKinds = verified.Ledger.Entries.Where(e => e.RecordType == -9 && e.Subtype is 1 or 2 or 9).Select(e => e.Subtype!.Value).ToHashSet();
        byte[] verificationDefinitions = localTemplateDefinitions.Where(record =>
        {
            // Keeps a supplied record only if its seventh header field is not in localKinds; a
            // malformed record throws here and aborts the rebuild. The kept records are
            // concatenated into one block.
            return !localKinds.Contains(RvfLength(record));
        }).ToArray().SelectMany(record => record).ToArray();
        // The offset just past the first CRLF; a missing CRLF gives -1 + 2 = 1, which the next
        // check rejects.
        int rvfHeaderEnd = childSource.AsSpan().IndexOf("\r\n"u8) + 2;
        if (rvfHeaderEnd < 2) throw new InvalidDataException("Versione RVF del sottodocumento assente.");
        using MemoryStream document = new();
        // Frame layout: 10-byte signature, 4-byte little-endian length, embedded bytes, child
        // header, verification definitions, rest of the child.
        document.Write("EBIBLOS3\r\n"u8);
        byte[] embedded = Utf8.GetBytes("<Biblos/>");
        document.Write(ByteSpliceWriter.LittleEndian(embedded.Length));
        document.Write(embedded);
        document.Write(childSource.AsSpan(0, rvfHeaderEnd));
        document.Write(verificationDefinitions);
        document.Write(childSource.AsSpan(rvfHeaderEnd));
        byte[] framed = document.ToArray();
        EbiblosRecoveryResult framedResult = EbiblosTextRecovery.FromBytes(framed, true);
        // Serializing both paragraph lists to JSON gives an exact structural comparison; any
        // notes, tables or images also reject the frame.
        if (JsonSerializer.Serialize(framedResult.Document.Paragraphs) != JsonSerializer.Serialize(originalParagraphs)
            || framedResult.Document.Notes is { Count: > 0 }
            || framedResult.Document.Tables is { Count: > 0 }
            || framedResult.Document.Images is { Count: > 0 })
            throw new InvalidDataException("Gli stili locali o ereditati non riproducono esattamente il contenuto annidato originale.");
        EbiblosBibliographicRewriteResult rewritten = EbiblosStructuredLinkedSourceTextWriter
            .FromEditedDocumentWithConservativeFallback(framed, framedResult.Document with { Paragraphs = editedParagraphs });
        if (rewritten.ChangedBibliographicFields != 0) throw new InvalidDataException("Il sottodocumento non può introdurre metadati bibliografici.");
        // 14 is the 10-byte signature plus the 4-byte length field.
        int embeddedStart = 14 + embedded.Length;
        // Uses the embedded length stored in the rewritten bytes, not the one written here, to
        // find where the nested child starts.
        int nestedStart = 14 + checked((int)BinaryPrimitives.ReadUInt32LittleEndian(rewritten.Bytes.AsSpan(10, 4)));
        Span<byte> nested = rewritten.Bytes.AsSpan(nestedStart);
        if (!nested[..rvfHeaderEnd].SequenceEqual(childSource.AsSpan(0, rvfHeaderEnd))
            || nested.Length < rvfHeaderEnd + verificationDefinitions.Length
            || !nested.Slice(rvfHeaderEnd, verificationDefinitions.Length).SequenceEqual(verificationDefinitions))
            throw new InvalidDataException("Le sole definizioni temporanee di verifica non sono rimaste immutabili.");
        using MemoryStream normalized = new();
        // Drops the verification definitions so the normalized child has the original header
        // followed directly by the rewritten body.
        normalized.Write(nested[..rvfHeaderEnd]);
        normalized.Write(nested[(rvfHeaderEnd + verificationDefinitions.Length)..]);
        byte[] normalizedChild = normalized.ToArray();
        if (normalizedChild.Length > MaximumSubdocumentBytes)
            throw new InvalidDataException("Il nuovo sottodocumento supera un MiB.");
        // Records with a non-negative type are paired by index, so their count must not change.
        EbiblosRecoveryEntry[] originalEntries = framedResult.Ledger.Entries.Where(e => e.RecordType is >= 0).ToArray();
        EbiblosRecoveryEntry[] rewrittenEntries = rewritten.Recovery.Ledger.Entries.Where(e => e.RecordType is >= 0).ToArray();
        if (originalEntries.Length != rewrittenEntries.Length) throw new InvalidDataException("Numero dei record annidati modificato.");
        List<BytePatch> patches = [];
        for (int index = 0; index < originalEntries.Length; index++)
        {
            // Only non-empty "testo" segments are compared, matched by position within each
            // record.
            EbiblosRecoverySegment[] before = originalEntries[index].Segments.Where(x => x.Role == "testo" && x.SourceByteLength > 0).ToArray();
            EbiblosRecoverySegment[] after = rewrittenEntries[index].Segments.Where(x => x.Role == "testo" && x.SourceByteLength > 0).ToArray();
            if (before.Length != after.Length) throw new InvalidDataException("Numero dei frammenti annidati modificato.");
            for (int part = 0; part < before.Length; part++)
            {
                EbiblosRecoverySegment original = before[part];
                EbiblosRecoverySegment replacement = after[part];
                if (!framed.AsSpan(original.SourceByteOffset, original.SourceByteLength).SequenceEqual(rewritten.Bytes.AsSpan(replacement.SourceByteOffset, replacement.SourceByteLength)))
                {
                    // Maps a frame offset back to a child offset. With the 9-byte "<Biblos/>",
                    // embeddedStart is 23; with 40 definition bytes, frame offset 100 becomes
                    // child offset 37.
                    int relative = checked(original.SourceByteOffset - embeddedStart - verificationDefinitions.Length);
                    if (relative < rvfHeaderEnd) throw new InvalidDataException("Una patch annidata invade la versione o gli stili temporanei.");
                    patches.Add(new BytePatch(relative, original.SourceByteLength, rewritten.Bytes.AsSpan(replacement.SourceByteOffset, replacement.SourceByteLength).ToArray()));
                }
            }
        }
        // Each changed fragment the rewriter reports must correspond to exactly one patch.
        if (patches.Count != rewritten.ChangedFragments)
            throw new InvalidDataException("Le patch non riproducono esattamente il figlio verificato senza aggiunte di stili o altre modifiche.");
        byte[] replayed = ByteSpliceWriter.ReplaceSameLengthFragments(childSource, patches, MaximumSubdocumentBytes);
        // Replaying the patches on the original child must give the same bytes as the normalized
        // rewrite.
        if (!replayed.AsSpan().SequenceEqual(normalizedChild))
            throw new InvalidDataException("Le patch non riproducono esattamente il figlio verificato senza aggiunte di stili o altre modifiche.");
        return new RebuildResult(normalizedChild, patches.AsReadOnly(), patches.Count);
    }
}
