/*
 * Parses a Compound File Binary container held in memory and returns the bytes of named streams.
 * The constructor checks the header, builds the FAT from the header and DIFAT lists, follows the
 * directory, mini FAT and mini stream chains, and indexes stream entries by case-insensitive name.
 * OpenStream later walks a stream's chain through the FAT or mini FAT and copies its sectors.
 * Every walk goes through Chain, which records in an owner array which chain claimed each sector,
 * so sectors shared by two chains make the file invalid.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CompoundFile
{
    sealed class CompoundFileReader
    {
        readonly byte[] _file;
        readonly Dictionary<string, StreamEntry> _streams = new(StringComparer.OrdinalIgnoreCase);
        readonly int _sectorSize;
        /// <summary>
        /// End, Free, FatMarker and DifatMarker are the format's end-of-chain, free, FAT and DIFAT
        /// sector values. End, FatMarker and DifatMarker are also reused as owner tags for the
        /// directory, mini FAT and mini stream chains.
        /// </summary>
        const int End = -2, Free = -1, FatMarker = -3, DifatMarker = -4, MaximumBytes = 32 * 1024 * 1024, MiniSize = 64, Cutoff = 4096;
        /// <summary>
        /// Owner arrays hold 0 for an unclaimed sector, Free for a reserved FAT or DIFAT sector, or
        /// the tag of the chain that claimed it.
        /// </summary>
        readonly int[] _fat, _owners, _miniFat, _miniOwners;
        readonly byte[] _miniStream;
        static readonly UnicodeEncoding Names = new(false, false, true);

        /// <summary>
        /// Id is the directory entry index and serves as the owner tag of the stream's chain.
        /// </summary>
        sealed record StreamEntry(int Id, int Start, int Size);

        public CompoundFileReader(byte[] file)
        {
            ArgumentNullException.ThrowIfNull(file);
            _file = file;
            int length = file.Length;
            if (length is < 512 or > MaximumBytes || !file.AsSpan(0, 8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
                throw Invalid();
            int version = Short(file, 26), shift = Short(file, 30);
            // Only two layouts pass: version 3 with 512-byte sectors, or version 4 with 4096-byte
            // sectors. Both need 64-byte mini sectors and a 4096-byte cutoff.
            if ((version != 3 || shift != 9) && (version != 4 || shift != 12) || Short(file, 28) != 0xFFFE || Short(file, 32) != 6 || Int(file, 56) != Cutoff) throw Invalid();
            _sectorSize = 1 << shift;
            if (file.Length % _sectorSize != 0 || file.Length < 3 * _sectorSize) throw Invalid();
            // The header fills slot zero, so a 5120-byte v3 file has 9 addressable sectors.
            int count = file.Length / _sectorSize - 1;
            _owners = new int[count];
            _fat = new int[count];
            LoadFat();
            // Version 3 must declare zero and walks its directory chain with no expected length.
            // Version 4 must declare a positive count, and the chain has to match it.
            int declaredDirectorySectors = Int(file, 40); if (version == 3 ? declaredDirectorySectors != 0 : declaredDirectorySectors <= 0) throw Invalid();
            List<int> directorySectors = Chain(Int(file, 48), _fat, _owners, End, version == 3 ? null : declaredDirectorySectors);
            byte[] directory = Read(directorySectors, directorySectors.Count * _sectorSize, false);
            // Entry 0 is the root, of type 5. Its size gives the mini stream length and its start
            // sector begins the mini stream chain.
            if (directory.Length < 128 || directory[66] != 5) throw Invalid();
            int declaredMiniFatSectors = Int(file, 64); if (declaredMiniFatSectors < 0 || declaredMiniFatSectors > count) throw Invalid();
            List<int> miniFatSectors = Chain(Int(file, 60), _fat, _owners, FatMarker, declaredMiniFatSectors);
            int miniStreamSize = ReadSize(directory, 0, version);
            _miniOwners = new int[Divide(miniStreamSize, MiniSize)];
            // There must be one mini FAT entry per mini sector. A 10000-byte mini stream needs 157
            // entries, so with 128 entries per 512-byte sector at least 2 sectors are required.
            // This keeps the index below in range.
            if (_miniOwners.Length > declaredMiniFatSectors * (_sectorSize / 4)) throw Invalid();
            _miniFat = new int[_miniOwners.Length];
            for (int i = 0; i < _miniFat.Length; i++) _miniFat[i] = Int(_file, Start(miniFatSectors[i / (_sectorSize / 4)]) + i % (_sectorSize / 4) * 4);
            List<int> miniStreamSectors = Chain(Int(directory, 116), _fat, _owners, DifatMarker, Divide(miniStreamSize, _sectorSize));
            _miniStream = Read(miniStreamSectors, miniStreamSize, false);
            LoadDirectory(directory, version);
        }

        /// <summary>
        /// The 109 header slots and then each DIFAT sector are scanned; a DIFAT sector's last int
        /// links to the next one. Free slots are skipped, and each listed sector is reserved so
        /// none can appear twice. Once the FAT is built, each of these sectors must be marked FAT
        /// or DIFAT in it.
        /// </summary>
        void LoadFat()
        {
            int count = Int(_file, 44), entries = _sectorSize / 4;
            // The count must be enough to map every sector, but no more than there are sectors.
            if (count < Divide(_fat.Length, entries) || count > _fat.Length) throw Invalid();
            var fatSectors = new List<int>(count); var difatSectors = new List<int>();
            for (int i = 0; i < 109; i++) AddFatSector(Int(_file, 76 + 4 * i));
            int next = Int(_file, 68), declaredDifat = Int(_file, 72);
            if (declaredDifat < 0 || declaredDifat > _fat.Length) throw Invalid();
            for (int i = 0; i < declaredDifat; i++)
            {
                Reserve(next); difatSectors.Add(next); int pointer = Start(next);
                for (int j = 0; j < entries - 1; j++) AddFatSector(Int(_file, pointer + 4 * j));
                next = Int(_file, pointer + _sectorSize - 4);
            }
            if ((declaredDifat > 0 && next != End) || fatSectors.Count != count) throw Invalid();
            for (int i = 0; i < _fat.Length; i++) _fat[i] = Int(_file, Start(fatSectors[i / entries]) + i % entries * 4);
            if (fatSectors.Any(IsDataSector) || difatSectors.Any(n => _fat[n] != DifatMarker)) throw Invalid();
            void AddFatSector(int sector) { if (sector == Free) return; if (fatSectors.Count >= count) throw Invalid(); Reserve(sector); fatSectors.Add(sector); }
            bool IsDataSector(int sector) => _fat[sector] is not (FatMarker or DifatMarker);
        }

        /// <summary>
        /// Throws for an out-of-range or already-claimed sector.
        /// </summary>
        void Reserve(int sector) { if ((uint)sector >= _owners.Length || _owners[sector] != 0) throw Invalid(); _owners[sector] = Free; }

        /// <summary>
        /// An explicit stack walks from the root's child and pushes only left and right sibling
        /// links, so children of storage entries are not visited. The visited set rejects cycles,
        /// and names must be unique ignoring case.
        /// </summary>
        void LoadDirectory(byte[] directory, int version)
        {
            var stack = new Stack<int>(); var visited = new HashSet<int>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stack.Push(Int(directory, 76));
            while (stack.TryPop(out int id))
            {
                if (id == Free) continue;
                if (id <= 0 || id >= directory.Length / 128 || !visited.Add(id)) throw Invalid();
                int offset = id * 128;
                byte type = directory[offset + 66]; int byteLength = Short(directory, offset + 64);
                if (type is not (1 or 2) || byteLength is < 4 or > 64) throw Invalid();
                // The length counts bytes including the UTF-16 terminator, which is dropped from
                // the decoded name.
                if (byteLength % 2 != 0 || Short(directory, offset + byteLength - 2) != 0) throw Invalid();
                string name; try { name = Names.GetString(directory, offset, byteLength - 2); } catch (DecoderFallbackException) { throw Invalid(); }
                if (name.Contains('\0') || !names.Add(name)) throw Invalid();
                if (type == 2)
                {
                    if (Int(directory, offset + 76) != Free) throw Invalid();
                    _streams.Add(name, new(id, Int(directory, offset + 116), ReadSize(directory, offset, version)));
                }
                stack.Push(Int(directory, offset + 68)); stack.Push(Int(directory, offset + 72));
            }
        }

        public byte[] OpenStream(string name)
        {
            if (!_streams.TryGetValue(name, out StreamEntry? entry)) throw new InvalidDataException("Il documento Word non contiene il flusso richiesto " + name + ".");
            // A 4095-byte stream reads 64 mini sectors; a 4096-byte stream reads 8 regular sectors
            // in a v3 file.
            bool mini = entry.Size < Cutoff; int unit = mini ? MiniSize : _sectorSize;
            // Because the tag is the entry id, reopening the same stream succeeds.
            List<int> sectors = Chain(entry.Start, mini ? _miniFat : _fat, mini ? _miniOwners : _owners, entry.Id, Divide(entry.Size, unit));
            return Read(sectors, entry.Size, mini);
        }

        /// <summary>
        /// Follows next until End. An out-of-range, repeated or foreign-owned sector throws, as
        /// does a chain longer than expected or, when given, of a different length. Owners are
        /// written only after the whole chain passes. An expected count of 0 returns empty without
        /// reading first.
        /// </summary>
        static List<int> Chain(int first, int[] next, int[] owners, int owner, int? expected)
        {
            if (expected == 0) return new List<int>();
            if (expected < 0 || expected > next.Length) throw Invalid();
            var result = new List<int>(); var seen = new HashSet<int>();
            for (int sector = first; sector != End; sector = next[sector])
            {
                if ((uint)sector >= next.Length || owners[sector] != 0 && owners[sector] != owner || result.Count == expected || !seen.Add(sector)) throw Invalid();
                result.Add(sector);
            }
            if (expected.HasValue && result.Count != expected) throw Invalid();
            foreach (int sector in result) owners[sector] = owner;
            return result;
        }

        /// <summary>
        /// Only the remainder is copied from the last unit: 5000 bytes over 10 sectors of 512 take
        /// 392 from the tenth. Mini offsets index _miniStream, which the constructor loads first.
        /// </summary>
        byte[] Read(IReadOnlyList<int> sectors, int length, bool mini)
        {
            var bytes = new byte[length]; byte[] source = mini ? _miniStream : _file;
            int unit = mini ? MiniSize : _sectorSize, written = 0;
            foreach (int sector in sectors)
            {
                int count = Math.Min(unit, length - written), offset = mini ? sector * MiniSize : Start(sector);
                if (offset < 0 || offset > source.Length - count) throw Invalid();
                source.AsSpan(offset, count).CopyTo(bytes.AsSpan(written)); written += count;
            }
            return bytes;
        }

        // [MS-CFB] 2.6.1, 2.6.2 and 2.6.4: v3 uses 512-byte sectors and ignores the reserved high size DWORD.
        static int ReadSize(byte[] directory, int offset, int version)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(offset + 120));
            // The size cap keeps the cast to int from going negative.
            if (version == 4 && Int(directory, offset + 124) != 0 || size > MaximumBytes) throw Invalid();
            return (int)size;
        }
        int Start(int sector) => (sector + 1) * _sectorSize;
        /// <summary>
        /// Rounds up: Divide(5000, 512) is 10.
        /// </summary>
        static int Divide(int length, int unit) => (length + unit - 1) / unit;
        static int Short(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
        static int Int(byte[] data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
        static InvalidDataException Invalid() => new("Il contenitore del documento Word è incompleto o incoerente.");
    }
}
