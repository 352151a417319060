/*
 * Turns LaTeX source into document paragraphs in one pass. Load strips comments, reads title and
 * author from the whole source, keeps only the body of the document environment and lets
 * SplitBlocks cut it into blocks. Each block is then handled as a skipped command, list boundary,
 * table, figure, heading, list item or plain paragraph, and a stack of open list kinds carries
 * nesting from block to block. Argument extracts brace-balanced command arguments, and Inline
 * walks inline markup into formatted runs, adding its notices to the same warning list that Load
 * returns without duplicates.
 */
using System.Text;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Imports the text of a LaTeX file: title and author, sections as headings, paragraphs separated by
/// blank lines, itemize/enumerate lists, bold, italic and underline. Formulas and tables are not
/// interpreted: they stay as source text preceded by a notice to be checked.
/// </summary>
internal static class LatexImporter
{
    /// <summary>
    /// Keys are tried as "\name{" or the starred "\name*{"; part and chapter share Heading1, so
    /// section becomes Heading2.
    /// </summary>
    private static readonly Dictionary<string, ParagraphStyle> Headings = new(StringComparer.Ordinal)
    { ["part"] = ParagraphStyle.Heading1, ["chapter"] = ParagraphStyle.Heading1, ["section"] = ParagraphStyle.Heading2, ["subsection"] = ParagraphStyle.Heading3, ["subsubsection"] = ParagraphStyle.Heading4, ["paragraph"] = ParagraphStyle.Heading5, ["subparagraph"] = ParagraphStyle.Heading6 };

    /// <summary>
    /// Inline compares each name with its exact "\begin{name}" text, so equation and equation* are
    /// separate entries, each closed by its own \end.
    /// </summary>
    private static readonly string[] MathEnvironments = ["equation", "equation*", "align", "align*", "gather", "gather*", "multline", "multline*", "eqnarray", "eqnarray*", "displaymath", "math"];

    public static LoadResult Load(string source)
    {
        var warnings = new List<string>();
        // Comments run from an unescaped % to the end of the line.
        var text = string.Join("\n", source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(StripComment));
        // Title and author are read before the body is cut out, so they are found in the preamble;
        // a missing one becomes an empty string.
        string title = Argument(text, "title") ?? "", author = Argument(text, "author") ?? "";
        var begin = text.IndexOf("\\begin{document}", StringComparison.Ordinal);
        var end = text.IndexOf("\\end{document}", StringComparison.Ordinal);
        // Without \begin{document} the whole source is the body; a missing or misplaced
        // \end{document} lets the body run to the end of the text.
        if (begin >= 0) text = text[(begin + "\\begin{document}".Length)..(end > begin ? end : text.Length)];
        var paragraphs = new List<Paragraph>();
        // Open list environments: the top gives the kind of new items and the depth gives their
        // level, across blocks.
        var listKind = new Stack<ListKind>();
        foreach (var block in SplitBlocks(text))
        {
            var trimmed = block.Trim();
            if (trimmed.Length == 0 || trimmed is "\\maketitle" or "\\tableofcontents") continue;
            // The opening line pushes the list kind, and whatever follows its first closing brace
            // in the same block is still handled below, such as \item lines that follow without a
            // blank line.
            if (trimmed.StartsWith("\\begin{itemize}", StringComparison.Ordinal) || trimmed.StartsWith("\\begin{enumerate}", StringComparison.Ordinal)) { listKind.Push(trimmed.Contains("enumerate", StringComparison.Ordinal) ? ListKind.Numbered : ListKind.Bullet); trimmed = trimmed[(trimmed.IndexOf('}') + 1)..].Trim(); if (trimmed.Length == 0) continue; }
            // An unmatched \end is ignored instead of popping an empty stack; any text in this
            // block is dropped.
            if (trimmed.StartsWith("\\end{itemize}", StringComparison.Ordinal) || trimmed.StartsWith("\\end{enumerate}", StringComparison.Ordinal)) { if (listKind.Count > 0) listKind.Pop(); continue; }
            // A tabular block arrives whole, blank lines included, because SplitBlocks does not
            // split an open tabular.
            if (trimmed.StartsWith("\\begin{tabular", StringComparison.Ordinal) || trimmed.StartsWith("\\begin{table", StringComparison.Ordinal))
            { paragraphs.Add(new Paragraph(DocumentFormats.TexTableFallbackPrefix + "]: " + trimmed)); warnings.Add("Tabelle LaTeX conservate come testo sorgente da verificare."); continue; }
            // A figure keeps its file name and caption; the accessibility review and the Braille guard look for this marker.
            if (trimmed.StartsWith("\\begin{figure", StringComparison.Ordinal))
            {
                // Only the part before \end{figure is searched for the image and caption; without
                // a closing tag the whole block is used.
                var close = trimmed.IndexOf("\\end{figure", StringComparison.Ordinal); var figure = close < 0 ? trimmed : trimmed[..close];
                // The optional [options] are skipped; with no \includegraphics the group is empty
                // and the text says there is no file.
                var file = System.Text.RegularExpressions.Regex.Match(figure, @"\\includegraphics\s*(?:\[[^\]]*\])?\s*\{([^}]*)\}").Groups[1].Value.Trim();
                // Trailing dots are trimmed before one is added, so a caption "Schema." yields "
                // Schema." and not "Schema..".
                var caption = Argument(figure, "caption") is { } captionText ? " " + Inline(captionText, warnings).Paragraph.Text.TrimEnd('.') + "." : "";
                paragraphs.Add(new Paragraph("[Figura LaTeX " + (file.Length > 0 ? file : "senza file") + "]" + caption + " Descrizione dell’immagine assente."));
                warnings.Add("Figure LaTeX importate come riferimento e didascalia: aggiungere una descrizione verificata dell’immagine.");
                // Text after the brace that closes \end{figure} in the same block becomes a
                // paragraph of its own.
                if (close >= 0 && trimmed[(trimmed.IndexOf('}', close) + 1)..].Trim() is { Length: > 0 } rest) paragraphs.Add(Inline(rest, warnings).Paragraph);
                continue;
            }
            var command = Headings.Keys.FirstOrDefault(name => trimmed.StartsWith("\\" + name + "{", StringComparison.Ordinal) || trimmed.StartsWith("\\" + name + "*{", StringComparison.Ordinal));
            // The plain form is tried first, then the starred one; the heading keeps Inline's
            // runs, so bold or italic inside a title survives.
            if (command is not null) { var (heading, _) = Inline(Argument(trimmed, command.TrimEnd('*')) ?? Argument(trimmed, command + "*") ?? "", warnings); paragraphs.Add(new Paragraph(heading.Text, Headings[command]) { Runs = heading.Runs }); continue; }
            if (trimmed.StartsWith("\\item", StringComparison.Ordinal) || listKind.Count > 0)
            {
                // Each piece between \item markers becomes one list paragraph; any text before the
                // first \item in a list block also becomes an item.
                foreach (var item in trimmed.Split("\\item", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var (paragraph, _) = Inline(item, warnings);
                    // The level is the list depth minus one, held between 0 and 8: an item two
                    // lists deep gets level 1, and a stray \item outside any list becomes a bullet
                    // at level 0.
                    paragraphs.Add(paragraph with { Formatting = new ParagraphFormatting(ListKind: listKind.Count > 0 ? listKind.Peek() : ListKind.Bullet, ListLevel: Math.Max(0, Math.Min(8, listKind.Count - 1))) });
                }
                continue;
            }
            paragraphs.Add(Inline(trimmed, warnings).Paragraph);
        }
        // A document always has at least one paragraph, even when the body is empty.
        if (paragraphs.Count == 0) paragraphs.Add(new Paragraph(""));
        warnings.Add("Importazione LaTeX limitata a testo, titoli, elenchi e stili di carattere: comandi, formule e tabelle vanno verificati.");
        // Title and author go through Inline to drop commands and keep only plain text; any
        // formula notices land in the same list.
        var document = new DocumentContent(Inline(title, warnings).Paragraph.Text, Inline(author, warnings).Paragraph.Text, paragraphs.ToArray());
        warnings.AddRange(DocumentModel.Validate(document));
        // Distinct merges repeated notices, such as one per formula, into one.
        return new LoadResult(document, warnings.Distinct().ToArray());
    }

    private static string StripComment(string line)
    {
        // A backslash skips the next character, so \% stays as text while "\\%" still starts a
        // comment after the line break. Example: "50\% fatto % nota" keeps "50\% fatto ".
        for (var i = 0; i < line.Length; i++) { if (line[i] == '\\') { i++; continue; } if (line[i] == '%') return line[..i]; }
        return line;
    }

    /// <summary>Blocks are separated by blank lines; list and table environments also start a block of their own.</summary>
    private static IEnumerable<string> SplitBlocks(string text)
    {
        var current = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            // A line is a boundary when it is blank, opens any environment except the equation
            // forms, closes a list or starts a heading command.
            bool boundary = trimmed.Length == 0 || trimmed.StartsWith("\\begin{", StringComparison.Ordinal) && !trimmed.StartsWith("\\begin{equation", StringComparison.Ordinal) || trimmed.StartsWith("\\end{itemize}", StringComparison.Ordinal) || trimmed.StartsWith("\\end{enumerate}", StringComparison.Ordinal) || Headings.Keys.Any(h => trimmed.StartsWith("\\" + h + "{", StringComparison.Ordinal) || trimmed.StartsWith("\\" + h + "*{", StringComparison.Ordinal));
            // The collected block is emitted before the boundary line unless it is a tabular still
            // waiting for \end{tabular, so blank lines inside a table do not split it.
            if (boundary && current.Length > 0 && !(current.ToString().TrimStart().StartsWith("\\begin{tabular", StringComparison.Ordinal) && !current.ToString().Contains("\\end{tabular", StringComparison.Ordinal))) { yield return current.ToString(); current.Clear(); }
            current.Append(line).Append('\n');
            // After a list end, a tabular end or a heading line the block closes at once, so a
            // heading stands alone and the text after it starts a new block.
            if (trimmed.StartsWith("\\end{itemize}", StringComparison.Ordinal) || trimmed.StartsWith("\\end{enumerate}", StringComparison.Ordinal) || trimmed.StartsWith("\\end{tabular", StringComparison.Ordinal) || Headings.Keys.Any(h => trimmed.StartsWith("\\" + h, StringComparison.Ordinal))) { yield return current.ToString(); current.Clear(); }
        }
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>The balanced-brace argument of the first \name{...} in the text, or null.</summary>
    private static string? Argument(string text, string name)
    {
        var at = text.IndexOf("\\" + name + "{", StringComparison.Ordinal);
        if (at < 0) return null;
        // start lies just past the backslash, the name and the opening brace, hence the 2.
        var start = at + name.Length + 2; var depth = 1;
        // Escaped characters are skipped so \{ and \} do not change depth; "\textbf{a{b}c}" gives
        // "a{b}c". Unbalanced braces give null.
        for (var i = start; i < text.Length; i++) { if (text[i] == '\\') { i++; continue; } if (text[i] == '{') depth++; else if (text[i] == '}' && --depth == 0) return text[start..i]; }
        return null;
    }

    /// <summary>Converts inline LaTeX into text runs: styling commands become formatting, math stays as marked source.</summary>
    private static (Paragraph Paragraph, int Runs) Inline(string source, List<string> warnings)
    {
        var runs = new List<InlineSpan>();
        // Walk appends runs in reading order to the shared list; nested styling recurses with the
        // combined formatting, so \textbf{\emph{x}} yields one bold italic run.
        void Walk(string text, InlineFormatting formatting)
        {
            var buffer = new StringBuilder();
            // Pending text is flushed before a nested style starts, so it keeps the outer
            // formatting.
            void Flush() { if (buffer.Length > 0) { runs.Add(new InlineSpan(buffer.ToString(), formatting)); buffer.Clear(); } }
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '$')
                {
                    // $$ opens display math closed by $$, and a single $ is closed by the next $;
                    // an unclosed formula runs to the end of the text.
                    var display = i + 1 < text.Length && text[i + 1] == '$'; var close = text.IndexOf(display ? "$$" : "$", i + (display ? 2 : 1), StringComparison.Ordinal);
                    if (close < 0) close = text.Length;
                    buffer.Append(DocumentFormats.TexFormulaFallbackPrefix).Append("]: ").Append(text[i..Math.Min(text.Length, close + (display ? 2 : 1))]);
                    warnings.Add("Formule LaTeX conservate come testo sorgente da verificare.");
                    // i is set to the last closing dollar so the loop step moves past it: for "$x$
                    // y" close is 2 and reading resumes at the space.
                    i = close + (display ? 1 : 0); continue;
                }
                if (c == '~') { buffer.Append('\u00A0'); continue; }
                // Grouping braces are dropped, but their content is still read.
                if (c is '{' or '}') continue;
                if (c == '\n') { buffer.Append(' '); continue; }
                if (c != '\\') { buffer.Append(c); continue; }
                if (i + 1 >= text.Length) break;
                var next = text[i + 1];
                // \\ becomes a line break, and the spaces and newlines after it are skipped.
                if (next == '\\') { buffer.Append('\n'); i++; while (i + 1 < text.Length && text[i + 1] is ' ' or '\n') i++; continue; }
                // Display environments such as equation or align are kept as marked source like \[ \].
                var environment = next == 'b' ? MathEnvironments.FirstOrDefault(e => string.CompareOrdinal(text, i, "\\begin{" + e + "}", 0, e.Length + 8) == 0) : null;
                if (next is '[' or '(' || environment is not null)
                {
                    var closing = environment is not null ? "\\end{" + environment + "}" : next == '[' ? "\\]" : "\\)"; var stop = text.IndexOf(closing, i + 2, StringComparison.Ordinal);
                    // For unclosed math, stop is set so the slice reaches the end and i lands on
                    // the last character, which ends the walk.
                    if (stop < 0) stop = text.Length - closing.Length;
                    buffer.Append(DocumentFormats.TexFormulaFallbackPrefix).Append("]: ").Append(text[i..Math.Min(text.Length, stop + closing.Length)]);
                    warnings.Add("Formule LaTeX conservate come testo sorgente da verificare.");
                    i = stop + closing.Length - 1; continue;
                }
                // Accents such as \'e, \`{a} or \"o become the accented letter.
                var accent = next switch { '\'' => '\u0301', '`' => '\u0300', '^' => '\u0302', '"' => '\u0308', '~' => '\u0303', _ => '\0' };
                if (accent != '\0' && i + 2 < text.Length)
                {
                    // Both \'e and \'{e} are accepted; the combining mark is composed with NFC, so
                    // e plus acute gives é. A non-letter such as \'1 falls through and emits the
                    // bare accent sign.
                    var braced = text[i + 2] == '{' && i + 4 < text.Length && text[i + 4] == '}';
                    var letter = braced ? text[i + 3] : text[i + 2];
                    if (char.IsAsciiLetter(letter)) { buffer.Append((letter.ToString() + accent).Normalize(NormalizationForm.FormC)); i += braced ? 4 : 2; continue; }
                }
                // Any other non-letter after a backslash is emitted literally and skipped, so \%,
                // \& and \_ give %, & and _.
                if (!char.IsAsciiLetter(next)) { buffer.Append(next == ' ' ? ' ' : next); i++; continue; }
                var j = i + 1; while (j < text.Length && char.IsAsciiLetter(text[j])) j++;
                var name = text[(i + 1)..j];
                var style = name switch { "textbf" => formatting with { Bold = true }, "textit" or "emph" => formatting with { Italic = true }, "underline" => formatting with { Underline = true }, _ => null };
                // The argument counts only when a brace follows the name directly; Argument on the
                // text from i finds this very command.
                var argument = j < text.Length && text[j] == '{' ? Argument(text[i..], name) : null;
                // i lands on the closing brace, so the loop step resumes after it: for
                // "\textbf{ab}" the name is 6 long, the argument 2, and i becomes 10.
                if (style is not null && argument is not null) { Flush(); Walk(argument, style); i = i + name.Length + argument.Length + 2; continue; }
                if (argument is not null && name is "label" or "ref" or "cite" or "index" or "footnote" or "url" or "href") { if (name is not ("label" or "index")) buffer.Append(argument); i = i + name.Length + argument.Length + 2; continue; }
                // Any other command is dropped by name only, so \textsc{Nome} leaves "Nome"
                // unstyled once its braces are skipped.
                buffer.Append(name switch { "ldots" or "dots" => "…", "LaTeX" => "LaTeX", "TeX" => "TeX", "par" or "newline" => "\n", _ => "" });
                i = j - 1;
            }
            Flush();
        }
        Walk(source.Trim(), new InlineFormatting(false, false, false, null, null, null, null));
        var merged = runs.Where(r => r.Text.Length > 0).ToArray();
        var plain = string.Concat(merged.Select(r => r.Text));
        var collapsed = System.Text.RegularExpressions.Regex.Replace(plain, " {2,}", " ");
        // Runs are kept only when some run is styled and no double spaces had to be collapsed;
        // otherwise the paragraph is plain trimmed text with runs of spaces reduced to one.
        var paragraph = collapsed == plain && merged.Any(r => r.Formatting is { Bold: true } or { Italic: true } or { Underline: true }) ? new Paragraph(plain) { Runs = merged } : new Paragraph(collapsed.Trim());
        return (paragraph, merged.Length);
    }
}
