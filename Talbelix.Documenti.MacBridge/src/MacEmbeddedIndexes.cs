/// <summary>
/// Checks and applies table-of-contents, index and chapter-numbering operations on a document,
/// chosen by a mode string. Validate runs the matching Prepare or Remove step once and discards its
/// result, so a request the core rejects fails before Copy does any work. Copy then prepares again,
/// repaginates with native measurements until the plan is ready, and applies the plan to the
/// source. For every mode except rebuild-contents, it then refreshes fields and managed indexes
/// when the result has any. Navigate maps a paragraph inside the embedded contents to its heading
/// and passes every other paragraph to the index resolver.
/// </summary>
internal static class MacEmbeddedIndexes
{
    public static bool IsMode(string mode)
    {
        // These are the nine modes that Validate and Copy handle; any other string reaches the
        // default branch in Validate and throws.
        return mode is "insert-contents" or "remove-contents" or "insert-analytical" or "insert-structured" or "refresh-embedded" or "rebuild-contents" or "remove-index" or "number-and-refresh" or "remove-number-and-refresh";
    }

    public static void Validate(Talbelix.Documenti.Core.DocumentContent d, MacIndexSpec s)
    {
        // A value of -1 means no explicit position and becomes null below; otherwise any value
        // from 0 to Count is accepted, so with 5 paragraphs 0 to 5 pass and 6 throws.
        if (s.InsertionIndex < -1 || s.InsertionIndex > d.Paragraphs.Count)
            throw new System.IO.InvalidDataException("Posizione di inserimento fuori dal corpo.");
        switch (s.Mode)
        {
            case "insert-contents":
                // The plan is thrown away here; only the checks Prepare makes matter, and Copy
                // calls Prepare again with the same arguments.
                Talbelix.Documenti.Core.DocumentEmbeddedContents.Prepare(d, s.InsertionIndex >= 0 ? s.InsertionIndex : null, MacIndexes.Contents(s));
                break;
            case "insert-analytical":
            case "insert-structured":
                Talbelix.Documenti.Core.DocumentEmbeddedIndex.Prepare(d, s.InsertionIndex >= 0 ? s.InsertionIndex : null, Settings(s));
                break;
            case "remove-contents":
                Talbelix.Documenti.Core.DocumentEmbeddedContents.Remove(d); break;
            case "remove-index":
                Talbelix.Documenti.Core.DocumentEmbeddedIndex.Remove(d); break;
            case "number-and-refresh": Talbelix.Documenti.Core.DocumentChapterNumbering.Prepare(d, MacIndexes.Chapters(s)); break;
            case "remove-number-and-refresh": Talbelix.Documenti.Core.DocumentChapterNumbering.Remove(d); break;
            case "refresh-embedded":
                // Refresh-embedded has nothing to work on unless the document holds at least one
                // text field or managed index.
                if (!Talbelix.Documenti.Core.DocumentTextFields.HasFields(d) && !Talbelix.Documenti.Core.DocumentDerivedContent.HasManagedIndexes(d)) throw new System.IO.InvalidDataException("Nessun campo o indice gestito da aggiornare."); break;
            case "rebuild-contents":
                // The range must be explicit whole paragraphs: start ≥ 0, count ≥ 1 and start +
                // count ≤ Count; with 10 paragraphs, start 8 and count 2 pass, while start 9 and
                // count 2 fail because 9 > 10 − 2.
                if (s.InsertionIndex < 0 || s.ParagraphCount < 1 || s.InsertionIndex > d.Paragraphs.Count - s.ParagraphCount) throw new System.IO.InvalidDataException("Seleziona paragrafi interi esistenti per il sommario statico."); break;
            default: throw new System.IO.InvalidDataException("Operazione non riconosciuta.");
        }
    }

    private static Talbelix.Documenti.Core.DocumentStructuredIndexSettings Settings(MacIndexSpec s)
    {
        // For analytical mode, this builds level-1 settings with one entry per term, keyed term0,
        // term1 and so on, using the term for both text fields; null Terms gives no entries.
        return s.Mode != "insert-structured" ? new(1, MacIndexes.Options(s), (s.Terms ?? System.Array.Empty<string>()).Select((t, i) => new Talbelix.Documenti.Core.DocumentIndexEntryDefinition($"term{i}", t, t, null, null)).ToArray()) : MacIndexes.Settings(s);
    }

    public static (Talbelix.Documenti.Core.DocumentContent Document, string Description) Copy(Talbelix.Documenti.Core.DocumentContent source, MacIndexSpec s)
    {
        // Validate repeats the checks, so Copy never starts work on a request that Validate would
        // reject.
        Validate(source, s);
        // The measurements object supplies the native measuring delegates and token for the
        // repagination and refresh steps below, and it is disposed when Copy returns.
        using var measurements = new MacNativeMeasurements();
        var document = source;
        string text;
        switch (s.Mode)
        {
            case "insert-contents":
                // On the next line, each round measures a fresh copy of the plan, blocking on the
                // async call, and feeds the result to Repaginate until the plan reports Ready.
                var contentsPlan = Talbelix.Documenti.Core.DocumentEmbeddedContents.Prepare(source, s.InsertionIndex >= 0 ? s.InsertionIndex : null, MacIndexes.Contents(s));
                while (!contentsPlan.Ready) contentsPlan = Talbelix.Documenti.Core.DocumentEmbeddedContents.Repaginate(contentsPlan, measurements.Contents(contentsPlan.CreateCopy()).GetAwaiter().GetResult());
                // The finished plan is applied to the original source, not to the copies used for
                // measuring.
                document = Talbelix.Documenti.Core.DocumentEmbeddedContents.Apply(source, contentsPlan);
                text = contentsPlan.Description;
                break;
            case "insert-analytical":
            case "insert-structured":
                // The analytical measurement also receives the plan's nested search plan, and the
                // loop repeats until Ready in the same way as for contents.
                var indexPlan = Talbelix.Documenti.Core.DocumentEmbeddedIndex.Prepare(source, s.InsertionIndex >= 0 ? s.InsertionIndex : null, Settings(s));
                while (!indexPlan.Ready) indexPlan = Talbelix.Documenti.Core.DocumentEmbeddedIndex.Repaginate(indexPlan, measurements.Analytical(indexPlan.CreateCopy(), indexPlan.SearchPlan.SearchPlan).GetAwaiter().GetResult());
                document = Talbelix.Documenti.Core.DocumentEmbeddedIndex.Apply(source, indexPlan);
                text = indexPlan.Description;
                break;
            case "remove-contents":
                var removeContents = Talbelix.Documenti.Core.DocumentEmbeddedContents.Remove(source);
                document = Talbelix.Documenti.Core.DocumentEmbeddedContents.Apply(source, removeContents);
                text = removeContents.Description;
                break;
            case "remove-index":
                var removeIndex = Talbelix.Documenti.Core.DocumentEmbeddedIndex.Remove(source);
                document = Talbelix.Documenti.Core.DocumentEmbeddedIndex.Apply(source, removeIndex);
                text = removeIndex.Description;
                break;
            case "number-and-refresh":
            case "remove-number-and-refresh":
                // Both numbering modes share one Apply call; the mode only decides whether the
                // plan comes from Prepare or from Remove.
                var chapter = s.Mode == "number-and-refresh" ? Talbelix.Documenti.Core.DocumentChapterNumbering.Prepare(source, MacIndexes.Chapters(s)) : Talbelix.Documenti.Core.DocumentChapterNumbering.Remove(source);
                document = Talbelix.Documenti.Core.DocumentChapterNumbering.Apply(source, chapter);
                text = chapter.Description;
                break;
#pragma warning disable VSTHRD002
            case "rebuild-contents":
                // Rebuild returns directly and skips the shared refresh below, because its own
                // preparation already receives the field, contents and analytical measurers.
                var replacement = Talbelix.Documenti.Core.DocumentContentsReplacement.PrepareAsync(source, s.InsertionIndex, s.ParagraphCount, MacIndexes.Contents(s), measurements.Fields, measurements.Contents, measurements.Analytical, measurements.Token).GetAwaiter().GetResult();
                return (Talbelix.Documenti.Core.DocumentContentsReplacement.Apply(source, replacement), replacement.Description);
#pragma warning restore VSTHRD002
            // Only refresh-embedded reaches this branch, since Validate rejects unknown modes; the
            // document stays as the source, and the refresh below does the work.
            default: text = "Aggiornamento congiunto di campi e indici."; break;
        }
        // The check runs on the result, so a removal that leaves no fields or managed indexes
        // skips the refresh.
        if (Talbelix.Documenti.Core.DocumentTextFields.HasFields(document) || Talbelix.Documenti.Core.DocumentDerivedContent.HasManagedIndexes(document))
        {
            var refresh = Talbelix.Documenti.Core.DocumentDerivedContent.PrepareAsync(document, measurements.Fields, measurements.Contents, measurements.Analytical, null, measurements.Token).GetAwaiter().GetResult();
            document = Talbelix.Documenti.Core.DocumentDerivedContent.Apply(document, refresh);
            // The refresh description is added after the operation's text, separated by a blank
            // line.
            text += "\n\n" + refresh.Description;
        }
        return (document, text);
    }

    public static System.Collections.Generic.IReadOnlyList<Talbelix.Documenti.Core.DocumentIndexLocation> Navigate(Talbelix.Documenti.Core.DocumentContent d, int index)
    {
        var contents = Talbelix.Documenti.Core.DocumentEmbeddedContents.Read(d);
        // Both bounds are strict: with start 3 and count 4, only paragraphs 4, 5 and 6 resolve to
        // a heading, while 3 and 7 fall through to the index resolver.
        if (contents != null && index > contents.StartParagraphIndex && index < contents.StartParagraphIndex + contents.ParagraphCount)
        {
            var h = Talbelix.Documenti.Core.DocumentEmbeddedContents.ResolveHeading(d, index);
            // The result is a single location at the heading paragraph with both offsets 0,
            // carrying the heading text.
            return new[] { new Talbelix.Documenti.Core.DocumentIndexLocation(h, 0, 0, d.Paragraphs[h].Text) };
        }
        return Talbelix.Documenti.Core.DocumentEmbeddedIndex.Resolve(d, index);
    }
}
