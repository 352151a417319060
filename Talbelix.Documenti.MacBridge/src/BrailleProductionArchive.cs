/*
 * Packs a prepared Braille document into a print-run ZIP and reads such a ZIP back into a
 * BrailleProductionJob. Create renders the PEF and the HTML proof once, then records the size and
 * SHA-256 of those same bytes in the manifest before writing all three entries. Read reverses
 * this. It checks the entry set first, then the manifest, then each file's bytes against the
 * manifest. Only after that does it parse the PEF, so a tampered or oversized entry never reaches
 * the PEF reader.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Braille;

/// <summary>
/// The print-run archive ("tiratura"): a ZIP with manifest.json (BrailleArchiveManifest), the PEF
/// of the selected pages and the HTML proof of the same pages. Read accepts only these three
/// entries and checks size and SHA-256 of each file against the manifest.
/// </summary>
internal static class BrailleProductionArchive
{
    private const string ManifestName = "manifest.json", PefName = "documento.pef", ProofName = "bozza.html";

    public static byte[] Create(PaginatedBraille prepared, DocumentContent source, string pageRange = "")
    {
        // The print plan keeps only the pages in pageRange, with every page parity. Its page
        // numbers go into the manifest, so the manifest lists exactly the pages written to the
        // PEF.
        var plan = BraillePrintPlanBuilder.Build(prepared, new BraillePrintSelection(pageRange, BraillePageParity.All, false, 1, true)).Document;
        // An empty or blank title falls back to "Documento Braille"; the PEF is written in
        // Italian.
        var pef = Encoding.UTF8.GetBytes(new BrailleExportService().ToPef(plan, string.IsNullOrWhiteSpace(source.Title) ? "Documento Braille" : source.Title, null, "it"));
        var proof = Encoding.UTF8.GetBytes(BrailleProofHtml.Create(prepared, source, pageRange));
        // The hashes are computed from the exact byte arrays written below, so a freshly created
        // archive always passes Verified.
        var manifest = new BrailleArchiveManifest(1, plan.Pages.Select(p => p.Number).ToArray(), File(pef), File(proof));
        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Closing this
        // block writes the ZIP directory, and that must happen before ToArray reads the bytes.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            Add(zip, ManifestName, JsonSerializer.SerializeToUtf8Bytes(manifest));
            Add(zip, PefName, pef);
            Add(zip, ProofName, proof);
        }
        return output.ToArray();
    }

    public static BrailleProductionJob Read(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
        // Exactly three entries are required, with exactly these names compared ordinally. For
        // example, two "manifest.json" entries plus a PEF still count three but fail the
        // sorted-name comparison.
        if (zip.Entries.Count != 3 || zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal).SequenceEqual(new[] { ProofName, ManifestName, PefName }.Order(StringComparer.Ordinal)) is false)
            throw new InvalidDataException("Archivio di tiratura non riconosciuto: servono manifesto, PEF e bozza.");
        // The manifest is capped at 64 KiB before it is deserialized.
        var manifest = JsonSerializer.Deserialize<BrailleArchiveManifest>(Entry(zip, ManifestName, 64 * 1024)) ?? throw new InvalidDataException("Manifesto di tiratura non leggibile.");
        // A version other than 1, a missing file record or an empty page list is refused before
        // any file is read.
        if (manifest.Version != 1 || manifest.Pef is null || manifest.Proof is null || manifest.Pages is not { Count: > 0 }) throw new InvalidDataException("Manifesto di tiratura non valido.");
        var pef = Verified(zip, PefName, manifest.Pef, PefBrailleImport.MaximumBytes);
        // The proof is capped at 16 MiB; the PEF uses the PEF importer's own limit.
        var proof = Verified(zip, ProofName, manifest.Proof, 16 * 1024 * 1024);
        // The PEF is parsed only from bytes whose size and hash already matched the manifest.
        using var pefStream = new MemoryStream(pef, false);
        return new BrailleProductionJob(manifest, PefBrailleImport.Read(pefStream), Encoding.UTF8.GetString(proof));
    }

    /// <summary>
    /// ToHexString yields uppercase hex; Verified compares case-insensitively, so a lowercase hash
    /// in a manifest is also accepted.
    /// </summary>
    private static BrailleArchiveFile File(byte[] data) => new(data.Length, Convert.ToHexString(SHA256.HashData(data)));

    private static void Add(ZipArchive zip, string name, byte[] data) { using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open(); entry.Write(data); }

    private static byte[] Entry(ZipArchive zip, string name, long maximum)
    {
        // The entry exists here because Read has already checked the exact name set.
        var entry = zip.GetEntry(name)!;
        // The declared length is checked first, so an oversized entry is refused without being
        // decompressed.
        if (entry.Length > maximum) throw new InvalidDataException("Voce dell’archivio di tiratura oltre il limite: " + name);
        using var input = entry.Open(); using var output = new MemoryStream();
        // The copy is bounded again while reading, because the declared length is not trusted.
        var buffer = new byte[81920]; int read; while ((read = input.Read(buffer)) > 0) { if (output.Length + read > maximum) throw new InvalidDataException("Voce dell’archivio di tiratura oltre il limite: " + name); output.Write(buffer, 0, read); }
        return output.ToArray();
    }

    private static byte[] Verified(ZipArchive zip, string name, BrailleArchiveFile expected, long maximum)
    {
        var data = Entry(zip, name, maximum);
        // Both the length and the hash must match; either mismatch is reported as a modified file.
        if (data.Length != expected.Size || !string.Equals(Convert.ToHexString(SHA256.HashData(data)), expected.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File dell’archivio di tiratura modificato: " + name);
        return data;
    }
}
