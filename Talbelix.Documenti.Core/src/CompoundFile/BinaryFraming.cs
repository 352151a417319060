using System.Buffers.Binary;

namespace CompoundFile;

/// <summary>Four-byte little-endian length prefixes of RVF and Delphi binary blocks.</summary>
internal static class BinaryFraming
{
    internal static byte[] Prefix(int length)
    {
        if (length < 0) throw new InvalidDataException("Lunghezza binaria negativa.");
        var bytes = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(bytes, length); return bytes;
    }
}
