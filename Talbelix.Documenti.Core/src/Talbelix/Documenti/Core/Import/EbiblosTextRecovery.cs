/*
 * Entry points and shared limits for recovering eBiblos documents. Streams are buffered into
 * memory up to 32 MiB and handed to a FromBytes overload together with record, run and text
 * limits. Nested recovery uses the same overload with caller-supplied limits and an optional
 * shared subdocument budget. The strict encoders and the record-header pattern are shared with the
 * cursor and state classes.
 */
using System.Text;
using System.Text.RegularExpressions;
using CompoundFile;

namespace Talbelix.Documenti.Core.Import;

/// <summary>Riapertura difensiva dei documenti eBiblos.</summary>
public static partial class EbiblosTextRecovery
{
    public const int MaximumFileBytes = 32 * 1024 * 1024;
    public const int MaximumXmlBytes = 2 * 1024 * 1024;

    public const int MaximumTextUnits = 4_000_000;
    public const int MaximumRecords = 100_000;
    public const int MaximumNestedParagraphs = 4_096;
    public const int MaximumNestedRuns = 32_768;
    public const int MaximumNestedCharacters = 500_000;

    /// <summary>
    /// Both encoders throw on invalid bytes instead of substituting, so malformed text surfaces as
    /// an exception.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding Utf16 = new(false, false, throwOnInvalidBytes: true);
    /// <summary>
    /// A header line is four integers, a digit from 0 to 3, a tag that is 0 or a quoted string with
    /// doubled quotes, and optional trailing text. NonBacktracking matching with a one-second
    /// timeout bounds the matching time.
    /// </summary>
    private static readonly Regex Header = new(
        @"^(-?[0-9]+) ([0-9]+) (-?[0-9]+) ([0-9]+) ([0-3]) (?<tag>0|""(?:[^""]|"""")*"")(?: (.*))?$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
        TimeSpan.FromSeconds(1));

    public static EbiblosRecoveryResult Load(string path, bool recoverFormatting = false)
    { using var f = File.OpenRead(path); return Read(f, recoverFormatting); }

    public static EbiblosRecoveryResult Read(Stream stream, bool recoverFormatting = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var memory = new MemoryStream();
        byte[] chunk = new byte[16 * 1024];
        int read;
        while ((read = stream.Read(chunk)) > 0)
        {
            // The limit is checked before writing, so exactly 32 MiB is accepted and one more byte
            // throws.
            if (memory.Length + read > MaximumFileBytes)
                throw new InvalidDataException("Archivio eBiblos oltre il limite di trentadue megabyte.");
            memory.Write(chunk, 0, read);
        }
        return FromBytes(memory.ToArray(), recoverFormatting);
    }

    public static EbiblosRecoveryResult FromBytes(byte[] data, bool recoverFormatting = false)
        => FromBytes(data, recoverFormatting, false, true, null,
            MaximumRecords, MaximumRecords, MaximumTextUnits, false, null);

    /// <summary>
    /// Same as the public FromBytes, but with formatting recovery on and the ninth argument set to
    /// true.
    /// </summary>
    internal static EbiblosRecoveryResult RecoverWithDefaults(byte[] data)
        => FromBytes(data, true, false, true, null,
            MaximumRecords, MaximumRecords, MaximumTextUnits, true, null);

    internal static EbiblosRecoveryResult RecoverNested(
        byte[] data,
        FormattingLinkSnapshot? inherited = null,
        int maximumParagraphs = 10_000,
        int maximumRuns = 100_000,
        int maximumCharacters = 500_000,
        SubdocumentBudget? sharedBudget = null)
        => FromBytes(
            data, true, true, false, inherited,
            maximumParagraphs, maximumRuns, maximumCharacters, false, sharedBudget);

    /// <summary>
    /// Represents a paragraph under construction. Text grows in Text, while Pieces keeps one tuple
    /// per appended fragment: text, depth, image id, note id, font size, record index and record
    /// start offset.
    /// </summary>
    private sealed class ParagraphDraft
    {
        public ParagraphDraft(bool pageBreak, int? style)
        {
            Text = new StringBuilder();
            PageBreak = pageBreak;
            Style = style;
            Bookmarks = new List<string>();
            Pieces = new List<(string, int?, string?, string?, string, int, int)>();
        }

        public StringBuilder Text { get; }
        public bool PageBreak { get; }
        public int? Style { get; }
        public ParagraphStyle Heading { get; set; }
        public List<string> Bookmarks { get; }
        public List<(string, int?, string?, string?, string, int, int)> Pieces { get; }
    }
}
