/*
 * Record pairing a context key with its raw value and recognition flag.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Core.Import;

public sealed record EbiblosContextField(string Key, string RawValue, bool RecognizedKey);
