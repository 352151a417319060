/*
 * Ties one source record, found by paragraph index, character offset and length, to a run of
 * output records.
 */
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using CompoundFile;

namespace Talbelix.Documenti.Core.Export;

public sealed record EbiblosRangeSourceRecordMap(
    int SourceRecordNumber,
    int ParagraphIndex,
    int CharacterOffset,
    int CharacterLength,
    int OutputFirstRecordNumber,
    int OutputRecordCount);
