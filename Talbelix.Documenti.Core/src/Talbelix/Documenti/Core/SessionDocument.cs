using System.IO.Compression; using System.Text;
namespace Talbelix.Documenti.Core;

/// <summary>Stato di un documento aperto conservato nella sessione.</summary>
public sealed record SessionDocument(DocumentContent Document, string OriginalPath = null, string Label = null, int CaretOffset = 0, int Zoom = 100, bool WasDirty = false);
