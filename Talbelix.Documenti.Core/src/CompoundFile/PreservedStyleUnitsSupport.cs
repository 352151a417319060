/*
 * Checks that a rewrite's omitted-property list matches the preserved style properties plus extra
 * omissions, and attaches preserved source style units to a rewrite result. Attaching finds the
 * single recovery-ledger entry of the style-unit kind, copies its record number and byte span onto
 * the units, and appends a warning. A missing ledger or an ambiguous match throws instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal static class PreservedStyleUnitsSupport
{
    internal static bool AllOmittedPropertiesMatch(
        IReadOnlyList<string> omittedProperties,
        IReadOnlyList<EbiblosPreservedSourceStyleProperty> preservedProperties,
        IReadOnlySet<string> additionalOmitted)
    {
        // The set uses ordinal comparison, so names that differ only in case stay distinct, and
        // duplicates across the two sources collapse.
        HashSet<string> expected = preservedProperties
            .Select(property => property.OmittedProperty)
            .Concat(additionalOmitted)
            .ToHashSet(StringComparer.Ordinal);
        // Equal counts plus containment decide the match: [A,B] against {A,B} passes, while [A]
        // fails on count.
        return omittedProperties.Count == expected.Count && omittedProperties.All(expected.Contains);
    }

    internal static EbiblosBibliographicRewriteResult AttachPreservedStyleUnits(
        EbiblosBibliographicRewriteResult result,
        EbiblosPreservedSourceStyleUnits units)
    {
        if (units is null)
        {
            return result;
        }

        EbiblosRecoveryEntry[] entries = result.Recovery.Ledger?.Entries
            .Where(IsStyleUnitEntry)
            .ToArray();
        // A missing ledger, or zero or several matching entries, leaves the units' source position
        // undetermined.
        if (entries is null || entries.Length != 1)
        {
            throw new InvalidDataException("Provenienza delle unità sorgente non univoca nella copia.");
        }

        EbiblosRecoveryEntry entry = entries[0];
        // Keeps Value and UnitName and replaces only the location with the ledger entry's.
        EbiblosPreservedSourceStyleUnits located = units with
        {
            RecordNumber = entry.RecordNumber,
            SourceByteOffset = entry.SourceByteOffset,
            SourceByteLength = entry.SourceByteLength
        };
        string warning = "Unità native degli stili (" + units.UnitName + ") conservate byte per byte nella copia eBiblos. Le misure originali non vengono convertite né applicate al modello, all’editor o agli export; le relative omissioni restano visibili. Le unità della pagina sono indipendenti.";
        return result with
        {
            PreservedSourceStyleUnits = located,
            Warnings = Array.AsReadOnly(result.Warnings.Append(warning).ToArray())
        };
    }

    private static bool IsStyleUnitEntry(EbiblosRecoveryEntry entry)
    {
        return entry.RecordType == -9 && entry.Subtype == 9;
    }
}
