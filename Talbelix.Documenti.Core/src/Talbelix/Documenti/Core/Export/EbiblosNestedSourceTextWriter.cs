using System.Security.Cryptography;
using System.Text.Json;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Text of a source that holds nested notes and tables: the body goes through the verified composed
/// writer, each changed child is rebuilt on its own with the parent's styles and
/// put back into its own frame, updating the lengths.
/// </summary>
public static class EbiblosNestedSourceTextWriter
{
    public static EbiblosBibliographicRewriteResult FromEditedDocumentWithConservativeFallback(
        byte[] originalBytes, DocumentContent edited, bool verify = true)
    {
        ArgumentNullException.ThrowIfNull(originalBytes);
        ArgumentNullException.ThrowIfNull(edited);
        if (originalBytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
        var source = originalBytes.ToArray();
        var original = EbiblosTextRecovery.FromBytes(source, true).Document;
        if (original.Notes?.Count != edited.Notes?.Count || original.Tables?.Count != edited.Tables?.Count
            || (original.Notes ?? []).Any(note => edited.Notes!.Count(n => n.Id == note.Id) != 1)
            || (original.Tables ?? []).Any(table => edited.Tables!.Count(t => t.Id == table.Id) != 1))
            throw new InvalidDataException("Conservare le note e le tabelle originali.");
        // The body goes first, with the children as they are, through the full composed profile;
        // note and table carriers are kept byte for byte.
        var bodyEdited = edited with { Notes = original.Notes, Tables = original.Tables };
        var body = EbiblosVariableTextWriter.RewriteEditedText(source, bodyEdited, true, true, true, true, true, true, true, true);
        var current = body.Recovery;
        var styles = SubdocumentRebuilder.ExtractStyleBytes(body.Bytes, current.Ledger);
        var edits = new List<BytePatch>(); var changed = 0; long childBytes = 0;
        foreach (var note in current.Document.Notes ?? [])
        {
            var target = edited.Notes!.Single(n => n.Id == note.Id);
            if (Json(note.Paragraphs) == Json(target.Paragraphs)) continue;
            var entry = current.Ledger.Entries.Single(e => e.RecordType is RvfNoteRecovery.Footnote or RvfNoteRecovery.Endnote && note.Id == "ebiblos-note-" + e.RecordNumber);
            var frame = ByteSpliceWriter.Read(body.Bytes, entry, current.RvfVersion);
            var rebuilt = SubdocumentRebuilder.BuildSubdocument(frame.EmbeddedRvf.ToArray(), note.Paragraphs, target.Paragraphs, styles);
            childBytes += rebuilt.Bytes.Length; changed += rebuilt.ChangedFragments;
            // Only the binary framing (query 2) carries a length prefix before the child.
            if (frame.Query == 2) edits.Add(new(frame.EmbeddedSourceByteOffset - 4, 4, ByteSpliceWriter.LengthPrefix(rebuilt.Bytes.Length)));
            ByteSpliceWriter.AddReplacements(edits, rebuilt.Patches, frame.EmbeddedSourceByteOffset, frame.Query == 0);
        }
        foreach (var table in current.Document.Tables ?? [])
        {
            var target = edited.Tables!.Single(t => t.Id == table.Id);
            if (Json(table) == Json(target)) continue;
            var entry = current.Ledger.Entries.Single(e => e.RecordType == RvfTableRecovery.RecordType && table.Id == "ebiblos-table-" + e.RecordNumber);
            var decoded = ByteSpliceWriter.ReadTable(body.Bytes, entry, current.RvfVersion);
            var component = decoded.Frame.ComponentBytes.ToArray();
            var before = DocumentTableLayout.Analyze(table); var after = DocumentTableLayout.Analyze(target);
            // Cells are matched to their native frames by position, so the grids must be the same.
            if (before.Anchors.Count != decoded.Cells.Count || after.Anchors.Count != before.Anchors.Count
                || Json(table with { Rows = [] }) != Json(target with { Rows = [] })) throw new InvalidDataException("Struttura della tabella originale alterata.");
            var componentEdits = new List<BytePatch>();
            for (var anchor = 0; anchor < before.Anchors.Count; anchor++)
            {
                if (Json(before.Anchors[anchor].Cell) == Json(after.Anchors[anchor].Cell)) continue;
                var cell = decoded.Cells[anchor];
                if (!cell.HasEmbeddedData || !cell.Component.TryGetProperty("c.Data", out var data)) throw new InvalidDataException("Cella senza documento annidato modificabile.");
                var rebuilt = SubdocumentRebuilder.BuildSubdocument(cell.EmbeddedRvf.ToArray(), before.Anchors[anchor].Cell.Paragraphs, after.Anchors[anchor].Cell.Paragraphs, styles);
                childBytes += rebuilt.Bytes.Length; changed += rebuilt.ChangedFragments;
                // c.Data holds the child twice framed: the Delphi binary length (child + 4) and the
                // child's own UInt32 length.
                componentEdits.Add(new(data.Value.PayloadByteOffset - 4, 4, ByteSpliceWriter.LengthPrefix(checked(rebuilt.Bytes.Length + 4))));
                componentEdits.Add(new(data.Value.PayloadByteOffset, 4, ByteSpliceWriter.LengthPrefix(rebuilt.Bytes.Length)));
                ByteSpliceWriter.AddReplacements(componentEdits, rebuilt.Patches, data.Value.PayloadByteOffset + 4, false);
            }
            if (componentEdits.Count == 0) throw new InvalidDataException("Modifica della tabella fuori dal testo delle celle.");
            var rewritten = ByteSpliceWriter.Apply(component, componentEdits, 2 * 1024 * 1024);
            if (decoded.Frame.Query == 2) edits.Add(new(decoded.Frame.ComponentSourceByteOffset - 4, 4, ByteSpliceWriter.LengthPrefix(rewritten.Length)));
            ByteSpliceWriter.AddReplacements(edits, componentEdits, decoded.Frame.ComponentSourceByteOffset, decoded.Frame.Query == 0);
        }
        if (childBytes > 4 * 1024 * 1024) throw new InvalidDataException("Budget complessivo dei figli oltre quattro MiB.");
        if (edits.Count == 0) return body;
        var bytes = ByteSpliceWriter.Apply(body.Bytes, edits, 32 * 1024 * 1024);
        var recovery = EbiblosTextRecovery.FromBytes(bytes, true);
        // The written children must read back as requested, text and runs alike.
        if (verify && (Json(recovery.Document.Notes) != Json(edited.Notes) || Json(recovery.Document.Tables) != Json(edited.Tables)))
            throw new InvalidDataException("Le note o le tabelle riscritte non corrispondono alla richiesta.");
        return body with { Bytes = bytes, ResultSha256 = Convert.ToHexString(SHA256.HashData(bytes)), ChangedFragments = body.ChangedFragments + changed, Recovery = recovery };
    }

    private static string Json<T>(T value) => JsonSerializer.Serialize(value);
}
