using System.Collections.Generic;

namespace Talbelix.Documenti.Core;

/// <summary>
/// Resultado da projeção acessível com <c>warnings</c> agregados.
/// </summary>
public sealed record AccessibleTextProjectionResult(DocumentContent Document, IReadOnlyList<string> Warnings);
