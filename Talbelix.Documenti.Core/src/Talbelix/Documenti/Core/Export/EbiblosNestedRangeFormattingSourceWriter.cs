/*
 * Rewrites an eBiblos source so that changes to character formatting inside notes and table cells
 * reach their embedded RVF children, and returns the result together with the proofs needed to
 * re-check it. It first hands the whole edit to EbiblosMultiPayloadRangeFormattingSourceWriter,
 * and only when that throws InvalidDataException does it take the nested path. On that path the
 * body must be unchanged, and a prestage copy keeps every nested paragraph's original runs so it
 * can go through the multi-payload writer. Each changed note or cell child is then wrapped in a
 * temporary envelope, rewritten by EbiblosRangeFormattingSourceWriter, reduced to minimal byte
 * patches and spliced back with any length fields it needs. RequireCurrent rebuilds every check
 * from the stored result, and the builder calls it on its own output before returning. The only
 * shared state is the read-only Provenance key list; rejections are raised as
 * InvalidDataException.
 */
using System.Buffers.Binary;
using BrailleColumnTablePreparation;
using CompoundFile;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Export;

/// <summary>
/// Scrive intervalli di formattazione annidati solo dentro note o celle di tabella, restituendo
/// il contenitore aggiornato.
/// </summary>
public static partial class EbiblosNestedRangeFormattingSourceWriter
{
  /// <summary>
  /// Serializes with the default System.Text.Json options; the file compares documents, paragraph
  /// lists and metadata by comparing these JSON strings, so two values count as equal here exactly
  /// when their serialized forms match.
  /// </summary>
  private static string ToJson(object value)
  {
    return System.Text.Json.JsonSerializer.Serialize(value);
  }

  /// <summary>
  /// Convert.ToHexString yields uppercase hex, so every stored hash string must be produced by this
  /// same helper for the equality checks to hold.
  /// </summary>
  private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

  /// <summary>
  /// Places a raw child in a throwaway container of its own: the fixed ASCII header, the length of
  /// a minimal XML body, that body, and then the child, so that whole-file readers such as
  /// EbiblosTextRecovery.FromBytes can parse it.
  /// </summary>
  private static byte[] WrapInEnvelope(byte[] payload)
  {
    using var m = new MemoryStream();
    m.Write("EBIBLOS3\r\n"u8);
    ReadOnlySpan<byte> body = "<Biblos/>"u8;
    m.Write(ByteSpliceWriter.A(body.Length)); m.Write(body); m.Write(payload);
    return m.ToArray();
  }

  /// <summary>
  /// Any change to any serialized property of the edited document changes this hash, which is how
  /// RequireCurrent detects that a prepared result no longer matches the request.
  /// </summary>
  private static string Fingerprint(DocumentContent document)
  {
    return Sha256Hex(System.Text.Encoding.UTF8.GetBytes(ToJson(document)));
  }

  /// <summary>
  /// Reverses WrapInEnvelope by skipping the 10-byte header, the 4-byte length and the XML body,
  /// and returns whatever follows as the child.
  /// </summary>
  private static byte[] UnwrapEnvelope(byte[] envelope)
  {
    // Fourteen bytes is the smallest envelope there can be: the 10-byte header plus the 4-byte
    // length field.
    if (envelope.Length < 14)
    {
      throw new InvalidDataException("Envelope di verifica incompleto.");
    }

    // A stored length above int.MaxValue makes the checked cast throw OverflowException, not
    // InvalidDataException.
    var xmlLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(envelope.AsSpan(10, 4)));
    // An empty XML body is rejected, while a body that runs right to the end is accepted and
    // leaves an empty payload.
    if (xmlLength < 1 || xmlLength > envelope.Length - 14)
    {
      throw new InvalidDataException("Lunghezza XML di verifica non valida.");
    }

    // The payload starts right after the XML body; for example, an xmlLength of 9 puts the first
    // payload byte at offset 23.
    return envelope.AsSpan(14 + xmlLength).ToArray();
  }

  /// <summary>
  /// The nested path accepts only edits where the body paragraphs are unchanged and notes, tables,
  /// rows, cells, paragraphs and text keep their shape, so that only runs inside notes or cells
  /// differ.
  /// </summary>
  public static EbiblosNestedRangeFormattingRewriteResult FromEditedDocumentWithConservativeFallback(byte[] originalBytes, DocumentContent edited)
  {
    ArgumentNullException.ThrowIfNull(originalBytes);
    ArgumentNullException.ThrowIfNull(edited);
    // Containers over 32 MiB are refused before any parsing; the final splice uses the same cap.
    if (originalBytes.Length > 32 * 1024 * 1024)
    {
      throw new InvalidDataException("Sorgente eBiblos oltre32MiB.");
    }

    DocumentModel.Validate(edited);
    // The fingerprint is taken from the request as given, before bibliography normalization, and
    // RequireCurrent compares it against the same raw request.
    var fingerprint = Fingerprint(edited);
    // Works on a copy, so the caller's array is never passed to the writers.
    var source = originalBytes.ToArray();
    try
    {
      // Only InvalidDataException sends control to the nested path; any other exception
      // propagates. A successful delegate is returned with all four nested counters at zero and no
      // scopes, which is the shape RequireCurrent's zero-scope branch expects.
      var delegated = EbiblosMultiPayloadRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, edited);
      return new EbiblosNestedRangeFormattingRewriteResult(delegated, delegated.CanonicalDocument, fingerprint, 0, 0, 0, 0);
    }
    catch (InvalidDataException)
    {
    }

    // The source is recovered in full here to provide the original nested runs for the prestage
    // and to prove that the source is completely represented.
    var sourceRecovery = EbiblosTextRecovery.FromBytes(source, true);
    EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(source, sourceRecovery.Document, true);
    if (sourceRecovery.Issues.Count != 0 || sourceRecovery.OmittedRecordTypes.Count != 0 || sourceRecovery.UnresolvedTags != 0 ||
        sourceRecovery.Formatting?.OmittedProperties.Count > 0)
    {
      throw new InvalidDataException("La sorgente annidata deve essere interamente rappresentata.");
    }

    // The body paragraphs must match the source exactly, because the nested path never changes the
    // body; any body edit is left to the delegate that has just failed.
    if (ToJson(sourceRecovery.Document.Paragraphs) != ToJson(edited.Paragraphs))
    {
      throw new InvalidDataException("Il nuovo profilo annidato conserva invariato il corpo; le operazioni precedenti restano delegate.");
    }

    // The prestage is the edited document with every note and cell paragraph given back its
    // original runs, so the base rewrite below applies every requested change except the nested
    // formatting.
    var prestage = BuildPrestage(sourceRecovery.Document, edited);
    var baseRewrite = EbiblosMultiPayloadRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(source, prestage);
    var baseRecovery = baseRewrite.Recovery;
    // Changed notes and cells are detected against the bibliography-normalized request, since the
    // base recovery is compared in that form.
    var requested = DocumentNormalizer.NormalizeBibliography(edited);
    var patches = new List<BytePatch>();
    var scopes = new List<EbiblosNestedRangeScopeProof>();
    // Counts every visited child's size, whether or not it changes; for a changed child the size
    // delta is added later, so the total reflects the rewritten size.
    long childBytes = 0;
    foreach (var entry in baseRecovery.Ledger.Entries.Where(e => ByteSpliceWriter.A(e)))
    {
      // Entries of type -204 or -203 go down the note branch and every other entry that passed the
      // filter goes down the table branch.
      if (entry.RecordType is -204 or -203)
      {
        var noteId = "ebiblos-note-" + entry.RecordNumber;
        var baseNote = baseRecovery.Document.Notes.Single(n => n.Id == noteId);
        var requestedNote = requested.Notes.Single(n => n.Id == noteId);
        var frame = ByteSpliceWriter.A(baseRewrite.Bytes, entry, baseRecovery.RvfVersion);
        var child = frame.EmbeddedRvf.ToArray();
        childBytes += child.Length;
        // Notes whose paragraphs already match the request add no scope and no patch.
        if (ToJson(baseNote.Paragraphs) == ToJson(requestedNote.Paragraphs))
        {
          continue;
        }

        var (rangeRewrite, rangeInput, childPatches) = RewriteChild(child, baseNote.Paragraphs, requestedNote.Paragraphs);
        var rewritten = UnwrapEnvelope(rangeRewrite.Bytes);
        // Replaces the old size in the running total with the new one; for example, a 300-byte
        // child rewritten to 320 bytes adds 20 more.
        childBytes += rewritten.Length - child.Length;
        scopes.Add(new EbiblosNestedRangeScopeProof("note", noteId, entry.RecordNumber, -1, -1, Sha256Hex(child), Sha256Hex(rewritten), child,
          rangeRewrite, rangeInput));
        // When frame.Query is 2 and the child's size changed, the four bytes just before the
        // embedded child are overwritten with the new child length; for other Query values no
        // length patch is added here.
        if (frame.Query == 2 && rewritten.Length != child.Length)
        {
          patches.Add(new BytePatch(frame.EmbeddedSourceByteOffset - 4, 4, ByteSpliceWriter.A(rewritten.Length)));
        }

        ByteSpliceWriter.A(patches, childPatches, frame.EmbeddedSourceByteOffset, frame.Query == 0);
      }
      else
      {
        var tableId = "ebiblos-table-" + entry.RecordNumber;
        var baseTable = baseRecovery.Document.Tables.Single(t => t.Id == tableId);
        var requestedTable = requested.Tables.Single(t => t.Id == tableId);
        var decoded = ByteSpliceWriter.a(baseRewrite.Bytes, entry, baseRecovery.RvfVersion);
        var component = decoded.Frame.ComponentBytes.ToArray();
        var componentPatches = new List<BytePatch>();
        var baseAnchors = DocumentTableLayout.Analyze(baseTable).Anchors;
        var requestedAnchors = DocumentTableLayout.Analyze(requestedTable).Anchors;
        // Cells are matched by position, so the decoded native cells and the anchors of both base
        // and requested tables must have the same count.
        if (decoded.Cells.Count != baseAnchors.Count || baseAnchors.Count != requestedAnchors.Count)
        {
          throw new InvalidDataException("Anchor della tabella non corrispondenti.");
        }

        // Each native cell must have exactly the row, column and spans of the anchor at the same
        // index in both tables, and must carry embedded data; any geometry change makes the nested
        // path throw.
        for (var c = 0; c < baseAnchors.Count; c++)
        {
          var cell = decoded.Cells[c];
          if (cell.Row != baseAnchors[c].RowIndex || cell.Column != baseAnchors[c].ColumnIndex || cell.RowSpan != baseAnchors[c].RowSpan ||
              cell.ColumnSpan != baseAnchors[c].ColumnSpan || cell.Row != requestedAnchors[c].RowIndex ||
              cell.Column != requestedAnchors[c].ColumnIndex || cell.RowSpan != requestedAnchors[c].RowSpan ||
              cell.ColumnSpan != requestedAnchors[c].ColumnSpan || !cell.HasEmbeddedData)
          {
            throw new InvalidDataException("Geometria della cella modificata o contenuto assente.");
          }

          var child = cell.EmbeddedRvf.ToArray();
          childBytes += child.Length;
          if (ToJson(baseAnchors[c].Cell.Paragraphs) == ToJson(requestedAnchors[c].Cell.Paragraphs))
          {
            continue;
          }

          var (rangeRewrite, rangeInput, childPatches) = RewriteChild(child, baseAnchors[c].Cell.Paragraphs, requestedAnchors[c].Cell.Paragraphs);
          var rewritten = UnwrapEnvelope(rangeRewrite.Bytes);
          childBytes += rewritten.Length - child.Length;
          scopes.Add(new EbiblosNestedRangeScopeProof("cell", tableId, entry.RecordNumber, cell.Row, cell.Column, Sha256Hex(child),
            Sha256Hex(rewritten), child, rangeRewrite, rangeInput));
          if (!cell.Component.TryGetProperty("c.Data", out var data))
          {
            throw new InvalidDataException("c.Data nativo assente.");
          }

          var value = data.Value;
          // The c.Data value must be laid out as one byte, a 4-byte little-endian length equal to
          // the child length plus 4, a 4-byte little-endian length equal to the child length, and
          // then the child; for a 100-byte child these fields read 104 and 100 and the payload
          // starts 5 bytes after the value.
          if (value.Kind != DelphiDataKind.Binary || value.PayloadByteOffset != value.SourceByteOffset + 5 ||
              value.PayloadByteLength != child.Length + 4 ||
              BinaryPrimitives.ReadUInt32LittleEndian(component.AsSpan(value.SourceByteOffset + 1, 4)) != child.Length + 4 ||
              BinaryPrimitives.ReadUInt32LittleEndian(component.AsSpan(value.PayloadByteOffset, 4)) != child.Length)
          {
            throw new InvalidDataException("Le lunghezze c.Data non corrispondono al figlio.");
          }

          // Both nested length fields change together; for example, a child rewritten from 100 to
          // 112 bytes gets 116 in the outer field and 112 in the inner one.
          if (rewritten.Length != child.Length)
          {
            componentPatches.Add(new BytePatch(value.PayloadByteOffset - 4, 4, ByteSpliceWriter.A(checked(rewritten.Length + 4))));
            componentPatches.Add(new BytePatch(value.PayloadByteOffset, 4, ByteSpliceWriter.A(rewritten.Length)));
          }

          ByteSpliceWriter.A(componentPatches, childPatches, value.PayloadByteOffset + 4, false);
        }

        // The component is rebuilt only when some cell of this table produced patches;
        // componentPatches is fresh for each table entry.
        if (componentPatches.Count > 0)
        {
          // The rebuilt component is limited to 2 MiB.
          var rebuilt = ByteSpliceWriter.A(component, componentPatches, 2 * 1024 * 1024);
          if (decoded.Frame.Query == 2 && rebuilt.Length != component.Length)
          {
            patches.Add(new BytePatch(decoded.Frame.ComponentSourceByteOffset - 4, 4, ByteSpliceWriter.A(rebuilt.Length)));
          }

          ByteSpliceWriter.A(patches, componentPatches, decoded.Frame.ComponentSourceByteOffset, decoded.Frame.Query == 0);
        }
      }

      // The budget is checked after each carrier, so an oversized run stops before the remaining
      // carriers are processed.
      if (childBytes > 4 * 1024 * 1024 || scopes.Count > 10000)
      {
        throw new InvalidDataException("Budget complessivo dei figli o delle mappe superato.");
      }
    }

    if (childBytes > 4 * 1024 * 1024)
    {
      throw new InvalidDataException("Budget complessivo dei figli oltre quattro MiB.");
    }

    // When the delegate refused the edit and no note or cell child differs from the request, the
    // nested path has nothing of its own to prove, so it refuses as well.
    if (scopes.Count == 0)
    {
      throw new InvalidDataException("Nessun intervallo annidato ammesso.");
    }

    // Applies every collected container patch to the base rewrite's bytes, with the same 32 MiB
    // cap as the input.
    var nestedBytes = ByteSpliceWriter.A(baseRewrite.Bytes, patches, 32 * 1024 * 1024);
    var nestedRecovery = EbiblosTextRecovery.FromBytes(nestedBytes, true);
    EbiblosRecoveryLedgerService.Validate(nestedRecovery.Document, nestedRecovery.Ledger);
    // The patched container must keep the base rewrite's record count and recover with no issues,
    // omitted record types, unresolved tags or omitted formatting properties.
    if (nestedRecovery.Records != baseRecovery.Records || nestedRecovery.Issues.Count != 0 || nestedRecovery.OmittedRecordTypes.Count != 0 ||
        nestedRecovery.UnresolvedTags != 0 || nestedRecovery.Formatting?.OmittedProperties.Count > 0)
    {
      throw new InvalidDataException("Record del contenitore o completezza del recupero alterati.");
    }

    // The nested counters are sums over the scopes, and changed ranges include changed fragments,
    // the same way RequireCurrent recomputes them.
    var result = new EbiblosNestedRangeFormattingRewriteResult(baseRewrite, nestedRecovery.Document, fingerprint,
      scopes.Sum(s => s.RangeRewrite.SplitSourceFragments),
      scopes.Sum(s => s.RangeRewrite.AddedNativeTextRecords),
      scopes.Sum(s => s.RangeRewrite.ChangedFormattingRanges + s.RangeRewrite.ChangedFormattingFragments),
      scopes.Sum(s => s.RangeRewrite.AddedRangeFontStyles + s.RangeRewrite.AddedFontStyles))
    {
      NestedScopes = Array.AsReadOnly(scopes.ToArray()),
      SourceRecovery = sourceRecovery,
      PrestageInput = prestage,
      NestedBytes = nestedBytes,
      NestedRecovery = nestedRecovery
    };
    // The freshly built result is checked by the same routine a caller would use later, so an
    // inconsistent result is never returned.
    RequireCurrent(edited, result);
    return result;
  }

  /// <summary>
  /// Pairs notes and tables by index, not by Id, and gives each nested paragraph the runs of the
  /// original paragraph at the same position.
  /// </summary>
  private static DocumentContent BuildPrestage(DocumentContent original, DocumentContent edited)
  {
    // A null list and an empty list count as different here, because a null count is not equal to
    // zero.
    if (original.Notes?.Count != edited.Notes?.Count || original.Tables?.Count != edited.Tables?.Count)
    {
      throw new InvalidDataException("Conservare note e tabelle.");
    }

    return edited with
    {
      Notes = edited.Notes?.Select((note, n) => note with { Paragraphs = MergeParagraphRuns(original.Notes![n].Paragraphs, note.Paragraphs) })
        .ToArray(),
      Tables = edited.Tables?.Select((table, t) => MergeTableRows(original.Tables![t], table)).ToArray()
    };
  }

  /// <summary>
  /// Rows and cells are paired by index, and each row must keep its cell count; spans are not
  /// compared at this point.
  /// </summary>
  private static DocumentTable MergeTableRows(DocumentTable old, DocumentTable table)
  {
    if (table.Rows.Count != old.Rows.Count)
    {
      throw new InvalidDataException("Righe modificate.");
    }

    return table with
    {
      Rows = table.Rows.Select((row, r) =>
      {
        if (row.Cells.Count != old.Rows[r].Cells.Count)
        {
          throw new InvalidDataException("Celle modificate.");
        }

        return row with
        {
          Cells = row.Cells.Select((cell, c) => cell with { Paragraphs = MergeParagraphRuns(old.Rows[r].Cells[c].Paragraphs, cell.Paragraphs) })
            .ToArray()
        };
      }).ToArray()
    };
  }

  /// <summary>
  /// Rewrites one note or cell child and returns the range rewrite, its input, and byte patches
  /// against the raw child that reproduce the rewritten child exactly.
  /// </summary>
  private static (EbiblosRangeFormattingRewriteResult Rewrite, DocumentContent Input, IReadOnlyList<BytePatch> Patches) RewriteChild(
    byte[] child, IReadOnlyList<Paragraph> original, IReadOnlyList<Paragraph> edited)
  {
    if (child.Length > 1024 * 1024)
    {
      throw new InvalidDataException("Figlio oltre un MiB.");
    }

    // The range writer works on whole containers, so the child is wrapped before it is recovered
    // and rewritten.
    var wrapped = WrapInEnvelope(child);
    var childRecovery = EbiblosTextRecovery.FromBytes(wrapped, true);
    RequireLocalRangeProfile(wrapped, childRecovery);
    // The child must recover to exactly the base paragraphs, and the edit may change neither the
    // paragraph count nor any paragraph's text.
    if (ToJson(childRecovery.Document.Paragraphs) != ToJson(original) || original.Count != edited.Count ||
        original.Where((p, n) => p.Text != edited[n].Text).Any())
    {
      throw new InvalidDataException("Stili locali o testo del figlio non corrispondenti.");
    }

    // The range input is the child's own recovered document with only the paragraph list replaced,
    // so the child's metadata is kept.
    var rangeInput = childRecovery.Document with { Paragraphs = edited };
    var rangeRewrite = EbiblosRangeFormattingSourceWriter.FromEditedDocumentWithConservativeFallback(wrapped, rangeInput);
    // A nested rewrite may change only formatting ranges; any change the range writer reports in
    // bibliographic fields, fragments or paragraph styles is refused.
    if (rangeRewrite.ChangedBibliographicFields != 0 || rangeRewrite.ChangedFragments != 0 || rangeRewrite.ChangedParagraphs != 0)
    {
      throw new InvalidDataException("Il range annidato non modifica testo, bibliografia o stili paragrafo.");
    }

    var rewritten = UnwrapEnvelope(rangeRewrite.Bytes);
    if (rewritten.Length > 1024 * 1024)
    {
      throw new InvalidDataException("Figlio aggiornato oltre un MiB.");
    }

    // The rewritten envelope must still meet the local range profile, so later nested checks can
    // parse it in the same way.
    var rewrittenRecovery = EbiblosTextRecovery.FromBytes(rangeRewrite.Bytes, true);
    RequireLocalRangeProfile(rangeRewrite.Bytes, rewrittenRecovery);
    // Both raw children are also read without the envelope, because patch offsets must refer to
    // the child bytes as they sit in the container.
    var nativeSource = EbiblosTextRecovery.RecoverNested(child, null, 10000, 100000, 500000, null);
    var nativeRewritten = EbiblosTextRecovery.RecoverNested(rewritten, null, 10000, 100000, 500000, null);
    var sourceRecords = nativeSource.Ledger.Entries.Where(e => e.RecordType >= 0).ToArray();
    var outputRecords = nativeRewritten.Ledger.Entries.Where(e => e.RecordType >= 0).ToDictionary(e => e.RecordNumber);
    // The raw parse and the envelope parse must list the same non-negative record numbers in the
    // same order, otherwise the range writer's record map could not be used for raw offsets.
    if (!sourceRecords.Select(e => e.RecordNumber)
          .SequenceEqual(childRecovery.Ledger.Entries.Where(e => e.RecordType >= 0).Select(e => e.RecordNumber)))
    {
      throw new InvalidDataException("Identità dei record native/envelope diverse.");
    }

    var childPatches = new List<BytePatch>();
    // Exactly one type -9 subtype 1 entry must exist on each side; Single throws
    // InvalidOperationException when it is missing or repeated.
    var sourceMarker = nativeSource.Ledger.Entries.Single(e => e.RecordType == -9 && e.Subtype == 1);
    var outputMarker = nativeRewritten.Ledger.Entries.Single(e => e.RecordType == -9 && e.Subtype == 1);
    AddMinimalPatch(childPatches, child, sourceMarker.SourceByteOffset, sourceMarker.SourceByteLength,
      rewritten.AsSpan(outputMarker.SourceByteOffset, outputMarker.SourceByteLength).ToArray());
    // Records listed in the map may expand into several output records; records not listed are
    // paired with the output record at the same position.
    var recordMap = rangeRewrite.SourceRecordMap.ToDictionary(m => m.SourceRecordNumber);
    var outputOrder = nativeRewritten.Ledger.Entries.Where(e => e.RecordType >= 0).ToArray();
    for (var s = 0; s < sourceRecords.Length; s++)
    {
      var record = sourceRecords[s];
      // For example, a map entry saying source record 5 became outputs 5 to 7 replaces record 5's
      // bytes with the span from the start of output 5 to the end of output 7.
      var map = recordMap.GetValueOrDefault(record.RecordNumber);
      var first = map?.OutputFirstRecordNumber ?? outputOrder[s].RecordNumber;
      var count = map is null ? 1 : map.OutputRecordCount;
      if (!outputRecords.TryGetValue(first, out var firstOutput) || !outputRecords.TryGetValue(checked(first + count - 1), out var lastOutput))
      {
        throw new InvalidDataException("Mappa dei record annidati incompleta.");
      }

      AddMinimalPatch(childPatches, child, record.SourceByteOffset, record.SourceByteLength,
        rewritten.AsSpan(firstOutput.SourceByteOffset,
          checked(lastOutput.SourceByteOffset + lastOutput.SourceByteLength - firstOutput.SourceByteOffset)).ToArray());
    }

    // The patches touch only the marker entry and the non-negative records, so this check proves
    // that every other byte of the rewritten child is unchanged from the source.
    if (!ByteSpliceWriter.A(child, childPatches, 1024 * 1024).AsSpan().SequenceEqual(rewritten))
    {
      throw new InvalidDataException("I soli font e record positivi non ricostruiscono il figlio canonico.");
    }

    return (rangeRewrite, rangeInput, childPatches);
  }

  /// <summary>Entries of source records (container, metadata and version entries have no type).</summary>
  private static bool IsSpanRecord(EbiblosRecoveryEntry entry) => entry.RecordType is not null;

  /// <summary>
  /// Shrinks a replacement to the bytes that actually differ by trimming a shared prefix and
  /// suffix; for example, source "abcXde" and replacement "abcYYde" give a patch at offset plus 3
  /// that replaces 1 byte with "YY".
  /// </summary>
  private static void AddMinimalPatch(ICollection<BytePatch> patches, byte[] source, int offset, int length, byte[] replacement)
  {
    var prefix = 0;
    while (prefix < length && prefix < replacement.Length && source[offset + prefix] == replacement[prefix])
    {
      prefix++;
    }

    // The suffix is bounded by what the prefix has not consumed on both sides, so the two trimmed
    // parts never overlap.
    var suffix = 0;
    while (suffix < length - prefix && suffix < replacement.Length - prefix &&
           source[offset + length - 1 - suffix] == replacement[replacement.Length - 1 - suffix])
    {
      suffix++;
    }

    // No patch is added only when both sides are fully consumed by the prefix, meaning the bytes
    // are identical; a pure insertion still yields a zero-length patch.
    if (prefix == length && prefix == replacement.Length)
    {
      return;
    }

    patches.Add(new BytePatch(offset + prefix, length - prefix - suffix,
      replacement.AsSpan(prefix, replacement.Length - prefix - suffix).ToArray()));
  }

  /// <summary>
  /// Accepts only children made of plain paragraphs with explicit local fonts and paragraph styles,
  /// and with no notes, tables, images, fields, sections, tabs, headings, list markers, context
  /// events or unresolved references.
  /// </summary>
  private static void RequireLocalRangeProfile(byte[] bytes, EbiblosRecoveryResult recovery)
  {
    var document = recovery.Document;
    var formatting = recovery.Formatting;
    if (document.Notes?.Count > 0 || document.Tables?.Count > 0 || document.Images?.Count > 0 || DocumentTextFields.HasFields(document) ||
        DocumentSections.HasSections(document) || recovery.Issues.Count != 0 || recovery.OmittedRecordTypes.Count != 0 ||
        recovery.RecoveredTabs != 0 || recovery.RecoveredHeadings != 0 || recovery.RecoveredListMarkers != 0 || recovery.UnresolvedTags != 0 ||
        recovery.Contexts?.Events.Count > 0 || formatting is null || formatting.OmittedProperties.Count != 0 ||
        formatting.UnresolvedTextReferences != 0 || formatting.UnresolvedParagraphReferences != 0 ||
        document.Paragraphs.Any(p => p.Style != default || p.PageBreakBefore || p.HorizontalRule))
    {
      throw new InvalidDataException("Figlio non completamente rappresentato nel profilo range locale.");
    }

    // Every decoded text and paragraph style must also be picked up by the preserved-style import,
    // so no style is left out of the count.
    var counts = PreservedStyleImporter.BuildPreservedStyles(bytes, recovery.Ledger, true, true, true, false, false, true, false);
    if (counts.Fonts != formatting.TextStylesDecoded || counts.Paragraphs != formatting.ParagraphStylesDecoded)
    {
      throw new InvalidDataException("Il range annidato richiede font e paragrafi locali espliciti.");
    }

    foreach (var entry in recovery.Ledger.Entries.Where(IsSpanRecord))
    {
      if (entry.RecordType >= 0)
      {
        var record = bytes.AsSpan(entry.SourceByteOffset, entry.SourceByteLength);
        // A record whose first CRLF is missing or lies beyond 65536 bytes is refused before its
        // header is decoded.
        var headerEnd = record.IndexOf("\r\n"u8);
        if (headerEnd < 0 || headerEnd > 65536)
        {
          throw new InvalidDataException("Header del figlio non verificato.");
        }

        // The split stops at six parts, so the last part keeps any further spaces; tokens 1 to 4
        // are tested and token 0 is not.
        var header = System.Text.Encoding.UTF8.GetString(record[..headerEnd]).Split(' ', 6);
        // A record passes when token 1 is "1", token 4 is "0" or "3", and either token 3 is "8"
        // with a non-negative integer in token 2, or token 3 is "9" with token 2 equal to "-1".
        if (header.Length == 6 && header[1] == "1" && header[4] is "0" or "3" &&
            (header[3] == "8" && int.TryParse(header[2], out var styleIndex) && styleIndex >= 0 || header[3] == "9" && header[2] == "-1"))
        {
          continue;
        }

        throw new InvalidDataException("Il figlio richiede record Unicode count1.");
      }

      // Negative types -2, and -9 with subtype 1 or 2, are accepted as they stand, while -7, and
      // -9 with subtype 3, 4 or 7, must pass the initial-record validator; every other typed entry
      // is refused.
      if (entry.RecordType == -2 || entry.RecordType == -9 && entry.Subtype is 1 or 2)
      {
        continue;
      }

      if (entry.RecordType == -7 || entry.RecordType == -9 && entry.Subtype is 3 or 4 or 7)
      {
        InitializedTextValidator.VerifyInitialRecord(bytes, entry);
        continue;
      }

      throw new InvalidDataException("Record annidato fuori dal profilo locale.");
    }

    // As with the source earlier, the return value is discarded, so only what this writer does or
    // throws for the child matters.
    EbiblosNestedSourceTextWriter.FromEditedDocumentWithConservativeFallback(bytes, document, true);
  }

  /// <summary>
  /// Re-checks a prepared result against a request by rebuilding each proof from the stored bytes,
  /// recoveries and scopes rather than trusting the stored counters.
  /// </summary>
  public static void RequireCurrent(DocumentContent edited, EbiblosNestedRangeFormattingRewriteResult prepared)
  {
    ArgumentNullException.ThrowIfNull(edited);
    ArgumentNullException.ThrowIfNull(prepared);
    DocumentModel.Validate(edited);
    if (Fingerprint(edited) != prepared.InputFingerprint || Sha256Hex(prepared.Bytes) != prepared.ResultSha256)
    {
      throw new InvalidDataException("Preparazione annidata non più corrente.");
    }

    // A result without scopes must be the plain delegate: every nested counter is zero, no nested
    // bytes or recovery are set, and its canonical document is the delegate's.
    if (prepared.NestedScopes.Count == 0)
    {
      if (prepared.SplitNestedSourceFragments != 0 || prepared.AddedNestedNativeTextRecords != 0 || prepared.ChangedNestedFormattingRanges != 0 ||
          prepared.AddedNestedFontStyles != 0 || prepared.NestedBytes is not null || prepared.NestedRecovery is not null)
      {
        throw new InvalidDataException("Delega annidata senza mappe incoerente.");
      }

      RequireBaseRewrite(edited, prepared.BaseRewrite);
      if (ToJson(prepared.CanonicalDocument) != ToJson(prepared.BaseRewrite.CanonicalDocument))
      {
        throw new InvalidDataException("Documento canonico della delega modificato.");
      }

      return;
    }

    // A nested result has to carry the source recovery, whose hash matches the original, and the
    // prestage, nested bytes and nested recovery; more than 10000 scopes are refused, as in the
    // builder.
    var sourceRecovery = prepared.SourceRecovery;
    if (sourceRecovery?.Ledger is null || sourceRecovery.SourceSha256 != prepared.OriginalSha256 || prepared.PrestageInput is null ||
        prepared.NestedBytes is null || prepared.NestedRecovery is null || prepared.NestedScopes.Count > 10000)
    {
      throw new InvalidDataException("Prova della sorgente o del prestage annidato mancante.");
    }

    EbiblosRecoveryLedgerService.Validate(sourceRecovery.Document, sourceRecovery.Ledger);
    // Rebuilding the prestage from the recorded source and the current request must give exactly
    // the stored prestage, which ties the request to the base rewrite.
    if (ToJson(BuildPrestage(sourceRecovery.Document, edited)) != ToJson(prepared.PrestageInput))
    {
      throw new InvalidDataException("La richiesta non riproduce il prestage verificato.");
    }

    RequireBaseRewrite(prepared.PrestageInput, prepared.BaseRewrite);
    // The prepared bytes are recovered again, and the result must match both stored documents and
    // keep the base rewrite's record count.
    var current = EbiblosTextRecovery.FromBytes(prepared.Bytes, true);
    EbiblosRecoveryLedgerService.Validate(current.Document, current.Ledger);
    if (ToJson(current.Document) != ToJson(prepared.CanonicalDocument) || ToJson(current.Document) != ToJson(prepared.Recovery.Document) ||
        current.Records != prepared.BaseRewrite.Recovery.Records)
    {
      throw new InvalidDataException("Il contenitore canonico annidato è stato modificato.");
    }

    // Collects every note and cell whose paragraphs differ between the base rewrite and the
    // current container; each of these needs a scope proof.
    var changed = new HashSet<(string Kind, string OwnerId, int Row, int Column)>();
    var unchangedProofs = 0;
    var baseDocument = prepared.BaseRewrite.Recovery.Document;
    foreach (var note in baseDocument.Notes ?? Array.Empty<DocumentNote>())
    {
      var canonical = current.Document.Notes?.SingleOrDefault(n => n.Id == note.Id) ??
                      throw new InvalidDataException("Nota canonica mancante.");
      if (ToJson(note.Paragraphs) != ToJson(canonical.Paragraphs))
      {
        changed.Add(("note", note.Id, -1, -1));
      }
    }

    foreach (var table in baseDocument.Tables ?? Array.Empty<DocumentTable>())
    {
      var canonical = current.Document.Tables?.SingleOrDefault(t => t.Id == table.Id) ??
                      throw new InvalidDataException("Tabella canonica mancante.");
      var canonicalAnchors = DocumentTableLayout.Analyze(canonical).Anchors;
      foreach (var anchor in DocumentTableLayout.Analyze(table).Anchors)
      {
        var canonicalAnchor = canonicalAnchors.SingleOrDefault(x => x.RowIndex == anchor.RowIndex && x.ColumnIndex == anchor.ColumnIndex) ??
                              throw new InvalidDataException("Anchor canonica mancante.");
        if (ToJson(anchor.Cell.Paragraphs) != ToJson(canonicalAnchor.Cell.Paragraphs))
        {
          changed.Add(("cell", table.Id, anchor.RowIndex, anchor.ColumnIndex));
        }
      }
    }

    // Scopes are keyed by kind, owner, row and column, with -1 for both row and column on notes,
    // so a second proof for the same child is refused.
    var proven = new HashSet<(string Kind, string OwnerId, int Row, int Column)>();
    long childBytes = 0;
    foreach (var scope in prepared.NestedScopes)
    {
      if (!proven.Add((scope.Kind, scope.OwnerId, scope.Row, scope.Column)) || Sha256Hex(scope.ChildSourceBytes) != scope.ChildSourceSha256 ||
          scope.ChildSourceBytes.Length > 1024 * 1024)
      {
        throw new InvalidDataException("Scope annidato duplicato o sorgente del figlio modificata.");
      }

      // The carrier must exist in the current container ledger and pass the same entry filter the
      // builder used.
      var carrier = current.Ledger.Entries.SingleOrDefault(e => e.RecordNumber == scope.SourceCarrierRecordNumber && ByteSpliceWriter.A(e)) ??
                    throw new InvalidDataException("Carrier della mappa annidata assente.");
      byte[] child;
      IReadOnlyList<Paragraph> canonicalParagraphs;
      // Notes are accepted only on type -204 or -203 carriers and cells only on type -60 carriers,
      // and the owner id must be built from that carrier's record number.
      if (scope.Kind == "note" && carrier.RecordType is -204 or -203 && scope.OwnerId == "ebiblos-note-" + carrier.RecordNumber &&
          scope.Row == -1 && scope.Column == -1)
      {
        child = ByteSpliceWriter.A(prepared.Bytes, carrier, current.RvfVersion).EmbeddedRvf.ToArray();
        canonicalParagraphs = current.Document.Notes.Single(n => n.Id == scope.OwnerId).Paragraphs;
      }
      else if (scope.Kind == "cell" && carrier.RecordType == -60 && scope.OwnerId == "ebiblos-table-" + carrier.RecordNumber)
      {
        child = (ByteSpliceWriter.a(prepared.Bytes, carrier, current.RvfVersion).Cells
                   .SingleOrDefault(c => c.Row == scope.Row && c.Column == scope.Column) ??
                 throw new InvalidDataException("Anchor della mappa assente.")).EmbeddedRvf.ToArray();
        canonicalParagraphs = DocumentTableLayout.Analyze(current.Document.Tables.Single(t => t.Id == scope.OwnerId)).Anchors
          .Single(x => x.RowIndex == scope.Row && x.ColumnIndex == scope.Column).Cell.Paragraphs;
      }
      else
      {
        throw new InvalidDataException("Identità o tipo dello scope annidato non verificati.");
      }

      var baseRecovery = prepared.BaseRewrite.Recovery;
      // The base carrier must have the same number and type in the base rewrite, and its child
      // must be exactly the bytes the scope recorded as its source.
      var baseCarrier = baseRecovery.Ledger.Entries.SingleOrDefault(e =>
                          e.RecordNumber == scope.SourceCarrierRecordNumber && e.RecordType == carrier.RecordType) ??
                        throw new InvalidDataException("Carrier del prestage assente.");
      var baseChild = scope.Kind == "note"
        ? ByteSpliceWriter.A(prepared.BaseRewrite.Bytes, baseCarrier, baseRecovery.RvfVersion).EmbeddedRvf.ToArray()
        : ByteSpliceWriter.a(prepared.BaseRewrite.Bytes, baseCarrier, baseRecovery.RvfVersion).Cells
          .Single(c => c.Row == scope.Row && c.Column == scope.Column).EmbeddedRvf.ToArray();
      if (!baseChild.AsSpan().SequenceEqual(scope.ChildSourceBytes))
      {
        throw new InvalidDataException("La sorgente del figlio non appartiene al prestage verificato.");
      }

      var sourceChild = EbiblosTextRecovery.FromBytes(WrapInEnvelope(scope.ChildSourceBytes), true);
      RequireLocalRangeProfile(WrapInEnvelope(scope.ChildSourceBytes), sourceChild);
      // The child proof must match the wrapped source hash, the child's metadata, the current
      // container child and the stored result hash all at once.
      if (scope.RangeRewrite.OriginalSha256 != sourceChild.SourceSha256 ||
          ToJson(scope.RangeInput.Metadata) != ToJson(sourceChild.Document.Metadata) ||
          !UnwrapEnvelope(scope.RangeRewrite.Bytes).AsSpan().SequenceEqual(child) || Sha256Hex(child) != scope.ChildResultSha256)
      {
        throw new InvalidDataException("Hash, metadata o byte della prova del figlio non corrispondenti.");
      }

      EbiblosRangeFormattingSourceWriter.RequireCurrent(scope.RangeInput, scope.RangeRewrite);
      var rewrittenChild = EbiblosTextRecovery.FromBytes(WrapInEnvelope(child), true);
      RequireLocalRangeProfile(WrapInEnvelope(child), rewrittenChild);
      var range = scope.RangeRewrite;
      // The counters must be non-negative and match measured deltas: records and text fragments
      // each grow by the added native text records, and decoded text styles grow by added font
      // styles plus added range font styles.
      if (range.AddedNativeTextRecords < 0 || range.SplitSourceFragments < 0 || range.ChangedFormattingRanges < 0 ||
          range.ChangedFormattingFragments < 0 || range.AddedRangeFontStyles < 0 || range.AddedFontStyles < 0 ||
          rewrittenChild.Records - sourceChild.Records != range.AddedNativeTextRecords ||
          rewrittenChild.TextFragments - sourceChild.TextFragments != range.AddedNativeTextRecords ||
          rewrittenChild.Formatting.TextStylesDecoded - sourceChild.Formatting.TextStylesDecoded !=
          checked(range.AddedFontStyles + range.AddedRangeFontStyles))
      {
        throw new InvalidDataException("Delta reale di record, frammenti o font del figlio diverso dai contatori.");
      }

      // Any real range operation needs a source record map; a scope with no map can only change
      // formatting fragments or add plain font styles.
      if (scope.SourceRecordMap.Count == 0 && (range.AddedNativeTextRecords != 0 || range.SplitSourceFragments != 0 ||
                                               range.ChangedFormattingRanges != 0 || range.AddedRangeFontStyles != 0))
      {
        throw new InvalidDataException("Una vera operazione range annidata richiede la mappa completa.");
      }

      // The map must hold one entry per non-negative source record, in ledger order, and each
      // entry must repeat that record's number and its "testo" segment position.
      if (scope.SourceRecordMap.Count > 0)
      {
        var sourceRecords = sourceChild.Ledger.Entries.Where(e => e.RecordType >= 0).ToArray();
        if (sourceRecords.Length != scope.SourceRecordMap.Count)
        {
          throw new InvalidDataException("Mappa nativa del figlio incompleta.");
        }

        for (var m = 0; m < sourceRecords.Length; m++)
        {
          var map = scope.SourceRecordMap[m];
          var record = sourceRecords[m];
          var segment = record.Segments.Single(s => s.Role == "testo");
          if (map.SourceRecordNumber != record.RecordNumber || map.ParagraphIndex != segment.ParagraphIndex ||
              map.CharacterOffset != segment.CharacterOffset || map.CharacterLength != segment.CharacterLength)
          {
            throw new InvalidDataException("La mappa non identifica i record originali del figlio.");
          }
        }

        // For example, output counts of 1, 3 and 2 mean 2 split fragments and 3 added native text
        // records.
        if (scope.SourceRecordMap.Count(m => m.OutputRecordCount > 1) != range.SplitSourceFragments ||
            scope.SourceRecordMap.Sum(m => checked(m.OutputRecordCount - 1)) != range.AddedNativeTextRecords)
        {
          throw new InvalidDataException("La mappa del figlio non prova i contatori di suddivisione.");
        }
      }

      var key = (scope.Kind, scope.OwnerId, scope.Row, scope.Column);
      // A scope for a child whose paragraphs did not change is accepted only as a no-op, with
      // identical bytes and every counter at zero.
      if (!changed.Contains(key))
      {
        if (!baseChild.AsSpan().SequenceEqual(child) || range.SplitSourceFragments != 0 || range.AddedNativeTextRecords != 0 ||
            range.ChangedFormattingRanges != 0 || range.ChangedFormattingFragments != 0 || range.AddedFontStyles != 0 ||
            range.AddedRangeFontStyles != 0)
        {
          throw new InvalidDataException("Uno scope semanticamente invariato deve essere una prova no-op senza modifiche native.");
        }

        unchangedProofs++;
      }

      // Whatever the kind, the range writer's canonical paragraphs must be the paragraphs the
      // container now holds for that child.
      if (ToJson(scope.RangeRewrite.CanonicalDocument.Paragraphs) != ToJson(canonicalParagraphs))
      {
        throw new InvalidDataException("Il figlio canonico non coincide con il contenitore.");
      }

      childBytes += child.Length;
    }

    // Every changed child must be proven, and each extra proof must be a verified no-op; for
    // example, one changed note plus one no-op cell scope gives two proven keys equal to 1 plus 1.
    if (!changed.IsSubsetOf(proven) || proven.Count != changed.Count + unchangedProofs)
    {
      throw new InvalidDataException("La mappa non copre esattamente tutti i figli modificati e le sole prove no-op verificate.");
    }

    if (childBytes > 4 * 1024 * 1024 ||
        prepared.SplitNestedSourceFragments != prepared.NestedScopes.Sum(s => s.RangeRewrite.SplitSourceFragments) ||
        prepared.AddedNestedNativeTextRecords != prepared.NestedScopes.Sum(s => s.RangeRewrite.AddedNativeTextRecords) ||
        prepared.ChangedNestedFormattingRanges !=
        prepared.NestedScopes.Sum(s => s.RangeRewrite.ChangedFormattingRanges + s.RangeRewrite.ChangedFormattingFragments) ||
        prepared.AddedNestedFontStyles != prepared.NestedScopes.Sum(s => s.RangeRewrite.AddedRangeFontStyles + s.RangeRewrite.AddedFontStyles))
    {
      throw new InvalidDataException("Contatori o budget delle operazioni annidate non verificati.");
    }

    // The final state must match the request in every property except nested run boundaries, and
    // those must give the same intervals.
    RequireSameIntervals(edited, current.Document);
  }

  /// <summary>
  /// Uses the lighter direct check when the base rewrite made no payload, expansion, normalization,
  /// map or range changes and its range input is exactly this input; otherwise it uses the
  /// multi-payload writer's own RequireCurrent.
  /// </summary>
  private static void RequireBaseRewrite(DocumentContent input, EbiblosMultiPayloadRangeFormattingRewriteResult rewrite)
  {
    var range = rewrite.RangeRewrite;
    // Only in this case are the rewrite's own bindings compared: fingerprint, unchanged normalized
    // source hash, matching canonical documents and result hash.
    if (rewrite.PayloadMap.Count == 0 && rewrite.ExpandedSourceRecords == 0 && rewrite.AddedNormalizationRecords == 0 &&
        range.SourceRecordMap.Count == 0 && range.SplitSourceFragments == 0 && range.AddedNativeTextRecords == 0 &&
        range.ChangedFormattingRanges == 0 && range.AddedRangeFontStyles == 0 && rewrite.RangeInput is not null &&
        ToJson(rewrite.RangeInput) == ToJson(input) && range.InputFingerprint == Fingerprint(input))
    {
      if (rewrite.InputFingerprint != Fingerprint(input) || rewrite.OriginalSha256 != rewrite.NormalizedSourceSha256 ||
          ToJson(rewrite.CanonicalDocument) != ToJson(range.CanonicalDocument) || Sha256Hex(rewrite.Bytes) != rewrite.ResultSha256)
      {
        throw new InvalidDataException("Binding della delega101 del prestage non verificati.");
      }

      EbiblosRangeFormattingSourceWriter.RequireCurrent(input, range);
      return;
    }

    EbiblosMultiPayloadRangeFormattingSourceWriter.RequireCurrent(input, rewrite);
  }

  /// <summary>
  /// Compares everything except nested runs through normalized JSON, then compares the nested runs
  /// as formatting intervals, so runs that split or join differently still count as equal.
  /// </summary>
  private static void RequireSameIntervals(DocumentContent edited, DocumentContent current)
  {
    if (ToJson(NormalizeForComparison(edited)) != ToJson(NormalizeForComparison(current)))
    {
      throw new InvalidDataException("Proprietà del documento o geometria annidata diverse dalla richiesta.");
    }

    // Notes and cells are visited by index using the request's counts; the JSON comparison above
    // already covers note, row and cell structure.
    for (var n = 0; n < (edited.Notes?.Count ?? 0); n++)
    {
      VerifyParagraphIntervals(edited.Notes![n].Paragraphs, current.Notes![n].Paragraphs);
    }

    for (var t = 0; t < (edited.Tables?.Count ?? 0); t++)
    {
      for (var r = 0; r < edited.Tables![t].Rows.Count; r++)
      {
        for (var c = 0; c < edited.Tables[t].Rows[r].Cells.Count; c++)
        {
          VerifyParagraphIntervals(edited.Tables[t].Rows[r].Cells[c].Paragraphs, current.Tables![t].Rows[r].Cells[c].Paragraphs);
        }
      }
    }
  }

  /// <summary>
  /// One span of text that shares formatting and link, given by character offset and length within
  /// its paragraph.
  /// </summary>
  private sealed record NestedRunInterval(int Offset, int Length, InlineFormatting Formatting, string? Link);

  /// <summary>
  /// Records where a zero-length run sits and what formatting and link it carries, since intervals
  /// alone cannot show empty runs.
  /// </summary>
  private sealed record EmptyRunMarker(int Offset, InlineFormatting Formatting, string? Link);

  // Chiavi di provenienza escluse dal confronto dei metadata.
  private static readonly string[] Provenance =
  [
    "talbelix.source.sha256",
    "talbelix.source.ebiblos.metadata-utf8-base64",
    "talbelix.source.ebiblos.rvf-properties-json",
    "talbelix.source.ebiblos.ledger-json",
    "talbelix.source.ebiblos.ledger-sha256"
  ];

  /// <summary>
  /// For example, an edited paragraph with text "abc" and runs "a" and "bc" comes back with the old
  /// paragraph's runs; a different text, missing runs, or runs that do not spell the text throw
  /// instead.
  /// </summary>
  internal static IReadOnlyList<Paragraph> MergeParagraphRuns(IReadOnlyList<Paragraph> old, IReadOnlyList<Paragraph> edited)
  {
    if (old.Count != edited.Count)
    {
      throw new InvalidDataException("Conservare tutti i paragrafi annidati.");
    }

    return edited.Select((p, i) =>
        p.Text != old[i].Text || p.Runs is null || old[i].Runs is null || string.Concat(p.Runs.Select(r => r.Text)) !=
        p.Text
            ? throw new InvalidDataException("Il nuovo profilo non cambia il testo annidato.")
            : p with { Runs = old[i].Runs })
        .ToArray();
  }

  /// <summary>
  /// Metadata keys are copied into an ordinally sorted dictionary, so their order cannot affect the
  /// JSON; body runs are kept while note and cell runs are set to null.
  /// </summary>
  internal static DocumentContent NormalizeForComparison(DocumentContent document)
  {
    document = DocumentNormalizer.NormalizeBibliography(document);
    // Provenance keys are dropped because they describe the source bytes and would differ between
    // a request and a rewritten container.
    var meta = document.Metadata is null ? null : document.Metadata with
    {
      Custom = document.Metadata.Custom is null
        ? null
        : new SortedDictionary<string, string>(
            document.Metadata.Custom.Where(p => !Provenance.Contains(p.Key, StringComparer.Ordinal))
                .ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal)
    };
    return document with
    {
      Metadata = meta,
      Notes = document.Notes?.Select(n => n with { Paragraphs = n.Paragraphs.Select(p => p with { Runs = null }).ToArray() }).ToArray(),
      Tables = document.Tables?.Select(t => t with { Rows = t.Rows.Select(r => r with { Cells = r.Cells.Select(c => c with { Paragraphs = c.Paragraphs.Select(p => p with { Runs = null }).ToArray() }).ToArray() }).ToArray() })
        .ToArray()
    };
  }

  /// <summary>
  /// Both sides must have the same paragraph count, and each pair must give the same intervals and
  /// empty-run markers.
  /// </summary>
  internal static void VerifyParagraphIntervals(IReadOnlyList<Paragraph> expected, IReadOnlyList<Paragraph> actual)
  {
    if (expected.Count != actual.Count)
    {
      throw new InvalidDataException("Paragrafi annidati diversi.");
    }

    for (var i = 0; i < expected.Count; i++)
    {
      // CollectIntervals runs for both paragraphs before CollectEmptyRuns, so runs that are null
      // or do not spell the text are rejected before CollectEmptyRuns reads them.
      if (!CollectIntervals(expected[i]).SequenceEqual(CollectIntervals(actual[i])) ||
          !CollectEmptyRuns(expected[i]).SequenceEqual(CollectEmptyRuns(actual[i])))
      {
        throw new InvalidDataException("Intervalli, stile o destinazione annidata diversi dalla richiesta.");
      }
    }
  }

  /// <summary>
  /// Turns runs into merged intervals, where neighbouring runs with equal formatting and link
  /// become one; for example, bold "ab", an empty run, bold "cd" and italic "e" give bold (0, 4)
  /// and italic (4, 1).
  /// </summary>
  private static List<NestedRunInterval> CollectIntervals(Paragraph p)
  {
    if (p.Runs is null || string.Concat(p.Runs.Select(r => r.Text)) != p.Text)
    {
      throw new InvalidDataException("Run annidati incoerenti.");
    }

    var o = new List<NestedRunInterval>();
    var off = 0;
    foreach (var r in p.Runs)
    {
      if (r.NoteId is not null || r.ImageId is not null || r.Formula is not null || r.TextField.HasValue ||
          r.FieldBookmark is not null)
      {
        throw new InvalidDataException("Oggetto non ammesso negli intervalli annidati.");
      }

      // Empty runs are skipped here, so they neither start an interval nor stop two equal
      // neighbours from merging; CollectEmptyRuns tracks them separately.
      if (r.Text.Length == 0)
      {
        continue;
      }

      // Formatting and link are compared with ==, so whether two runs merge depends on that
      // equality for InlineFormatting.
      if (o.Count > 0 && o[^1].Formatting == r.Formatting && o[^1].Link == r.Link)
      {
        o[^1] = o[^1] with { Length = o[^1].Length + r.Text.Length };
      }
      else
      {
        o.Add(new NestedRunInterval(off, r.Text.Length, r.Formatting, r.Link));
      }

      off += r.Text.Length;
    }

    return o;
  }

  /// <summary>
  /// For the example runs in CollectIntervals, this returns one marker at offset 2 with the empty
  /// run's formatting and link.
  /// </summary>
  private static List<EmptyRunMarker> CollectEmptyRuns(Paragraph p)
  {
    var o = new List<EmptyRunMarker>();
    var off = 0;
    // Runs are not null-checked here; in this file the method is reached only after
    // CollectIntervals has checked the same paragraph.
    foreach (var r in p.Runs)
    {
      if (r.Text.Length == 0)
      {
        o.Add(new EmptyRunMarker(off, r.Formatting, r.Link));
      }

      off += r.Text.Length;
    }

    return o;
  }
}
