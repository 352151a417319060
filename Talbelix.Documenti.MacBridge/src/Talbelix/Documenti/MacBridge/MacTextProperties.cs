/*
 * Lists the formatting of every paragraph and text run as flat string dictionaries, then applies
 * string edits back to an immutable document. Targets walks body, note and table-cell paragraphs
 * in a fixed order. Views and Change both index into that order, so an index from Views picks the
 * same paragraph in Change while the document is unchanged. Properties and Font show current
 * values; Patch keeps only changed keys; range-checked parsers turn them back into typed values,
 * converting millimetres to points. Change validates the document before and after rebuilding it
 * with record copies.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.MacBridge;

internal static class MacTextProperties
{
    /// <summary>
    /// Array position doubles as the enum value both ways: the tabs entry in Properties indexes by
    /// the enum, and Tabs casts the found index back. Reordering changes the mapping.
    /// </summary>
    private static readonly string[] Alignments = ["sinistra", "centro", "destra", "decimale"];
    private static readonly string[] Leaders = ["nessuno", "punti", "trattini", "sottolineato"];
    /// <summary>
    /// The "R" format with invariant culture gives text that parses back to the same double and
    /// always uses '.' as the decimal separator.
    /// </summary>
    internal static string N(double n) => n.ToString("R", CultureInfo.InvariantCulture);
    private static string B(bool b) => b ? "true" : "false";
    /// <summary>
    /// Order is body paragraphs, then each note's paragraphs, then table cells row by row and cell
    /// by cell. Null Notes or Tables add nothing. Body addresses use an empty id and -1 for row and
    /// column. The position in this sequence is the target index.
    /// </summary>
    internal static IEnumerable<(DocumentLinkAddress Address, Paragraph Paragraph)> Targets(DocumentContent d)
    {
        for (var i = 0; i < d.Paragraphs.Count; i++)
        {
            yield return (new DocumentLinkAddress(DocumentLinkScope.Body, "", i, -1, -1), d.Paragraphs[i]);
        }

        foreach (var n in d.Notes ?? [])
        {
            for (var i = 0; i < n.Paragraphs.Count; i++)
            {
                yield return (new DocumentLinkAddress(DocumentLinkScope.Note, n.Id, i, -1, -1), n.Paragraphs[i]);
            }
        }

        foreach (var t in d.Tables ?? [])
        {
            for (var i = 0; i < t.Rows.Count; i++)
            {
                for (var c = 0; c < t.Rows[i].Cells.Count; c++)
                {
                    for (var p = 0; p < t.Rows[i].Cells[c].Paragraphs.Count; p++)
                    {
                        // Table addresses hold the paragraph index within the cell first, then the
                        // row and column.
                        yield return (new DocumentLinkAddress(DocumentLinkScope.TableCell, t.Id, p, i, c), t.Rows[i].Cells[c].Paragraphs[p]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Indents and tab positions are stored in points and shown in millimetres: 72 pt gives 72 *
    /// 25.4 / 72 = 25.4. Spacing and line height pass through unconverted. Tabs become one
    /// "mm;alignment;leader" line each, joined by newlines, which is the format Tabs parses.
    /// </summary>
    private static Dictionary<string, string> Properties(Paragraph p)
    {
        var f = p.Formatting ?? new ParagraphFormatting();
        return new Dictionary<string, string>
        {
            ["alignment"] = ((int)f.Alignment).ToString(), ["style"] = ((int)p.Style).ToString(),
            ["left"] = N(f.IndentLeft * 25.4 / 72.0),
            ["right"] = N(f.IndentRight * 25.4 / 72.0),
            ["first"] = N(f.FirstLineIndent * 25.4 / 72.0),
            ["before"] = N(f.SpaceBefore),
            ["after"] = N(f.SpaceAfter),
            ["line"] = N(f.LineHeight),
            ["rtl"] = B(f.RightToLeft),
            ["listKind"] = ((int)f.ListKind).ToString(),
            ["listLevel"] = f.ListLevel.ToString(),
            ["listStart"] = f.ListStartNumber?.ToString() ?? "",
            ["listId"] = f.ListSequenceId ?? "",
            ["pageBreak"] = B(p.PageBreakBefore),
            ["tabs"] = string.Join("\n", DocumentTabStops.Effective(f).Select(s => N(s.Position * 25.4 / 72.0) + ";" + Alignments[(int)s.Alignment] + ";" + Leaders[(int)s.Leader]))
        };
    }
    /// <summary>
    /// Null values show as empty strings, and ApplyFont reads an empty string back as clearing that
    /// property.
    /// </summary>
    internal static Dictionary<string, string> Font(InlineSpan r)
    {
        var f = r.Formatting ?? new InlineFormatting();
        return new Dictionary<string, string>
        {
            ["bold"] = B(f.Bold), ["italic"] = B(f.Italic), ["underline"] = B(f.Underline),
            ["fontName"] = f.FontName ?? "",
            ["fontSize"] = f.FontSize is { } s ? N(s) : "",
            ["color"] = f.Color ?? "", ["language"] = f.Language ?? ""
        };
    }
    /// <summary>
    /// A paragraph with no effective runs still shows one empty run, so segment 0 exists in both
    /// Views and Change.
    /// </summary>
    private static IReadOnlyList<InlineSpan> Runs(Paragraph p) => p.EffectiveRuns.Count > 0 ? p.EffectiveRuns : [new InlineSpan("")];
    /// <summary>
    /// Cuts to the first maximum characters and appends an ellipsis, so a 500-character text with
    /// maximum 300 becomes 301 characters.
    /// </summary>
    private static string Preview(string text, int maximum) => text.Length <= maximum ? text : text[..maximum] + "…";
    /// <summary>
    /// Each target becomes one object whose index is the TargetIndex that Change expects. The
    /// segment kind takes the first match in order: formula, field, note reference, image, link,
    /// else text. A run with both NoteId and Link reports a note reference.
    /// </summary>
    public static object[] Views(DocumentContent d)
    {
        var allowed = Program.NoteAnchors(d);
        return Targets(d).Select((t, i) => new
        {
            index = i,
            description = t.Address.Description,
            text = Preview(t.Paragraph.Text, 300),
            editable = t.Address.Scope != DocumentLinkScope.Body || allowed[t.Address.ParagraphIndex],
            properties = Properties(t.Paragraph),
            segments = Runs(t.Paragraph).Select((r, seg) => new
            {
                index = seg,
                text = Preview(r.Text, 120),
                kind = r.Formula is not null ? "formula"
                    : r.TextField.HasValue ? "campo"
                    : r.NoteId is not null ? "richiamo nota"
                    : r.ImageId is not null ? "immagine"
                    : r.Link is not null ? "collegamento"
                    : "testo",
                properties = Font(r)
            }).ToArray()
        }).ToArray();
    }

    /// <summary>
    /// Rejects the whole patch if it has more keys than the current set, an unknown key, a null
    /// value, or a value over 1024 characters (32768 for tabs). A null patch counts as empty. Only
    /// values differing from the current text are returned, so sending back the unchanged strings
    /// from Views gives an empty result.
    /// </summary>
    private static Dictionary<string, string> Patch(Dictionary<string, string> patch, Dictionary<string, string> current)
    {
        patch ??= new();
        if (patch.Count > current.Count || patch.Any(p => !current.ContainsKey(p.Key) || p.Value is null || p.Value.Length > (p.Key == "tabs" ? 32_768 : 1024)))
        {
            throw new InvalidDataException("Proprietà di formattazione sconosciuta o oltre i limiti.");
        }

        return patch.Where(p => p.Value != current[p.Key]).ToDictionary(p => p.Key, p => p.Value);
    }

    internal static double Number(string text, double min, double max)
    {
        // The comma is swapped for a dot, so "12,5" parses as 12.5. Infinity, NaN and values
        // outside the inclusive bounds throw.
        if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < min || value > max)
        {
            throw new InvalidDataException($"Indica una misura compresa tra {min} e {max}.");
        }

        return value;
    }

    private static int Integer(string text, int min, int max)
    {
        // Parses with invariant culture and inclusive bounds; decimals or values out of range
        // throw.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
        {
            throw new InvalidDataException($"Indica un numero intero compreso tra {min} e {max}.");
        }

        return value;
    }

    private static bool Boolean(string text)
    {
        // bool.TryParse matches "true" and "false" without regard to case.
        if (!bool.TryParse(text, out var value))
        {
            throw new InvalidDataException("Valore vero/falso non valido.");
        }

        return value;
    }

    /// <summary>
    /// An empty string clears the property as null. Longer text throws, and
    /// XmlConvert.VerifyXmlChars throws on characters not allowed in XML.
    /// </summary>
    private static string? Optional(string text, int max)
    {
        if (text.Length == 0)
        {
            return null;
        }

        if (text.Length > max)
        {
            throw new InvalidDataException("Proprietà del carattere oltre il limite.");
        }

        XmlConvert.VerifyXmlChars(text);
        return text;
    }

    private static IReadOnlyList<ParagraphTabStop>? Tabs(string value)
    {
        if (value.Length == 0)
        {
            return null;
        }

        var result = new List<ParagraphTabStop>();
        // CRLF is normalised first. Every line must split into exactly three parts, so a trailing
        // newline leaves an empty line and throws. Example "12,7;centro;punti": 12.7 * 72 / 25.4 =
        // 36 pt, centre alignment (index 1), dotted leader (index 1).
        foreach (var line in value.Replace("\r\n", "\n").Split('\n'))
        {
            var parts = line.Split(';');
            if (parts.Length != 3)
            {
                throw new InvalidDataException("Ogni tabulazione richiede posizione in millimetri;allineamento;riempimento.");
            }

            var alignment = Array.IndexOf(Alignments, parts[1].Trim().ToLowerInvariant());
            var leader = Array.IndexOf(Leaders, parts[2].Trim().ToLowerInvariant());
            if (alignment < 0 || leader < 0)
            {
                throw new InvalidDataException("Allineamento o riempimento tabulazione sconosciuto.");
            }

            result.Add(new ParagraphTabStop(Number(parts[0], 0, 3500) * 72 / 25.4, (TabStopAlignment)alignment, (TabStopLeader)leader));
        }

        // The whole list goes to DocumentTabStops.Validate before it is returned; an empty input
        // string instead returns null.
        DocumentTabStops.Validate(result);
        return result;
    }

    /// <summary>
    /// Applies the paragraph patch, then the run patch, to one target. If the resulting paragraph
    /// equals the original, the same document instance is returned.
    /// </summary>
    public static DocumentContent Change(DocumentContent d, MacTextPropertyEdit edit)
    {
        DocumentModel.Validate(d);
        var targets = Targets(d).ToArray();
        if (edit.TargetIndex < 0 || edit.TargetIndex >= targets.Length)
        {
            throw new InvalidDataException("Paragrafo di formattazione non trovato.");
        }

        var target = targets[edit.TargetIndex];
        var p = target.Paragraph;
        if (target.Address.Scope == DocumentLinkScope.Body && !Program.NoteAnchors(d)[target.Address.ParagraphIndex])
        {
            throw new InvalidDataException("Il paragrafo appartiene a un blocco gestito o separatore: usa il comando specifico.");
        }

        // Each changed key is parsed on its own; any parse failure throws and no part of the edit
        // is kept.
        var patch = Patch(edit.ParagraphPatch, Properties(p));
        var formatting = p.Formatting ?? new ParagraphFormatting();
        foreach (var property in patch)
        {
            switch (property.Key)
            {
                case "style": p = p with { Style = (ParagraphStyle)Integer(property.Value, 0, 9) }; break;
                // Turning the page break off also clears the braille odd-page and volume-break
                // flags; turning it on leaves them as they were.
                case "pageBreak": var pageBreak = Boolean(property.Value); p = p with { PageBreakBefore = pageBreak, BrailleOddPageBefore = pageBreak && p.BrailleOddPageBefore, BrailleVolumeBreakBefore = pageBreak && p.BrailleVolumeBreakBefore }; break;
                case "alignment": formatting = formatting with { Alignment = (ParagraphAlignment)Integer(property.Value, 0, 3) }; break;
                // Millimetres convert to points, so 25.4 mm gives 72 pt. The first-line indent
                // accepts down to -100 mm for hanging indents.
                case "left": formatting = formatting with { IndentLeft = Number(property.Value, 0, 150) * 72 / 25.4 }; break;
                case "right": formatting = formatting with { IndentRight = Number(property.Value, 0, 150) * 72 / 25.4 }; break;
                case "first": formatting = formatting with { FirstLineIndent = Number(property.Value, -100, 150) * 72 / 25.4 }; break;
                case "before": formatting = formatting with { SpaceBefore = Number(property.Value, 0, 200) }; break;
                case "after": formatting = formatting with { SpaceAfter = Number(property.Value, 0, 200) }; break;
                case "line": formatting = formatting with { LineHeight = Number(property.Value, 0.5, 5) }; break;
                case "rtl": formatting = formatting with { RightToLeft = Boolean(property.Value) }; break;
                case "listKind": formatting = formatting with { ListKind = (ListKind)Integer(property.Value, 0, 2) }; break;
                case "listLevel": formatting = formatting with { ListLevel = Integer(property.Value, 0, 8) }; break;
                // An empty string clears the list start number.
                case "listStart": formatting = formatting with { ListStartNumber = property.Value.Length == 0 ? null : Integer(property.Value, 1, 1_000_000) }; break;
                case "listId": formatting = formatting with { ListSequenceId = Optional(property.Value, 128) }; break;
                // Writing tabs always clears the plain TabStops list, and an empty string leaves
                // no tab stops at all.
                case "tabs": formatting = formatting with { TabStops = null, DetailedTabStops = Tabs(property.Value) }; break;
            }
        }

        // Setting the list kind to None resets level, start and id, overriding values set earlier
        // in the same patch.
        if (patch.ContainsKey("listKind") && formatting.ListKind == ListKind.None)
        {
            formatting = formatting with { ListLevel = 0, ListStartNumber = null, ListSequenceId = null };
        }

        // The formatting record is attached only for keys other than style and page break, so
        // those edits leave a null Formatting null.
        if (patch.Keys.Any(k => k is not ("style" or "pageBreak")))
        {
            p = p with { Formatting = formatting };
        }

        if (edit.RunPatch?.Count > 0)
        {
            // Runs come from the already edited paragraph; an empty paragraph gets its single
            // empty run stored only if the font actually changes.
            var runs = Runs(p).ToArray();
            if (edit.RunIndex < 0 || edit.RunIndex >= runs.Length)
            {
                throw new InvalidDataException("Segmento di testo non trovato.");
            }

            var original = runs[edit.RunIndex];
            var format = ApplyFont(original.Formatting, edit.RunPatch);
            if (original.Formatting != format)
            {
                runs[edit.RunIndex] = original with { Formatting = format };
                p = p with { Runs = runs };
            }
        }

        // Record equality compares values, so an edit that changes nothing returns d untouched.
        if (p == target.Paragraph)
        {
            return d;
        }

        // Replace rebuilds each paragraph's address the same way as Targets. Only the target
        // address matches, so exactly one paragraph is swapped.
        var paragraphs = d.Paragraphs.Select((old, i) => Replace(new DocumentLinkAddress(DocumentLinkScope.Body, "", i, -1, -1), old)).ToArray();
        Paragraph Replace(DocumentLinkAddress a, Paragraph old) => a == target.Address ? p : old;
        var updated = d with
        {
            Paragraphs = paragraphs,
            Notes = d.Notes?.Select(n => n with { Paragraphs = n.Paragraphs.Select((q, i) => Replace(new DocumentLinkAddress(DocumentLinkScope.Note, n.Id, i, -1, -1), q)).ToArray() }).ToArray(),
            Tables = d.Tables?.Select(t => t with { Rows = t.Rows.Select((r, ri) => r with { Cells = r.Cells.Select((c, ci) => c with { Paragraphs = c.Paragraphs.Select((q, i) => Replace(new DocumentLinkAddress(DocumentLinkScope.TableCell, t.Id, i, ri, ci), q)).ToArray() }).ToArray() }).ToArray() }).ToArray()
        };
        DocumentModel.Validate(updated);
        return updated;
    }

    internal static InlineFormatting? ApplyFont(InlineFormatting? original, Dictionary<string, string> patch)
    {
        var format = original ?? new InlineFormatting();
        // Changes are measured against Font's rendering of the current format. When nothing
        // differs, the original reference, possibly null, is returned.
        var changed = Patch(patch, Font(new InlineSpan("", format)));
        if (changed.Count == 0)
        {
            return original;
        }

        foreach (var property in changed)
        {
            format = property.Key switch
            {
                "bold" => format with { Bold = Boolean(property.Value) },
                "italic" => format with { Italic = Boolean(property.Value) },
                "underline" => format with { Underline = Boolean(property.Value) },
                "fontName" => format with { FontName = Optional(property.Value, 256) },
                "fontSize" => format with { FontSize = property.Value.Length == 0 ? null : Number(property.Value, 6, 150) },
                "color" => format with { Color = Color(property.Value) },
                "language" => format with { Language = Optional(property.Value, 100) },
                _ => throw new InvalidDataException("Proprietà carattere sconosciuta.")
            };
        }

        return format;
    }

    /// <summary>
    /// Empty clears the colour. Six hex digits with an optional leading '#' are accepted and stored
    /// as given, so "#1A2b3C" keeps its '#' and mixed case.
    /// </summary>
    private static string? Color(string value)
    {
        if (value.Length == 0)
        {
            return null;
        }

        var hex = value.StartsWith('#') ? value[1..] : value;
        if (hex.Length != 6 || hex.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new InvalidDataException("Usa un colore esadecimale RGB a sei cifre.");
        }

        return value;
    }
}
