/*
 * Per-record helpers used while walking RVF records. RecordContext carries the parsed header,
 * flags and disposition of the current record. Commit must run after the cursor has passed the
 * record, since the record length is taken from the cursor position. It then writes the ledger
 * entry with a copy of the collected segments. NoteChildContext shares one formatting snapshot
 * among all children of a note.
 */
using System.Security.Cryptography;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

public static partial class EbiblosTextRecovery
{
    private sealed class NoteChildContext
    {
        public FormattingLinkSnapshot environment;
        public RecordContext recordContext;
        /// <summary>
        /// The snapshot is created on the first child and reused, so later children see formatting
        /// as it was at that first call.
        /// </summary>
        public RvfNoteChildResult ParseChild(ReadOnlyMemory<byte> child)
        { if (environment == null) environment = FormattingLinkSnapshot.Create(recordContext.Recovery.formatting, recordContext.Recovery.linkRecovery); return recordContext.Recovery.ParseEmbeddedDocument(child, environment); }
    }
    private sealed class RecordContext
    {
        public System.Text.RegularExpressions.Match match;
        public int query;
        public int recordOffset;
        public int kind;
        public EbiblosRecoveryDisposition disposition;
        public string recordDescription;
        public int? propertySubtype;
        public int para;
        public int flags;
        public RecoveryState Recovery;
        /// <summary>
        /// Parses with invariant culture and an optional leading sign. A missing group value or one
        /// outside the int range throws.
        /// </summary>
        public int ReadIntParameter(int group) { if (!int.TryParse(match.Groups[group].Value, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out int value)) throw new InvalidDataException("Parametro RVF oltre i limiti."); return value; }
        /// <summary>
        /// The length is halved when query is 0.
        /// </summary>
        public long GetCellLength(RvfTableCellFrame frame) => (long)frame.EmbeddedSourceByteLength / (query == 0 ? 2 : 1);
        public void Commit()
        {
            int recordLength = Recovery.cursor.Position - recordOffset;
            string? raw = null;
            // Negative-kind records keep a Base64 copy of their bytes while the cumulative total
            // stays within MaximumXmlBytes. For example, with 2,097,000 bytes used, 152 remain, so
            // a 100-byte record fits but a 200-byte one does not.
            if (kind < 0)
            {
                if (recordLength <= MaximumXmlBytes - Recovery.inertBytes)
                {
                    raw = Convert.ToBase64String(Recovery.data, recordOffset, recordLength);
                    Recovery.inertBytes += recordLength;
                }
                else
                {
                    // Only inert or unresolved records are downgraded to Omitted. Others keep
                    // their disposition but still receive the note.
                    if (disposition is EbiblosRecoveryDisposition.PreservedInert or EbiblosRecoveryDisposition.Unresolved)
                        disposition = EbiblosRecoveryDisposition.Omitted;
                    recordDescription += " Il record supera il budget residuo di conservazione inerte: sono registrati posizione e impronta, i byte restano soltanto nel file originale.";
                }
            }
            // The entry's index is recorded before the entry is added, so checkpoint and bookmark
            // code can rewrite it later.
            Recovery.ledgerRecordIndices[Recovery.records] = Recovery.ledgerEntries.Count;
            Recovery.ledgerEntries.Add(new(Recovery.records, recordOffset, recordLength, kind, propertySubtype,
                disposition, recordDescription, [.. Recovery.recordSegments],
                Convert.ToHexString(SHA256.HashData(Recovery.data.AsSpan(recordOffset, recordLength))), raw));
        }
        /// <summary>
        /// Marks the record unresolved, counts it by kind and appends a visible marker to the text.
        /// The issue offset is the marker's start in the last paragraph, computed after the append.
        /// </summary>
        public void AddUnrecoveredMarker(string description)
        {
            disposition = EbiblosRecoveryDisposition.Unresolved;
            recordDescription = description + " Nel testo è presente un marcatore di revisione; il comportamento originale non è ricostruito.";
            Recovery.omitted[kind] = Recovery.omitted.GetValueOrDefault(kind) + 1;
            string marker = kind switch { -60 => "[Tabella originale non recuperata] ", -12 => "[Tabulazione originale] ", -11 => "[Marcatore elenco originale non recuperato] ", -10 => "[Immagine originale non recuperata] ", -3 => "[Immagine originale non recuperata] ", _ => $"[Elemento eBiblos non recuperato, tipo {kind}] " };
            Recovery.AppendText(marker, para, flags, false, null, null, null, null, "marcatore di mancato recupero");
            Recovery.issues.Add(new(Recovery.records, recordOffset, kind, Recovery.paragraphs.Count - 1,
                Recovery.paragraphs[^1].Text.Length - marker.Length, marker.Length, description));
        }
    }
}
