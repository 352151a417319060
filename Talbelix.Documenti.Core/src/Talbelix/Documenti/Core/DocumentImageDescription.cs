namespace Talbelix.Documenti.Core;

/// <summary>Compone informazioni semantiche visibili per una rappresentazione non visiva dell’immagine.</summary>
public static class DocumentImageDescription
{
    /// <summary>Marcatore stabile delle immagini senza descrizione alternativa nelle rappresentazioni leggibili.</summary>
    internal const string MissingDescriptionMarker = "[Immagine senza descrizione alternativa]";

    /// <summary>Restituisce la descrizione dell’immagine oppure una dichiarazione esplicita dell’assenza.</summary>
    public static string ReadLabel(DocumentImage? image)
    {
        // A missing image and one with an empty description give distinct texts, so readers can
        // tell them apart.
        return image is null
            ? "Immagine non disponibile."
            : string.IsNullOrWhiteSpace(image.AltText)
                ? "Immagine. Descrizione alternativa mancante."
                : "Immagine. " + image.AltText;
    }
}
