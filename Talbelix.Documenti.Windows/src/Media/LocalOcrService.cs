/*
 * Runs Windows OCR on a PDF or on a single image file, and turns each recognized line into a
 * normal paragraph of a new document. RecognizeAsync first checks the file size and the language.
 * It then either renders every PDF page to an image or opens the image file. Both paths go through
 * Decode, which limits the pixel size and converts to grayscale before the engine reads the
 * bitmap. Warnings gathered along the way are de-duplicated into the result, and Await links each
 * WinRT operation to the cancellation token.
 */
using System.IO;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows.Media;

public static class LocalOcrService
{
    public const int MaximumPdfPages = 100;
    /// <summary>
    /// 100 MiB, compared with the file length before anything is opened or decoded.
    /// </summary>
    public const long MaximumInputBytes = 100L * 1024L * 1024L;
    /// <summary>
    /// The tags returned here are the values that RecognizeAsync turns back into a Language for the
    /// engine.
    /// </summary>
    public static Task<IReadOnlyList<OcrLanguageInfo>> GetLanguagesAsync() =>
        StaWorker.Run<IReadOnlyList<OcrLanguageInfo>>(() => OcrEngine.AvailableRecognizerLanguages
            .Select(l => new OcrLanguageInfo(l.LanguageTag, l.DisplayName)).ToArray());

    public static Task<OcrImportResult> RecognizeAsync(string path, string languageTag, IProgress<string>? progress = null, CancellationToken cancellationToken = default) =>
        StaWorker.RunAsync<OcrImportResult>(async () =>
    {
        if (!File.Exists(path)) { throw new FileNotFoundException("Il file da riconoscere non esiste.", path); }
        if (new FileInfo(path).Length > MaximumInputBytes) { throw new InvalidDataException("OCR limitato a file di cento megabyte."); }
        // TryCreateFromLanguage gives null when no recognizer exists for the tag, and that null
        // becomes this exception.
        var engine = OcrEngine.TryCreateFromLanguage(new Language(languageTag)) ?? throw new InvalidOperationException("La lingua OCR selezionata non è installata in Windows.");
        // Largest side allowed for any bitmap: the engine's own maximum, capped at 4096. Both the
        // PDF render size and Decode use it.
        var maximum = Math.Min(OcrEngine.MaxImageDimension, 4096U);
        var file = await Await(StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)), cancellationToken);
        var paragraphs = new List<Paragraph>();
        var warnings = new List<string>
        {
            "Testo riconosciuto automaticamente in locale: correggere errori, ordine di lettura, accenti e punteggiatura confrontandoli con l’originale.",
            "Sono conservate le righe riconosciute. Tabelle, note, impaginazione e struttura dei titoli non vengono ricostruite."
        };
        int pageCount = 1;
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var pdf = await Await(PdfDocument.LoadFromFileAsync(file), cancellationToken);
            // A PDF with zero pages, or with more than MaximumPdfPages, is rejected before any
            // page is rendered.
            if (pdf.PageCount is 0 or > MaximumPdfPages) { throw new InvalidDataException("L’OCR PDF ammette da una a cento pagine per operazione."); }
            pageCount = checked((int)pdf.PageCount);
            warnings.Add("Il PDF è stato reso in immagini e riconosciuto con OCR; il testo digitale incorporato non è stato estratto.");
            for (uint index = 0; index < pdf.PageCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"OCR pagina {index + 1} di {pdf.PageCount}.");
                using var page = pdf.GetPage(index);
                if (page.Size.Width <= 0 || page.Size.Height <= 0 || !double.IsFinite(page.Size.Width) || !double.IsFinite(page.Size.Height)) { throw new InvalidDataException("La pagina PDF ha dimensioni non valide."); }
                // Enlarges the longer side up to the limit, but never beyond 2.5 times the page
                // size. For example, a 612 by 792 page with a 4096 limit gives min(2.5, 5.17) =
                // 2.5, so the render is 1530 by 1980 pixels.
                double scale = Math.Min(2.5, maximum / Math.Max(page.Size.Width, page.Size.Height));
                // Floor can give zero on a very thin page, so each side is kept at one pixel or
                // more.
                uint pixelWidth = Math.Max(1U, (uint)Math.Floor(page.Size.Width * scale));
                uint pixelHeight = Math.Max(1U, (uint)Math.Floor(page.Size.Height * scale));
                using var memory = new InMemoryRandomAccessStream();
                var renderOperation = page.RenderToStreamAsync(memory, new PdfPageRenderOptions { DestinationWidth = pixelWidth, DestinationHeight = pixelHeight });
                // RenderToStreamAsync returns an action rather than an operation, so Await cannot
                // wrap it. Here the token cancels the render directly, and the registration ends
                // once rendering finishes.
                using (var renderRegistration = cancellationToken.Register(renderOperation.Cancel))
                {
                    await renderOperation;
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Rendering leaves the stream positioned at its end, and the decoder has to read
                // from the start.
                memory.Seek(0);
                var decoder = await Await(BitmapDecoder.CreateAsync(memory), cancellationToken);
                using var bitmap = await Decode(decoder, maximum, warnings, cancellationToken);
                var result = await Await(engine.RecognizeAsync(bitmap), cancellationToken);
                // Each page starts with a Heading2 paragraph that gives its number, followed by
                // that page's recognized lines.
                paragraphs.Add(new Paragraph($"Pagina {index + 1}", ParagraphStyle.Heading2));
                paragraphs.AddRange(result.Lines.Select(l => new Paragraph(l.Text, ParagraphStyle.Normal)));
            }
        }
        else
        {
            progress?.Report("Riconoscimento dell’immagine con la lingua selezionata.");
            using var stream = await Await(file.OpenAsync(FileAccessMode.Read), cancellationToken);
            var decoder = await Await(BitmapDecoder.CreateAsync(stream), cancellationToken);
            // Decode reads only the decoder's first frame, so any extra frames only add this
            // warning.
            if (decoder.FrameCount > 1) { warnings.Add("Il file immagine contiene più fotogrammi o pagine: questa operazione riconosce solo il primo. Per più pagine usare un PDF."); }
            using var bitmap = await Decode(decoder, maximum, warnings, cancellationToken);
            var result = await Await(engine.RecognizeAsync(bitmap), cancellationToken);
            paragraphs.AddRange(result.Lines.Select(l => new Paragraph(l.Text, ParagraphStyle.Normal)));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Headings are ignored in this check, so a PDF whose pages give only headings still gets
        // the no-text warning.
        if (!paragraphs.Any(p => p.Style == ParagraphStyle.Normal && !string.IsNullOrWhiteSpace(p.Text))) { warnings.Add("Il motore non ha riconosciuto testo leggibile. Verificare lingua, qualità e orientamento dell’originale."); }
        // Distinct removes the resize warning that Decode adds again for each downscaled page.
        return new OcrImportResult(new DocumentContent(Path.GetFileNameWithoutExtension(path), "", paragraphs), pageCount, warnings.Distinct().ToArray());
    }, cancellationToken);
    private static async Task<SoftwareBitmap> Decode(BitmapDecoder decoder, uint maximum, List<string> warnings, CancellationToken token)
    {
        // The pixel product is computed as a long, so two large uint sides cannot overflow before
        // the 100-million check.
        if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 || (long)decoder.PixelWidth * decoder.PixelHeight > 100_000_000) { throw new InvalidDataException("L’immagine ha dimensioni non valide o supera cento milioni di pixel."); }
        // Only shrinks the image and never enlarges it. For example, an 8192 by 4000 image with a
        // 4096 limit gives a scale of 0.5, so 4096 by 2000.
        double scale = Math.Min(1, (double)maximum / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        if (scale < 1) { warnings.Add("Un’immagine è stata ridimensionata per rispettare il limite del motore OCR; dettagli piccoli potrebbero andare persi."); }
        var transform = new BitmapTransform { ScaledWidth = Math.Max(1U, (uint)Math.Floor(decoder.PixelWidth * scale)), ScaledHeight = Math.Max(1U, (uint)Math.Floor(decoder.PixelHeight * scale)) };
        // Gray8 with EXIF orientation applied gives the engine an upright, single-channel bitmap
        // at the scaled size.
        return await Await(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Gray8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage), token);
    }
    /// <summary>
    /// Cancelling the token calls the operation's Cancel. Disposing the registration after the
    /// await stops a later cancel from reaching an operation that has already finished.
    /// </summary>
    private static async Task<T> Await<T>(global::Windows.Foundation.IAsyncOperation<T> operation, CancellationToken token)
    {
        using var registration = token.Register(operation.Cancel);
        return await operation;
    }
}
