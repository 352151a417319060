/*
 * Serves a bridge request that either reloads a saved tactile dot drawing from project JSON
 * ("open") or converts a base64 pixel buffer into one ("convert"), then returns a success
 * envelope. Both paths lead to one drawing, which is rendered as project JSON, a scene, SVG and
 * per-row descriptions. For conversion, the pixel text is size-checked before decoding and hashed
 * afterwards, so callers get both the hash they declared and the hash of the bytes actually
 * received.
 */
using System.Security.Cryptography;
using System.Text;
using Talbelix.Documenti.Core.Tactile;

internal sealed record MacRasterInput(int Width, int Height, int Orientation, string SourceSha256, string PixelData);
internal sealed record MacRasterSpec(string Command = "convert", MacRasterInput? Input = null, TactileRasterOptions? Options = null, string? ProjectJson = null, string Title = "Immagine a punti", string Description = "Disegno da verificare per l’uso tattile.");
internal static class MacTactileRaster
{
    public static object Handle(MacRasterSpec spec)
    {
        // Stays null on the "open" path, so sourceSha256 is reported as null there.
        string? hash = null;
        TactileRasterDrawing drawing;
        // The command match is exact and case-sensitive; any other value falls through to the
        // final throw.
        if (spec.Command == "open")
            drawing = TactileRaster.FromJson(spec.ProjectJson ?? throw new InvalidDataException("Progetto a punti assente."));
        else if (spec.Command == "convert")
        {
            var input = spec.Input ?? throw new InvalidDataException("Immagine assente.");
            TactileRasterImage.ValidateDimensions(input.Width, input.Height);
            // The limit applies to the base64 text length, so an oversized payload is refused
            // before any decoded buffer is allocated.
            if (input.PixelData.Length > 21_333_336) throw new InvalidDataException("Pixel oltre16MiB.");
            var bytes = Convert.FromBase64String(input.PixelData);
            // Computed from the decoded bytes; it is returned next to the declared hash and is not
            // compared with it here.
            hash = Convert.ToHexString(SHA256.HashData(bytes));
            var image = new TactileRasterImage(input.Width, input.Height, bytes, input.SourceSha256, input.Orientation);
            drawing = TactileRaster.Convert(image, spec.Options ?? new TactileRasterOptions(), spec.Title, spec.Description, default);
        }
        else throw new InvalidDataException("Operazione raster sconosciuta.");
        // projectSha256 below hashes the UTF-8 bytes of this exact JSON string.
        var project = TactileRaster.ToJson(drawing);
        var scene = TactileRaster.ToScene(drawing);
        return new
        {
            success = true,
            data = new
        {
            project,
            projectSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(project))),
            declaredSourceSha256 = drawing.SourceSha256,
            sourceSha256 = hash,
            drawing.Title,
            drawing.Description,
            drawing.Options,
            drawing.Columns,
            drawing.Rows,
            drawing.DotCount,
            drawing.WidthMm,
            drawing.HeightMm,
            drawing.DotRows,
            rowDescriptions = Enumerable.Range(1, drawing.Rows).Select(row => TactileRaster.DescribeRow(drawing, row)).ToArray(),
            summary = drawing.Describe(),
            svgBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(TactileRaster.ToSvg(drawing))),
            sceneJson = TactileSceneService.ToJson(scene)
        }
        };
    }
}
