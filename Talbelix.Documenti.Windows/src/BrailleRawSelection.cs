using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>Stampante Windows scelta per l'invio grezzo e profilo dell'embosser associato.</summary>
internal sealed record BrailleRawSelection(string PrinterName, EmbosserDeviceProfile Profile);
