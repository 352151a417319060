/*
 * Builds the warning attached to a rewrite result when source style properties were kept but not
 * applied, and checks a list of omitted names against those properties. Both methods key each
 * property by its OmittedProperty string, compared ordinally.
 */
using Talbelix.Documenti.Core.Export;

namespace CompoundFile;

internal static class PreservedStyleWarnings
{
    internal static bool OmittedNamesMatch(
        IReadOnlyList<string> omittedNames,
        IReadOnlyList<EbiblosPreservedSourceStyleProperty> properties)
    {
        // Compares the list's count with the number of distinct omitted names and requires every
        // listed name to be in that set. For example, names ["A","B"] against properties omitting
        // A, A and B give the set {A,B}, so the result is true.
        var omittedSet = properties.Select(static property => property.OmittedProperty).ToHashSet(StringComparer.Ordinal);
        return omittedNames.Count == omittedSet.Count && omittedNames.All(omittedSet.Contains);
    }

    internal static EbiblosBibliographicRewriteResult WithPreservedStyleWarnings(
        EbiblosBibliographicRewriteResult result,
        IReadOnlyList<EbiblosPreservedSourceStyleProperty> properties)
    {
        // With no properties, the result is returned unchanged and no warning is added.
        if (properties.Count == 0)
        {
            return result;
        }

        // Copies the properties into a read-only array so the result does not hold the caller's
        // list.
        var preserved = Array.AsReadOnly(properties.ToArray());
        // Keeps the distinct omitted names in first-seen order and maps each one to a fixed
        // message. Any name outside the three cases throws InvalidDataException, but only when
        // string.Join enumerates this sequence.
        var messages = preserved
            .Select(static property => property.OmittedProperty)
            .Distinct(StringComparer.Ordinal)
            .ToArray()
            .Select(static omitted => omitted switch
            {
                "Paragrafo.OutlineLevel" => "livello sorgente distinto dal titolo semantico",
                "Carattere.Language" => "richiesta lingua1024 irrisolta, senza lingua effettiva assegnata",
                "Carattere.CharSpacing" => "spaziatura caratteri sorgente senza conversione in punti",
                _ => throw new InvalidDataException("Proprietà nativa estranea al profilo verificato.")
            });

        var warning = "Proprietà native degli stili conservate integralmente nella copia eBiblos, ma ancora non applicate nel modello, nell’editor o nelle esportazioni: " + string.Join("; ", messages) + ". Le omissioni del recupero restano consultabili.";
        // The with expression copies the record, replacing only the preserved properties and the
        // warnings. The new warning is appended as a fresh read-only array.
        return result with
        {
            PreservedSourceStyleProperties = preserved,
            Warnings = Array.AsReadOnly(result.Warnings.Append(warning).ToArray())
        };
    }
}
