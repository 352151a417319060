/*
 * Keeps crash-recovery copies of editor sessions as two alternating slot files per session id.
 * Save holds an exclusive lock file while it checks both slots, then writes to the slot chosen by
 * generation parity. Catalog lists the newest valid generation of each session. Load imports both
 * slots and returns the highest generation that reads back, so a damaged newest copy falls back to
 * the older one.
 */
namespace Talbelix.Documenti.Core;

public static class DocumentSessionRecovery
{
    public static string Save(string directory, EditorSession session)
    {
        var bytes = DocumentSessionFormat.Export(session);
        var full = Path.GetFullPath(directory);
        Directory.CreateDirectory(full);
        // FileShare.None makes a second concurrent Save for the same session fail here rather than
        // interleave. The handle stays open until the method returns, so it covers both the
        // generation check and the write.
        using var locker = new FileStream(Path.Combine(full, $"session-{session.Id:N}.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        for (var generation = 0; generation < 2; generation++)
        {
            var existingPath = Slot(full, session.Id, generation);
            if (!File.Exists(existingPath)) continue;

            RecoverySessionInfo? existing = null;
            // A slot that cannot be inspected counts as absent, so a corrupted copy does not block
            // saving over it.
            try { existing = DocumentSessionFormat.Inspect(existingPath); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
            if (existing is null) continue;
            // The save stops if a slot holds another id or a generation not lower than the one
            // being saved. For example, saving generation 5 throws while either slot holds 5 or 6.
            if (existing.Id != session.Id || existing.Generation >= session.Generation)
                throw new InvalidDataException("La cartella contiene già una generazione uguale o più recente della sessione. Nessuna copia sostituita.");
        }

        // Parity picks the slot: generation 6 goes to slot 0 and leaves generation 5 untouched in
        // slot 1 as a fallback if this write is lost.
        var path = Slot(full, session.Id, (int)(session.Generation % 2));
        // The random suffix and CreateNew keep the temporary name unique. Writing and flushing it
        // fully before the move means the slot file is replaced only once the new bytes are on
        // disk.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    public static RecoverySessionCatalog Catalog(string directory)
    {
        var sessions = new List<RecoverySessionInfo>();
        var diagnostics = new List<string>();
        if (!Directory.Exists(directory))
            return new(sessions.AsReadOnly(), diagnostics.AsReadOnly());

        // Taking 257 newest-first files shows whether more than 256 exist without inspecting them
        // all. Only the first 256 are inspected.
        var candidates = Directory.EnumerateFiles(directory, "session-*.tadsession", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc).Take(257).ToArray();
        if (candidates.Length > 256)
            diagnostics.Add("Il catalogo mostra i 256 archivi più recenti. Gli altri file sono conservati nella cartella di recupero.");
        foreach (var path in candidates.Take(256))
        {
            try
            {
                var info = DocumentSessionFormat.Inspect(path);
                // The file must sit at one of the two slot paths derived from the id in its own
                // manifest, compared case-insensitively. A renamed or copied archive is therefore
                // reported as a diagnostic instead of listed.
                if (!Enumerable.Range(0, 2).Any(slot => string.Equals(
                    Path.GetFullPath(path), Slot(Path.GetFullPath(directory), info.Id, slot), StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Identità del file e del manifest non corrispondenti.");
                sessions.Add(info);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { diagnostics.Add(Path.GetFileName(path) + ": " + exception.Message); }
        }
        // Both slots of a session may be valid, so only the highest generation per id is kept.
        // Sessions are then ordered with the most recently saved first.
        return new(sessions.GroupBy(item => item.Id)
            .Select(group => group.OrderByDescending(item => item.Generation).First())
            .OrderByDescending(item => item.SavedUtc).ToArray(), diagnostics.AsReadOnly());
    }

    public static RecoveredEditorSession Load(string directory, Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("Identità di sessione vuota.");
        EditorSession? selected = null;
        var diagnostics = new List<string>();
        for (var slot = 0; slot < 2; slot++)
        {
            var path = Slot(Path.GetFullPath(directory), id, slot);
            if (!File.Exists(path)) continue;
            try
            {
                if (new FileInfo(path).Length > 40L * 1024 * 1024) throw new InvalidDataException("Archivio oltre il limite.");
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                var imported = DocumentSessionFormat.Import(stream);
                if (imported.Id != id) throw new InvalidDataException("Identità della sessione diversa dal file.");
                // Each slot is imported independently. For example, a corrupt generation 6 in slot
                // 0 and a valid 5 in slot 1 yield generation 5 together with diagnostics.
                if (selected is null || imported.Generation > selected.Generation) selected = imported;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { diagnostics.Add(Path.GetFileName(path) + ": " + exception.Message); }
        }
        if (selected is null)
            throw new InvalidDataException("Nessuna copia valida della sessione. " + string.Join(" ", diagnostics));
        if (diagnostics.Count > 0)
            diagnostics.Add($"Viene proposta la generazione valida più recente: {selected.Generation}. Verificare il contenuto recuperato.");
        return new(selected, diagnostics.AsReadOnly());
    }

    private static string Slot(string full, Guid id, int slot) => Path.Combine(full, $"session-{id:N}-{slot}.tadsession");
}
