/*
 * Turns the tab characters in a text-only document into a chosen separator and reports how many
 * tabs and paragraphs were changed. Prepare refuses documents that still carry notes, tables or
 * images. It then rewrites each paragraph's runs and rebuilds the paragraph text from them. A
 * running length total stops the copy before it grows past the limit, and the result is validated
 * again before it is returned with fixed review warnings.
 */
using Talbelix.Documenti.Core;
namespace Talbelix.Documenti.Core.Braille;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed record TabularTextPreview(DocumentContent Document,int ReplacedTabs,int AffectedParagraphs,IReadOnlyList<string> Warnings);

/// <summary>Produces auditable separators from Word/WinTal tabs without inventing table geometry.</summary>
public static class TabularTextPreparation
{
    /// <summary>
    /// Upper bound on the total projected text length of the prepared copy, summed over all
    /// paragraphs.
    /// </summary>
    public const int EbiblosSafeTextLimit=4000000;
    public static TabularTextPreview Prepare(DocumentContent source,TabFieldSeparator separator)
    {
        source=source??throw new ArgumentNullException(nameof(source));
        if(!Enum.IsDefined(separator))throw new ArgumentException("Separatore dei campi non valido.");DocumentModel.Validate(source);
        // Runs that point at a note or image are rejected too, even when the collections
        // themselves are empty.
        if(source.Notes?.Count>0||source.Tables?.Count>0||source.Images?.Count>0||source.Paragraphs.Any(p=>p.EffectiveRuns.Any(r=>r.NoteId!=null||r.ImageId!=null)))throw new InvalidDataException("Il documento contiene note, tabelle o immagini: usare prima Prepara copia testuale completa per Braille e audio, poi preparare le tabulazioni sulla copia.");
        // Any defined separator other than Semicolon and LineBreak falls back to a single space.
        var replacement=separator switch{TabFieldSeparator.Semicolon=>"; ",TabFieldSeparator.LineBreak=>"\n",_=>" "};
        var replaced=0;var affected=0;long projectedLength=0;var paragraphs=new List<Paragraph>();
        foreach(var paragraph in source.Paragraphs)
        {
            // Each tab grows the text by the replacement length minus one. For example, three tabs
            // with "; " add 3 characters, and with a space they add none.
            var tabs=paragraph.Text.Count(c=>c=='\t');replaced+=tabs;projectedLength+=paragraph.Text.Length+tabs*(replacement.Length-1);
            // The check runs on the running total, so the method throws at the first paragraph
            // that pushes the copy past the limit, before any further paragraphs are built.
            if(projectedLength>EbiblosSafeTextLimit)throw new InvalidDataException("La copia preparata supera quattro milioni di caratteri.");
            // Paragraphs without tabs are kept unchanged and are not counted as affected.
            if(tabs==0){paragraphs.Add(paragraph);continue;}
            // Replacement happens per run, so run boundaries and their other properties survive.
            affected++;var runs=paragraph.EffectiveRuns.Select(r=>r with{Text=r.Text.Replace("\t",replacement,StringComparison.Ordinal)}).ToArray();
            // Text is rebuilt from the new runs so it matches them. Tab stops are dropped because
            // the paragraph no longer has any tabs.
            paragraphs.Add(paragraph with{Text=string.Concat(runs.Select(r=>r.Text)),Runs=runs,Formatting=paragraph.Formatting is {} formatting?formatting with{TabStops=null,DetailedTabStops=null}:null});
        }
        var document=source with{Paragraphs=paragraphs.ToArray()};DocumentModel.Validate(document);
        return new TabularTextPreview(document,replaced,affected,new[]{"La copia conserva l'ordine dei campi e sostituisce ogni TAB con il separatore scelto. Allineamenti, riempimenti e geometria delle colonne richiedono revisione; non sono ricostruiti come tabella Braille.","Controllare l'anteprima prima di aprire la copia. Una voce per riga introduce ritorni interni nel paragrafo; i TAB consecutivi restano separatori distinti, senza eliminare campi vuoti."});
    }
}
