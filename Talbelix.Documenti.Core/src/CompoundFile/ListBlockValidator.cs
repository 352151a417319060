/*
 * Checks that a list-definition block is a bounded binary tree of tagged collections and named,
 * typed properties, and rejects any name, type or value outside a fixed set. ValidateBlock copies
 * the input and runs one ListBlockReader over the copy. When at least one definition exists, it
 * also requires ListStyleRecovery to recognize every definition in the same bytes. The reader's
 * position and node count are shared by all its methods, so reads must follow stream order, and
 * each nested read leaves the position just past its own zero terminator.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CompoundFile;

/// <summary>
/// Riconoscitore delimitato delle definizioni di elenco nelle strutture eBiblos/RTF.
/// Non esegue codice e non interpreta oggetti o proprietà ignote.
/// </summary>
internal static class ListBlockValidator
{
    /// <summary>
    /// Returns normally only when the whole block parses and is recognized. An empty collection
    /// (tag 14 followed directly by 0) returns before recovery runs.
    /// </summary>
    public static void ValidateBlock(byte[] block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // The 2 MiB cap is checked before copying, so oversized input is refused without
        // allocating a copy.
        if (block.Length > 2 * 1024 * 1024) throw new InvalidDataException("Collezione elenchi oltre due MiB.");
        // Copia privata: nessun riconoscimento andrà in esecuzione su memoria modificabile altrui.
        byte[] copy = block.ToArray();
        // Decoder, XML-character and overflow failures are rewrapped, so callers only ever see
        // InvalidDataException. An InvalidDataException passes through unchanged.
        try
        {
            ListBlockReader reader = new(copy);
            int definitions = reader.ReadListCollection();
            if (definitions == 0) return;
            ListStyleRecovery recovery = new();
            recovery.RecoverFromBytes(copy);
            // Recovery reads the same private copy that the reader has already shown to be well
            // formed.
            if (!recovery.AllDefinitionsRecognized) throw new InvalidDataException("Definizioni di elenco non integralmente rappresentate nel profilo verificato.");
        }
        catch (Exception exception) when (exception is DecoderFallbackException or XmlException or OverflowException)
        { throw new InvalidDataException("Codifica o dimensione delle definizioni di elenco non valida.", exception); }
    }

    /// <summary>
    /// A forward-only cursor over the block. Every read checks bounds first, so truncated input
    /// throws instead of reading past the end.
    /// </summary>
    private sealed class ListBlockReader
    {
        /// <summary>
        /// nodes counts item tags, property names and type bytes across the whole block, not per
        /// definition.
        /// </summary>
        private readonly byte[] data; private int position; private int nodes;
        public ListBlockReader(byte[] data) => this.data = data;
        /// <summary>
        /// Peek also serves as the loop test for every zero-terminated collection, so a missing
        /// terminator ends in the truncation error.
        /// </summary>
        private byte Peek()
        {
            if (position >= data.Length) throw new InvalidDataException("Collezione elenchi troncata.");
            return data[position];
        }

        private byte ReadByte()
        {
            byte value = this.Peek();
            position++;
            return value;
        }

        /// <summary>
        /// Rejects a negative count, or one beyond the remaining bytes, before slicing. The
        /// returned span aliases the private copy.
        /// </summary>
        private ReadOnlySpan<byte> ReadBytes(int count)
        {
            if (count < 0 || count > data.Length - position) throw new InvalidDataException("Valore oltre il blocco degli elenchi.");
            Span<byte> bytes = data.AsSpan(position, count);
            position += count;
            return bytes;
        }

        /// <summary>
        /// The increment comes before the test, so the 32769th node fails.
        /// </summary>
        private void CountNode() { if (++nodes > 32768) throw new InvalidDataException("Troppi nodi nelle definizioni di elenco."); }

        /// <summary>
        /// One length byte (0 to 255) is followed by that many bytes, each 7-bit ASCII. The text
        /// must also consist of XML-legal characters, or XmlConvert throws XmlException.
        /// </summary>
        private string ReadShortString()
        {
            ReadOnlySpan<byte> bytes = this.ReadBytes(ReadByte());
            if (bytes.ContainsAnyExceptInRange((byte)0, (byte)127)) throw new InvalidDataException("Stringa breve dell'elenco non ASCII verificato.");
            string text = Encoding.ASCII.GetString(bytes);
            XmlConvert.VerifyXmlChars(text);
            return text;
        }

        /// <summary>
        /// Names are unique within one set regardless of case, so "levels" after "Levels" counts as
        /// a duplicate. Empty names fail, and the set refuses a name once it holds 256.
        /// </summary>
        private (string Name, byte Type) ReadPropertyHeader(HashSet<string> names)
        {
            if (names.Count >= 256) throw new InvalidDataException("Troppe proprietà nell'elenco.");
            this.CountNode(); string name = this.ReadShortString();
            if (name.Length == 0 || !names.Add(name)) throw new InvalidDataException("Proprietà di elenco vuota o duplicata.");
            this.CountNode();
            return (name, this.ReadByte());
        }

        /// <summary>
        /// Reads a little-endian signed integer whose width comes from the type tag: 2 is one byte,
        /// 3 is two, 4 is four and 19 is eight. For example, type 3 with bytes FF FF yields -1.
        /// </summary>
        private long ReadInteger(byte type) => type switch
        {
            2 => (sbyte)this.ReadByte(),
            3 => BinaryPrimitives.ReadInt16LittleEndian(this.ReadBytes(2)),
            4 => BinaryPrimitives.ReadInt32LittleEndian(this.ReadBytes(4)),
            19 => BinaryPrimitives.ReadInt64LittleEndian(this.ReadBytes(8)),
            _ => throw new InvalidDataException("Intero dell'elenco con tipo non verificato.")
        };
        /// <summary>
        /// Types 6 and 7 carry a short ASCII string. Type 18 carries an Int32 count of UTF-16 code
        /// units followed by twice that many bytes, and type 20 an Int32 byte count of UTF-8.
        /// </summary>
        private string ReadString(byte type, int maxLength)
        {
            string text;
            if (type is 6 or 7) text = this.ReadShortString();
            else if (type is 18 or 20)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(this.ReadBytes(4));
                // The byte budget allows four UTF-8 bytes per character. With maxLength 200, a
                // type-20 string may take 800 bytes, while a type-18 count may not exceed 200.
                if (length < 0 || length > (type == 18 ? maxLength : maxLength * 4)) throw new InvalidDataException("Stringa dell'elenco oltre il limite.");
                ReadOnlySpan<byte> bytes = this.ReadBytes(type == 18 ? checked(length * 2) : length);
                // Both encodings throw on malformed input, so an unpaired surrogate or a bad UTF-8
                // sequence raises DecoderFallbackException instead of decoding to a replacement
                // character.
                text = type == 18 ? Utf16.GetString(bytes) : Utf8.GetString(bytes);
            }
            else throw new InvalidDataException("Stringa dell'elenco con tipo opaco o non verificato.");
            // Re-checked on the decoded text: for example, 800 UTF-8 bytes that decode to 400
            // characters still fail against a limit of 200.
            if (text.Length > maxLength) throw new InvalidDataException("Stringa dell'elenco oltre il limite.");
            XmlConvert.VerifyXmlChars(text); return text;
        }

        /// <summary>
        /// The layout is tag 14, then up to 4096 items each prefixed by tag 1, then a 0 terminator.
        /// Returns the number of definitions read.
        /// </summary>
        public int ReadListCollection()
        {
            if (this.ReadByte() != 14) throw new InvalidDataException("Formato collezione elenchi non verificato.");
            int count = 0;
            while (this.Peek() != 0)
            {
                if (count >= 4096) throw new InvalidDataException("Troppe definizioni di elenco.");
                this.CountNode();
                if (this.ReadByte() != 1) throw new InvalidDataException("Voce della collezione elenchi non verificata.");
                this.ReadListDefinition(); count++;
            }
            // Consumes the terminator. Any byte after it fails, so the collection must fill the
            // block exactly.
            this.ReadByte(); if (position != data.Length) throw new InvalidDataException("Dati aggiuntivi dopo la collezione elenchi.");
            return count;
        }

        /// <summary>
        /// Only five names are accepted. Levels is required, the others are optional, and the name
        /// set prevents repeats.
        /// </summary>
        private void ReadListDefinition()
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase); bool hasLevels = false;
            while (this.Peek() != 0)
            {
                (string Name, byte Type) property = this.ReadPropertyHeader(names);
                switch (property.Name)
                {
                    // Type 8 is accepted with no payload bytes after it, so nothing more is read.
                    case "Standard": if (property.Type != 8) throw new InvalidDataException("Solo Standard falso è verificato per gli elenchi."); continue;
                    case "StyleName": this.ReadString(property.Type, 200); continue;
                    // LstID is the only case that leaves the switch. Every other case continues
                    // the loop directly.
                    case "LstID": break;
                    // Only -1 is accepted, in any of the four integer widths.
                    case "BaseStyleNo": if (this.ReadInteger(property.Type) != -1) throw new InvalidDataException("Ereditarietà degli elenchi fuori dal profilo verificato."); continue;
                    case "Levels": this.ReadLevels(property.Type); hasLevels = true; continue;
                    default: throw new InvalidDataException("Proprietà di elenco non rappresentata: " + property.Name + ".");
                }
                // The range is 0 to int.MaxValue, so a type-19 value of 2^31 fails.
                long listId = this.ReadInteger(property.Type);
                if (listId is < 0 or > int.MaxValue) throw new InvalidDataException("Identificatore di elenco fuori dal profilo.");
            }
            this.ReadByte(); if (!hasLevels) throw new InvalidDataException("Definizione di elenco senza livelli espliciti.");
        }

        /// <summary>
        /// Uses the same tagged, zero-terminated layout as the outer collection, holding 1 to 9
        /// levels.
        /// </summary>
        private void ReadLevels(byte type)
        {
            if (type != 14) throw new InvalidDataException("Livelli senza collezione originale verificata.");
            int count = 0;
            while (this.Peek() != 0)
            {
                if (count >= 9) throw new InvalidDataException("Troppi livelli di elenco.");
                this.CountNode();
                if (this.ReadByte() != 1) throw new InvalidDataException("Livello di elenco non verificato.");
                this.ReadLevel(); count++;
            }
            this.ReadByte(); if (count == 0) throw new InvalidDataException("Collezione dei livelli vuota.");
        }
        /// <summary>
        /// ListType must be rvlstDecimal or rvlstUnicodeBullet, and StartFrom must lie in
        /// 0..1000000. Each format string must be non-empty and at most 128 characters.
        /// </summary>
        private void ReadLevel()
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase); string listType = null; bool hasFormat = false, hasWideFormat = false;
            while (this.Peek() != 0)
            {
                (string Name, byte Type) property = this.ReadPropertyHeader(names);
                switch (property.Name)
                {
                    case "ListType": listType = this.ReadString(property.Type, 32); if (listType is "rvlstDecimal" or "rvlstUnicodeBullet") continue; throw new InvalidDataException("Tipo di elenco fuori dal profilo verificato.");
                    case "StartFrom": { long startFrom = this.ReadInteger(property.Type); if (startFrom is < 0 or > 1000000) throw new InvalidDataException("Valore iniziale dell'elenco fuori dal limite."); continue; }
                    case "FormatString": case "FormatStringW": if (this.ReadString(property.Type, 128).Length == 0) throw new InvalidDataException("Formato dell'elenco vuoto."); if (property.Name == "FormatString") hasFormat = true; else hasWideFormat = true; continue;
                    case "Options": this.ReadOptions(property.Type); continue;
                    default: throw new InvalidDataException("Proprietà del livello non rappresentata: " + property.Name + ".");
                }
            }
            // A decimal level needs FormatString without FormatStringW; a bullet level needs the
            // reverse. A level with no ListType fails here.
            this.ReadByte(); if (listType == "rvlstDecimal" ? !(hasFormat && !hasWideFormat) : listType == "rvlstUnicodeBullet" ? !(hasWideFormat && !hasFormat) : true) throw new InvalidDataException("Tipo e campo formato dell'elenco mancanti o incoerenti.");
        }
        /// <summary>
        /// Type 11 is a zero-terminated set of short strings. It may be empty and may hold
        /// rvloLevelReset at most once.
        /// </summary>
        private void ReadOptions(byte type)
        {
            if (type != 11) throw new InvalidDataException("Opzioni dell'elenco senza insieme verificato.");
            bool seen = false;
            while (this.Peek() != 0) { if (this.ReadShortString() != "rvloLevelReset" || seen) throw new InvalidDataException("Opzione dell'elenco ignota o duplicata."); seen = true; }
            this.ReadByte();
        }
        /// <summary>
        /// Both encodings throw on invalid bytes. The UTF-16 one is little-endian.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true); private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    }
}
