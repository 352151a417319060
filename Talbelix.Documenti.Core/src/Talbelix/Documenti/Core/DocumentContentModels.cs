namespace Talbelix.Documenti.Core;

/// <summary>
/// Positional record: equality compares list properties by reference, so two paragraphs with equal
/// but separate Runs or Bookmarks lists are not equal.
/// </summary>
public sealed record Paragraph(string Text, ParagraphStyle Style = ParagraphStyle.Normal)
{
    /// <summary>
    /// Explicit init properties re-expose the positional parameters so the record keeps a settable
    /// init accessor with the same defaults.
    /// </summary>
    public string Text { get; init; } = Text;
    public ParagraphStyle Style { get; init; } = Style;
    /// <summary>Layout di pagina applicabile da questo paragrafo in poi (sfondi, fronti braille su una sola faccia);
    /// <c>null</c> = invariato (layout del documento). Derivato da <c>w:pgBorders</c> di una sezione Word o dalle
    /// intestazioni macro <c>&lt;&lt;PAP_FrBraille_monofacciale&gt;&gt;</c>/<c>&lt;&lt;PAP_FrBraille_flipL&gt;&gt;</c>/
    /// <c>&lt;&lt;PAP_FrBraille_flipC&gt;&gt;</c>; omesso nel JSON se <c>null</c>.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DocumentPageLayout? SectionPageLayout { get; init; }
    /// <summary>Stringhe contigue di run con formattazione locale. <c>null</c> o <c>[]</c> = un run unico con
    /// <see cref="Formatting"/> a livello di paragrafo (<see cref="EffectiveRuns"/>).</summary>
    public IReadOnlyList<InlineSpan>? Runs { get; init; }
    /// <summary>Formattazione locale per l'export Word (allineamento, interlinea; <c>null</c> = ereditata dallo
    /// stile).</summary>
    public ParagraphFormatting? Formatting { get; init; }
    /// <summary>Bookmark nativi importati da DOCX: target del browser per le note (es. <c>fnref1</c>), non
    /// annotazioni Syvolor né segnalibri di navigazione. Opzionali: documenti esistenti
    /// restano compatibili.</summary>
    public IReadOnlyList<string>? Bookmarks { get; init; }
    /// <summary>Vero se il paragrafo deve aprire una nuova pagina (formato Word o pdfmake): derivato da
    /// <c>&lt;&lt;pb&gt;&gt;</c> / <c>&lt;&lt;PAG_a_capo&gt;&gt;</c>. Opzionale: i documenti esistenti
    /// restano compatibili senza questa proprietà.</summary>
    public bool PageBreakBefore { get; init; }
    /// <summary>Layout braille visivo (modalità B, emulatore): il paragrafo inizia su una pagina DISPARI, aggiungendo
    /// una pagina bianca (protesto) se serve — cioè al lato del recto (<c>&lt;&lt;PAP_BR_primapagdispbraille&gt;&gt;</c>:
    /// primo volume, o nuovo cap/lib su copia unica). Falso sul formato Word: le pagine bianche nel dattiloscritto
    /// sono dati (form feed), non impaginazione. Omesso nel JSON se falso.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool BrailleOddPageBefore { get; init; }
    /// <summary>Modalità braille «Copia contrassegnata» (protesto di IMPAGINAZIONE, emulatore): un nuovo volume del
    /// dattiloscritto inizia di nuovo dal disco, quindi nelle stampe rilegate dopo OGNI volume intermedio — non solo
    /// l'ultimo, come <c>PageBreakBefore</c> (protesto dell'indice, recto/verso) — va inserita una pagina bianca O1
    /// completa (<c>&lt;&lt;BR_primapagpari&gt;&gt;</c>: pagina pari, foglio completo). Falso sul formato Word (le
    /// pagine bianche del dattiloscritto sono dati). Omesso nel JSON se falso.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool BrailleVolumeBreakBefore { get; init; }
    /// <summary>Filetto orizzontale come linea di separazione del documento sorgente
    /// (<c>&lt;&lt;PAP_BR_filettovalternativo&gt;&gt;</c>). Nel dattiloscritto il filetto è dato, va emesso
    /// sempre (include il paragrafo nella traduzione braille).</summary>
    public bool HorizontalRule { get; init; }
    /// <summary>Run effettivi del paragrafo: <see cref="Runs"/> se presenti e coerenti con il testo, altrimenti un
    /// run unico con la formattazione del paragrafo.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<InlineSpan> EffectiveRuns =>
        Runs is not null && string.Concat(Runs.Select(r => r.Text)) == Text
            ? Runs
            : [new InlineSpan(Text)];
}

/// <summary>
/// Immutable snapshot of a loaded document; the optional collections stay null when the source
/// format does not supply them, so callers must null-check Notes, Tables and Images.
/// </summary>
public sealed record DocumentContent(string Title, string Author, IReadOnlyList<Paragraph> Paragraphs)
{
    /// <summary>
    /// Normalizes CRLF first, then any lone CR, so a "\r\n" pair yields one break rather than an
    /// empty paragraph. Every line becomes a Normal paragraph, including blank ones: "a\r\n\r\nb"
    /// gives three paragraphs, the middle one empty, and "" gives one empty paragraph.
    /// </summary>
    public static DocumentContent FromText(string text, string title = "", string author = "")
        => new(title, author, text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(line => new Paragraph(line)).ToArray());

    public string Title { get; init; } = Title;
    public string Author { get; init; } = Author;
    public IReadOnlyList<Paragraph> Paragraphs { get; init; } = Paragraphs;
    /// <summary>Layout di pagina del documento (<c>w:pgBorders</c> di una sezione Word, o macro di impostazione
    /// formato): sfondo braille, fronti su una sola faccia. <c>null</c> = nessun sfondo, fronti doppie.
    /// Omesso nel JSON se <c>null</c>.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DocumentPageLayout? PageLayout { get; init; }
    /// <summary>Intestazione pubblica ("sfogliabile"): dati dell'edizione dal formato-SE dell'opera e del dattiloscritto
    /// associato. <c>null</c> senza metadata SE/import MANOS.</summary>
    public DocumentMetadata? Metadata { get; init; }
    /// <summary>Note a piè di documento (magistrale: <c>{{NN}}</c>/<c>[[NN]]</c>).</summary>
    public IReadOnlyList<DocumentNote>? Notes { get; init; }
    /// <summary>Tabelle pdfmotion (TOT/TBL/cell) convertite a paragrafi + mappe.</summary>
    public IReadOnlyList<DocumentTable>? Tables { get; init; }
    /// <summary>Immagini pdfmotion (banana/IMG) convertite a paragrafi.</summary>
    public IReadOnlyList<DocumentImage>? Images { get; init; }

    /// <summary>
    /// Joins with the platform newline, so the text round-trips through FromText on any OS but the
    /// output differs between Windows and Unix. Only paragraph text is kept; runs, notes, tables
    /// and layout flags are dropped.
    /// </summary>
    public string ToPlainText()
        => string.Join(Environment.NewLine, Paragraphs.Select(paragraph => paragraph.Text));
}

/// <summary>
/// Warnings collects non-fatal load problems; the document is still returned alongside them.
/// </summary>
public sealed record LoadResult(DocumentContent Document, IReadOnlyList<string> Warnings);

/// <summary>
/// All cleanup steps default to off, so a default-constructed options record leaves the text
/// unchanged.
/// </summary>
public sealed record CleanupOptions(bool JoinWrappedLines = false, bool Dehyphenate = false, bool NormalizeSpaces = false);

/// <summary>
/// Keeps both versions so the caller can show the difference before accepting; Changes describes
/// each edit in readable form.
/// </summary>
public sealed record CleanupPreview(DocumentContent Original, DocumentContent Result, IReadOnlyList<string> Changes);
