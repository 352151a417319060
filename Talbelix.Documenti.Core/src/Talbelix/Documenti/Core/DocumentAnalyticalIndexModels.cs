namespace Talbelix.Documenti.Core;

/// <summary>Impostazioni di confronto dell’indice analitico deterministico.</summary>
public sealed record DocumentAnalyticalIndexOptions(string Title = "Indice analitico",
    bool WholeWords = true, bool IgnoreCase = true);

/// <summary>Occorrenza di un termine nel testo principale del documento.</summary>
public sealed record DocumentIndexOccurrence(int TermIndex, int ParagraphIndex, int Utf16Index, int Length, string Text);

/// <summary>Associazione tra un’occorrenza misurata nel testo estratto e la pagina dell’esportazione.</summary>
public sealed record DocumentIndexOccurrencePage(int OccurrenceIndex, int PageNumber);

/// <summary>Voce dell’indice con conteggio e pagine distinte ordinate in senso crescente.</summary>
public sealed record DocumentAnalyticalIndexEntry(string Term, int Occurrences, IReadOnlyList<int> Pages);
