/*
 * Translates the body text, the header and each page number with one preparation service and the
 * same Liblouis configuration, then passes the results to the paginator.
 */
using System.Globalization;

namespace Talbelix.Documenti.Core.Braille;

public sealed class BrailleDocumentService
{
    public PaginatedBraille PreparePaginated(string text, LibLouisConfiguration configuration, BrailleLayoutOptions options)
    {
        // Options are checked before any translation work is done.
        BraillePaginator.ValidateOptions(options);
        BraillePreparationService service = new();
        BraillePreview preview = service.Prepare(text, configuration);
        // An empty header stays empty, so the paginator reserves no header row.
        string header = string.IsNullOrEmpty(options.Header) ? "" : service.Prepare(options.Header, configuration).UnicodeText;
        return BraillePaginator.Paginate(preview, options, header, number => service.Prepare(number.ToString(CultureInfo.InvariantCulture), configuration).UnicodeText);
    }
}
