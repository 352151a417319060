using System.Text;

namespace Talbelix.Documenti.Core.Import;

/// <summary>
/// Subdocuments found in a verified eBiblos parent: one entry per candidate, how many further
/// ledger occurrences were not examined, and the warnings that go with every copy.
/// </summary>
public sealed class EbiblosSubdocumentCatalog
{
    internal EbiblosSubdocumentCatalog(EbiblosRecoveryResult root, IReadOnlyList<EbiblosRecoveredSubdocument> items, int skippedItems, IReadOnlyList<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(root);
        Root = root; Items = items.ToArray().AsReadOnly(); SkippedItems = Math.Max(0, skippedItems); Warnings = warnings.ToArray().AsReadOnly();
    }

    public EbiblosRecoveryResult Root { get; }
    public IReadOnlyList<EbiblosRecoveredSubdocument> Items { get; }
    public int SkippedItems { get; }
    public IReadOnlyList<string> Warnings { get; }
    public string ParentSourceSha256 => Root.SourceSha256;

    public string ToText()
    {
        var text = new StringBuilder();
        text.AppendLine($"Sorgente principale: {ParentSourceSha256} ({Root.SourceBytes} byte).");
        text.AppendLine($"Sottodocumenti: {Items.Count}. Voci non esaminate: {SkippedItems}.");
        foreach (var item in Items)
            text.AppendLine($"Record {item.RecordNumber} «{item.Name}», byte {item.SourceByteOffset}+{item.SourceByteLength}: {item.State}. {item.Reason}");
        foreach (var warning in Warnings) text.AppendLine(warning);
        return text.ToString();
    }
}
