using System.Collections.Generic;
using Talbelix.Documenti.Core.Braille;

namespace BrailleColumnTablePreparation;

/// <summary>Prepared blocks plus the evidence that formatted them.</summary>
internal sealed record BrailleColumnTablePrepared(IReadOnlyList<BrailleLayoutBlock> Blocks, BrailleColumnTableEvidence Evidence);
