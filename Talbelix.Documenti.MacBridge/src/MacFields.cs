/*
 * Lets a caller list the computed text fields in a document and edit them. Views turns each field
 * occurrence into an anonymous record that carries its position among the flat paragraph list of
 * MacTextProperties.Targets. Change uses the same positions and occurrence order to add,
 * recompute, freeze, retype or reformat fields. Map rebuilds the document by passing every body,
 * note and table-cell paragraph through a callback along with its address. Change validates the
 * document before and after the edit, so a failure anywhere leaves the caller holding the
 * unchanged input.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml;
using Talbelix.Documenti.Core;

static class MacFields
{
    /// <summary>
    /// Body and note paragraphs are indexed within their own list, and row and cell are -1 outside
    /// tables. The add command replaces a paragraph by comparing these addresses with the one taken
    /// from Targets, so both must be built the same way. Null Notes or Tables stay null.
    /// </summary>
    static DocumentContent Map(DocumentContent d,
        Func<DocumentLinkAddress, Paragraph, Paragraph> map) =>
        d with
        {
            Paragraphs = [.. d.Paragraphs.Select((p, i) =>
                map(new(DocumentLinkScope.Body, "", i, -1, -1), p))],
            Notes = d.Notes?.Select(n => n with
                {
                    Paragraphs = [.. n.Paragraphs.Select((p, i) =>
                        map(new(DocumentLinkScope.Note, n.Id, i, -1, -1), p))]
                })
                .ToArray(),
            Tables = d.Tables?.Select(t => t with
                {
                    Rows = [.. t.Rows.Select((r, ri) => r with
                    {
                        Cells = [.. r.Cells.Select((c, ci) => c with
                        {
                            Paragraphs = [.. c.Paragraphs.Select((p, i) =>
                                map(new(DocumentLinkScope.TableCell, t.Id, i, ri, ci), p))]
                        })]
                    })]
                })
                .ToArray()
        };
    // Testo calcolato dal documento, proprietà del campo (facoltativa),
    // posizione globale sul paragrafo, indice segmento e proprietà di carattere.
    public static object[] Views(DocumentContent d)
    {
        var targets = MacTextProperties.Targets(d).ToArray();
        // Maps each paragraph address to its flat index; ToDictionary throws if two targets share
        // an address.
        var positions = targets.Select((t, i) => (t.Item1, i)).ToDictionary(t => t.Item1, t => t.i);
        // The paragraph lookup throws when a field's address is missing from the targets. The font
        // comes from the run at RunIndex among that paragraph's effective runs.
        return [..DocumentTextFields.Enumerate(d).Select((f, i) => new
        {
            i, label = f.Address.Description, kind = (int)f.Field, name = DocumentTextFields.Name(f.Field),
            text = f.CachedText, bookmark = f.FieldBookmark, paragraph = positions[f.Address],
            run = f.RunIndex, font = MacTextProperties.Font(targets[positions[f.Address]].Item2.EffectiveRuns[f.RunIndex])
        })];
    }

    /// <summary>
    /// Only 0 through 6 are accepted, so -1 or 7 throws.
    /// </summary>
    static DocumentTextField Kind(int kind) =>
        kind is >= 0 and <= 6 ? (DocumentTextField)kind : throw new InvalidDataException("Tipo di campo sconosciuto.");

    /// <summary>
    /// The bookmark is used only for BookmarkText, where null becomes an empty name, and for
    /// BookmarkPage; other kinds ignore it.
    /// </summary>
    static InlineSpan Create(DocumentContent d, DocumentTextField kind,
        string? bookmark, InlineFormatting formatting) => kind switch
    {
        DocumentTextField.BookmarkText => DocumentTextFields.CreateReference(d, bookmark ?? "", formatting),
        _ when DocumentTextFields.IsPageField(kind) =>
            DocumentTextFields.CreatePageField(d, kind,
                kind == DocumentTextField.BookmarkPage ? bookmark : null, formatting),
        _ => DocumentTextFields.Create(d, kind, formatting)
    };

    public static DocumentContent Change(DocumentContent d, MacFieldEdit edit)
    {
        DocumentModel.Validate(d);
        DocumentContent next;
        if (edit.Command == "add")
        {
            var targets = MacTextProperties.Targets(d).ToArray();
            if (edit.TargetIndex < 0 || edit.TargetIndex >= targets.Length)
            {
                throw new InvalidDataException("Paragrafo di inserimento non trovato.");
            }
            var target = targets[edit.TargetIndex];
            var kind = Kind(edit.Kind);
            // A body paragraph is accepted only when NoteAnchors marks its index true.
            if (target.Item1.Scope == DocumentLinkScope.Body &&
                !Program.NoteAnchors(d)[target.Item1.ParagraphIndex])
            {
                throw new InvalidDataException("Il paragrafo appartiene a un blocco gestito o separatore.");
            }
            if (DocumentTextFields.IsPageField(kind) && target.Item1.Scope != DocumentLinkScope.Body)
            {
                throw new InvalidDataException("I campi pagina sono supportati soltanto nel corpo.");
            }
            // Rejects a bookmark field whose bookmark resolves to the paragraph being edited; for
            // example, a bookmark that targets body paragraph 3 cannot be inserted into body
            // paragraph 3.
            if (kind is DocumentTextField.BookmarkText or DocumentTextField.BookmarkPage &&
                target.Item1.Scope == DocumentLinkScope.Body &&
                DocumentTextFields.ReferenceTargets(d).TryGetValue(edit.Bookmark ?? "", out var targetParagraph) &&
                targetParagraph == target.Item1.ParagraphIndex)
            {
                throw new InvalidDataException("Un campo non può rimandare al proprio paragrafo di destinazione.");
            }
            // The check runs only when explicit runs exist. Runs whose joined text differs from
            // Text would make the rebuilt Text below silently replace the paragraph's text.
            if (target.Item2.Runs is not null &&
                string.Concat(target.Item2.Runs.Select(r => r.Text)) != target.Item2.Text)
            {
                throw new InvalidDataException(
                    "Testo e segmenti non coincidono: correggere il paragrafo prima di inserire un campo.");
            }
            // Il campo eredita il formato dell'ultimo carattere senza modificare il testo esistente.
            var field = Create(d, kind, edit.Bookmark,
                target.Item2.EffectiveRuns.LastOrDefault()?.Formatting);
            // The new field always goes after the last existing run.
            var runs = target.Item2.EffectiveRuns.Append(field).ToArray();
            var paragraph = target.Item2 with
            {
                Text = string.Concat(runs.Select(r => r.Text)),
                Runs = runs
            };
            next = Map(d, (a, p) => a == target.Item1 ? paragraph : p);
        }
        else if (edit.Command == "refresh-metadata")
        {
            var targets = DocumentTextFields.ReferenceTargets(d);
            // Value is called twice for each field run, once for Text and once for Runs. The cache
            // makes the second call reuse the first result, and each distinct kind and bookmark
            // pair is computed once per refresh.
            var cache = new Dictionary<(DocumentTextField, string?), string>();
            string Value(InlineSpan run)
            {
                var key = (run.TextField!.Value, run.FieldBookmark);
                if (cache.TryGetValue(key, out var value)) return value;
                // A reference takes the text of the body paragraph its bookmark resolves to. A
                // missing or unresolved bookmark throws, which abandons the whole refresh.
                var text = key.Item1 == DocumentTextField.BookmarkText
                    ? (key.FieldBookmark is not null && targets.TryGetValue(key.FieldBookmark, out var target)
                        ? d.Paragraphs[target].Text : throw new InvalidDataException("Rimando REF non risolto: risultati precedenti conservati."))
                    : DocumentTextFields.Value(d, key.Item1);
                // Results longer than 4096 characters, or with characters not allowed in XML,
                // throw before being cached.
                if (text.Length > 4096)
                    throw new InvalidDataException("Risultato del campo oltre4096caratteri.");
                XmlConvert.VerifyXmlChars(text);
                cache.Add(key, text);
                return text;
            }
            // Paragraphs without explicit runs, plain runs and page fields are left as they are;
            // only the other field runs get new text.
            next = Map(d, (_, p) => p.Runs is null ? p : p with
            {
                Text = string.Concat(p.Runs.Select(r => r.TextField is not { } f ||
                    DocumentTextFields.IsPageField(f) ? r : r with { Text = Value(r) }).Select(r => r.Text)),
                Runs = [.. p.Runs.Select(r => r.TextField is not { } f ||
                    DocumentTextFields.IsPageField(f) ? r : r with { Text = Value(r) })]
            });
        }
        else
        {
            // Occurrence indices follow the same enumeration order as the i values returned by
            // Views.
            var occurrences = DocumentTextFields.Enumerate(d);
            if (edit.OccurrenceIndex < 0 || edit.OccurrenceIndex >= occurrences.Count)
            {
                throw new InvalidDataException("Campo non trovato.");
            }
            var selected = occurrences[edit.OccurrenceIndex];
            if (edit.Command == "freeze")
            {
                // Passing null as the kind turns the field into fixed text.
                next = DocumentTextFields.Change(d, selected, null);
            }
            else if (edit.Command == "change")
            {
                var kind = Kind(edit.Kind);
                next = kind == DocumentTextField.BookmarkText
                    ? DocumentTextFields.ChangeReference(d, selected, edit.Bookmark ?? "")
                    : DocumentTextFields.IsPageField(kind)
                        ? DocumentTextFields.ChangePageField(d, selected, kind,
                            kind == DocumentTextField.BookmarkPage ? edit.Bookmark : null)
                        : DocumentTextFields.Change(d, selected, kind);
            }
            else if (edit.Command == "format")
            {
                // Single throws unless exactly one target address matches the field's address.
                var paragraph = MacTextProperties.Targets(d)
                    .Select((t, i) => (t.Item1, i)).Single(t => t.Item1 == selected.Address).i;
                next = MacTextProperties.Change(d, new MacTextPropertyEdit(
                    paragraph, selected.RunIndex, null, edit.FormatPatch ?? []));
            }
            else
            {
                throw new InvalidDataException("Comando campo sconosciuto.");
            }
        }
        // Validating the result makes an edit that breaks the model throw instead of being
        // returned.
        DocumentModel.Validate(next);
        return next;
    }
}
