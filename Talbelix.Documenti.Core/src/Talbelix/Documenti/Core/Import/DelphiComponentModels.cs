/*
 * Read-only result types for a decoded Delphi component stream: a component node with properties
 * and children, a typed property value, a collection item, and the document record around the
 * root. Constructors copy incoming lists into fresh read-only arrays, so later changes to the
 * caller's lists do not show through. Nodes, values and items also keep the byte offset and length
 * they came from in the source.
 */
using System.Collections.Immutable;

namespace Talbelix.Documenti.Core.Import;

public sealed class DelphiDataValue
{
    private readonly ReadOnlyMemory<byte> _payload;

    public DelphiDataKind Kind { get; }
    /// <summary>
    /// Kind is cast to byte for every kind except Custom, which yields null.
    /// </summary>
    public byte? OriginalTypeCode => Kind is DelphiDataKind.Custom ? null : (byte)Kind;
    public long? IntegerValue { get; }
    public double? FloatingValue { get; }
    public string? TextValue { get; }
    /// <summary>
    /// This depends only on Kind. True gives true, False gives false, and every other kind gives
    /// null.
    /// </summary>
    public bool? BooleanValue => Kind is DelphiDataKind.True ? true : Kind is DelphiDataKind.False ? false : null;
    public int SourceByteOffset { get; }
    public int SourceByteLength { get; }
    public int PayloadByteOffset { get; }
    public int PayloadByteLength => _payload.Length;
    /// <summary>Copy of the undecoded payload bytes.</summary>
    public ReadOnlyMemory<byte> RawPayload => _payload.ToArray();
    public IReadOnlyList<DelphiDataValue> Values { get; }
    public IReadOnlyList<DelphiCollectionItem> CollectionItems { get; }
    public IReadOnlyList<string> SetItems { get; }
    public IReadOnlyList<DelphiComponentNode> Components { get; }

    internal DelphiDataValue(
        DelphiDataKind kind, int sourceOffset, int sourceLength,
        int payloadOffset, ReadOnlyMemory<byte> payload,
        long? integerValue = null, double? floatingValue = null, string? text = null,
        IReadOnlyList<DelphiDataValue>? values = null,
        IReadOnlyList<DelphiCollectionItem>? collection = null,
        IReadOnlyList<string>? set = null,
        IReadOnlyList<DelphiComponentNode>? components = null)
    {
        Kind = kind;
        SourceByteOffset = sourceOffset;
        SourceByteLength = sourceLength;
        PayloadByteOffset = payloadOffset;
        _payload = payload;
        IntegerValue = integerValue;
        FloatingValue = floatingValue;
        TextValue = text;
        // Null lists become empty arrays, so none of the four list properties is ever null.
        Values = (values ?? []).ToArray().AsReadOnly();
        CollectionItems = (collection ?? []).ToArray().AsReadOnly();
        SetItems = (set ?? []).ToArray().AsReadOnly();
        Components = (components ?? []).ToArray().AsReadOnly();
    }
}

public sealed record DelphiCollectionItem(
    long? OrderIndex, IReadOnlyList<DelphiDataProperty> Properties,
    int SourceByteOffset, int SourceByteLength)
{
    /// <summary>
    /// This is a linear, ordinal case-insensitive search that returns the first match. On a miss,
    /// property is null despite its non-nullable type, so check the return value first.
    /// </summary>
    public bool TryGetProperty(string name, out DelphiDataProperty property)
    {
        property = Properties.FirstOrDefault(p => string.Equals(
            p.Name, name, StringComparison.OrdinalIgnoreCase))!;
        return property is not null;
    }
}

public sealed class DelphiComponentNode
{
    public string ClassName { get; }
    public string ObjectName { get; }
    public byte PrefixFlags { get; }
    public int? ChildPosition { get; }
    public IReadOnlyList<DelphiDataProperty> Properties { get; }
    public IReadOnlyList<DelphiComponentNode> Children { get; }
    public int SourceByteOffset { get; }
    public int SourceByteLength { get; }

    internal DelphiComponentNode(
        string className, string objectName, byte flags, int? childPosition,
        int sourceOffset, int sourceLength,
        IReadOnlyList<DelphiDataProperty> properties, IReadOnlyList<DelphiComponentNode> children)
    {
        ClassName = className;
        ObjectName = objectName;
        PrefixFlags = flags;
        ChildPosition = childPosition;
        SourceByteOffset = sourceOffset;
        SourceByteLength = sourceLength;
        // Unlike DelphiDataValue, nulls are not replaced here. Passing null properties or children
        // makes ToArray throw.
        Properties = properties.ToArray().AsReadOnly();
        Children = children.ToArray().AsReadOnly();
    }

    /// <summary>
    /// Uses the same first-match, case-insensitive lookup as DelphiCollectionItem, and it also
    /// leaves property null on a miss.
    /// </summary>
    public bool TryGetProperty(string name, out DelphiDataProperty property)
    {
        property = Properties.FirstOrDefault(p => string.Equals(
            p.Name, name, StringComparison.OrdinalIgnoreCase))!;
        return property is not null;
    }
}

/// <summary>A decoded root of a Delphi TPF0 component stream.</summary>
public sealed record DelphiComponentDocument(
    string Signature, DelphiComponentNode Root, int SourceBytes, string SourceSha256);
