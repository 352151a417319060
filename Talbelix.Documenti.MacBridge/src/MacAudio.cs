/*
 * Prepares a document for speech synthesis and turns the synthesized audio into a zipped DAISY
 * book. Plan narrows the document to a checked selection or to a reading copy, can flatten deep
 * headings for DAISY, and enforces size limits. It then applies the pronunciation dictionary to
 * each paragraph and returns the prepared model, its hash and the spoken texts. Build later takes
 * that prepared document and a directory with one WAV file per paragraph, checks the files, builds
 * the book in a staging folder and zips it. Plan and ValidatePronunciations share Pronunciations,
 * so both accept and reject the same dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using Talbelix.Documenti.Core;

/// <summary>
/// Start and Length are read only when Selection is true, and they index the body text view.
/// Pronunciations holds one "written=spoken" rule per line.
/// </summary>
internal sealed record MacAudioSpec(bool Selection = false, int Start = 0, int Length = 0, bool ReadingCopy = false, bool ForDaisy = false, bool ReduceHeadings = false, string Pronunciations = "");

internal sealed record MacDaisySpec(string InputDirectory, string Narrator = "Sintesi vocale locale Apple");

internal static class MacAudio
{
    public static object Plan(DocumentContent original, string hash, MacAudioSpec spec)
    {
        var document = original; var notes = new List<string>();
        if (spec.Selection)
        {
            var textView = MacBodyEditing.View(original).Text;
            // Length is compared with the remaining text rather than computing Start + Length, so
            // the check cannot overflow. For example, with 10 characters, Start 8 and Length 3 is
            // rejected because 3 > 2.
            if (spec.Start < 0 || spec.Length <= 0 || spec.Start > textView.Length || spec.Length > textView.Length - spec.Start) throw new InvalidDataException("Seleziona il testo da leggere.");
            var boundaries = StringInfo.ParseCombiningCharacters(textView).Append(textView.Length).ToHashSet();
            if (!boundaries.Contains(spec.Start) || !boundaries.Contains(spec.Start + spec.Length)) throw new InvalidDataException("La selezione divide un carattere Unicode.");
            document = DocumentContent.FromText(textView.Substring(spec.Start, spec.Length), original.Title + " — selezione", original.Author) with { Metadata = new DocumentMetadata(original.Metadata?.Language) };
        }
        else
        {
            // Without a reading copy, any tables, notes, images, formulas or non-empty page-layout
            // stories reject the request, because reading the plain paragraphs alone would leave
            // that content out.
            if ((document.Tables is {Count: > 0} || document.Notes is {Count: > 0} || document.Images is {Count: > 0} || DocumentMath.HasFormulas(document) || document.PageLayout is { } layout && DocumentPages.Stories(layout).Any(story => story is not null && !string.IsNullOrEmpty(DocumentPages.PlainText(story)))) && !spec.ReadingCopy) throw new InvalidDataException("Prepara esplicitamente una copia testuale completa per includere tabelle, note, immagini, formule e testate nell’audio.");
            // The description and warnings of the reading copy go into the returned notes.
            if (spec.ReadingCopy) { var copy = Talbelix.Documenti.Core.Braille.BrailleReadingCopies.Prepare(document); document = copy.Document; notes.Add(copy.Describe()); notes.AddRange(copy.Warnings); }
        }
        if (spec.ForDaisy)
        {
            // Applies only to DAISY output. Every style ordered after Heading6 is set to Heading6.
            if (spec.ReduceHeadings && document.Paragraphs.Any(p => p.Style > ParagraphStyle.Heading6))
            {
                document = document with { Paragraphs = [.. document.Paragraphs.Select(p => p.Style <= ParagraphStyle.Heading6 ? p : p with { Style = ParagraphStyle.Heading6 })] };
                notes.Add("Copia DAISY: titoli7,8e9 ricondotti esplicitamente al livello6. Il documento originale resta invariato.");
            }
            document = Talbelix.Documenti.Core.Audio.Daisy202Builder.PrepareDocument(document);
        }
        // Requires at least one non-blank paragraph, between 1 and 2,000,000 characters in total
        // (summed as long) and at most 10,000 paragraphs.
        var contentSize = document.Paragraphs.Sum(p => (long)p.Text.Length); if (!document.Paragraphs.Any(p => !string.IsNullOrWhiteSpace(p.Text)) || contentSize is <= 0 or > 2_000_000 || document.Paragraphs.Count > 10_000) throw new InvalidDataException("Audio: limite di due milioni di caratteri e diecimila paragrafi non vuoti.");
        var (rules, substitutions) = Pronunciations(spec.Pronunciations);
        long spokenSize = 0; var timer = Stopwatch.StartNew();
        // Select is lazy. ToArray runs it once and in order, so the shared timer and the
        // spokenSize running total accumulate correctly.
        var items = document.Paragraphs.Select((p, i) => {
            // The timer is checked once per paragraph, and each Replace call is bounded by the
            // regex's one-second timeout.
            if (timer.Elapsed > TimeSpan.FromSeconds(5)) throw new InvalidDataException("Preparazione delle pronunce oltre cinque secondi.");
            // The dictionary ignores case, so a match such as "KM" finds the rule written "km".
            var spoken = rules is null ? p.Text : rules.Replace(p.Text, m => substitutions[m.Value]); spokenSize += spoken.Length;
            if (spokenSize > 2_000_000) throw new InvalidDataException("Le pronunce espandono il testo oltre due milioni di caratteri.");
            return new{index=i,style=(int)p.Style,text=p.Text,spokenText=spoken};
        }).ToArray();
        // Max is safe here because the check above guarantees at least one item.
        return new{changed=true,sourceModelSha256=hash,preparedModel=Program.Snapshot(document),preparedModelSha256=Program.ModelHash(document),title=document.Title,author=document.Author,useTitles=spec.ForDaisy,items,notes,phoneticPreview=string.Join("\n",items.Select(p=>p.spokenText)),maximumUtteranceCharacters=items.Max(p=>p.spokenText.Length)};
    }

    /// <summary>
    /// Returns the rule count. Invalid dictionaries throw the same errors that Plan would raise.
    /// </summary>
    internal static int ValidatePronunciations(string text) => Pronunciations(text).substitutions.Count;

    private static (Regex? rules, Dictionary<string,string> substitutions) Pronunciations(string text)
    {
        if (text.Length > 800_000) throw new InvalidDataException("Dizionario delle pronunce troppo grande.");
        var values = new Dictionary<string,string>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var row in text.Replace("\r\n","\n").Split('\n').Where(r=>!string.IsNullOrWhiteSpace(r)))
        {
            // The row splits at the first '=', so the spoken side may itself contain '='. A
            // missing or leading '=' is rejected.
            var index = row.IndexOf('='); if (index <= 0) throw new InvalidDataException("Ogni pronuncia richiede scritto=pronunciato.");
            var left = row[..index].Trim();
            var right = row[(index + 1)..].Trim();
            // TryAdd with the case-insensitive comparer rejects "Km=..." after "km=...". At most
            // 1000 rules are allowed.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) || left.Length > 200 || right.Length > 500 || left.Any(char.IsControl) || right.Any(char.IsControl) || values.Count >= 1000 || !values.TryAdd(left, right)) throw new InvalidDataException("Regola vuota, duplicata, oltre i limiti o contenente controlli.");
            // Throws if either side contains characters that are invalid in XML.
            XmlConvert.VerifyXmlChars(left); XmlConvert.VerifyXmlChars(right);
        }
        if (values.Count == 0) return (null,values);
        // Keys are sorted longest first so that the alternation prefers "km/h" over "km". The
        // lookarounds stop matches inside words, meaning next to letters, marks, digits or
        // underscore.
        return (new Regex(@"(?<![\p{L}\p{M}\p{N}_])(?:"+string.Join("|",values.Keys.OrderByDescending(k=>k.Length).Select(Regex.Escape))+@")(?![\p{L}\p{M}\p{N}_])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1)),values);
    }

    public static object Build(DocumentContent prepared, string hash, MacDaisySpec spec)
    {
        // Rejects a missing directory or one that is a symbolic link.
        var root = Path.GetFullPath(spec.InputDirectory); var directory = new DirectoryInfo(root); if (!directory.Exists || directory.LinkTarget is not null) throw new InvalidDataException("Cartella audio privata non valida.");
        // Paragraph index i maps to the file p{i+1:D5}.wav, so the first paragraph is p00001.wav.
        var paths = Enumerable.Range(1,prepared.Paragraphs.Count).Select(i=>Path.Combine(root,$"p{i:D5}.wav")).ToArray(); long total=0;
        foreach (var path in paths)
        {
            var info=new FileInfo(path); if(!info.Exists || info.LinkTarget is not null || info.Length > 512*1024*1024L) throw new InvalidDataException("Segmento WAV assente, collegamento o oltre512MiB.");
            // ReadPcmWave is called only to validate the format. The combined size must stay
            // within 4 GiB.
            Talbelix.Documenti.Core.Audio.Daisy202Builder.ReadPcmWave(path); if((total+=info.Length)>4L*1024*1024*1024) throw new InvalidDataException("Audio oltre4GiB.");
        }
        // GUID names keep each build's staging folder and package apart. CreateNew fails instead
        // of overwriting.
        var staging=Path.Combine(root,"daisy-book-"+Guid.NewGuid().ToString("N"));
        var daisy=Talbelix.Documenti.Core.Audio.Daisy202Builder.Build(prepared,paths,staging,spec.Narrator);
        var package=Path.Combine(root,"daisy-"+Guid.NewGuid().ToString("N")+".zip");
        using (var stream=new FileStream(package,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
            using var zip=new System.IO.Compression.ZipArchive(stream,System.IO.Compression.ZipArchiveMode.Create);
            // Ordinal sorting gives a deterministic entry order. Only top-level files of the
            // staging folder are packed.
            foreach(var path in Directory.EnumerateFiles(staging).Order(StringComparer.Ordinal)){using var output=zip.CreateEntry(Path.GetFileName(path),System.IO.Compression.CompressionLevel.Fastest).Open();using var input=File.OpenRead(path);input.CopyTo(output);}
        }
        // The package is reopened after the archive and stream are disposed, so the hash covers
        // the finished zip.
        using var packageStream=File.OpenRead(package);
        return new{changed=true,sourceModelSha256=hash,packagePath=package,packageSha256=Convert.ToHexString(SHA256.HashData(packageStream)),packageBytes=new FileInfo(package).Length,durationSeconds=daisy.Duration.TotalSeconds,segments=daisy.AudioSegments,warnings=daisy.Warnings};
    }
}
