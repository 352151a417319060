/*
 * Maps (owner, property) name pairs to delegates that read a property value from a DelphiReader,
 * with ordinal case-insensitive matching. The constructor checks and copies the whole table once.
 * Each lookup joins owner and property with a NUL character into a single key.
 */
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal sealed class ReaderRegistry
{
    private readonly Dictionary<string, Func<DelphiReader, DelphiDataValue>> _readers =
        new(StringComparer.OrdinalIgnoreCase);

    internal ReaderRegistry(IReadOnlyDictionary<(string Owner, string Property), Func<DelphiReader, DelphiDataValue>> readers)
    {
        foreach (var entry in readers)
        {
            // NUL is refused in either name because two different pairs could otherwise join into
            // the same key. TryAdd also fails on pairs that differ only by letter case.
            if (string.IsNullOrEmpty(entry.Key.Owner)
                || string.IsNullOrEmpty(entry.Key.Property)
                || entry.Key.Owner.Contains('\0')
                || entry.Key.Property.Contains('\0')
                || entry.Value is null
                || !_readers.TryAdd(entry.Key.Owner + "\0" + entry.Key.Property, entry.Value))
            {
                throw new ArgumentException("Profilo di proprietà Delphi non valido o duplicato.");
            }
        }
    }

    internal bool TryGetReader(string owner, string property, out Func<DelphiReader, DelphiDataValue>? reader)
        => _readers.TryGetValue(owner + "\0" + property, out reader);
}
