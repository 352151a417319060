/*
 * Byte-sized value-kind tags: Null is 0, the rest follow consecutively, and Custom is pinned to
 * 255.
 */
namespace Talbelix.Documenti.Core.Import;

public enum DelphiDataKind : byte
{
    Null, List, Int8, Int16, Int32, Extended, AnsiString, Identifier, False, True,
    Binary, Set, LegacyLongString, Nil, Collection, Single, Currency, Date, WideString, Int64, Utf8String, Double, Custom = 255
}
