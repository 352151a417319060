/*
 * Produces protection sheets: pages of sparse single dots with no document text, laid out for an
 * embosser profile and exported as PEF or BRF. Document rejects one of three device-added features
 * or profiles not in single-sheet paper mode, draws the dot grid, repeats it for one or two
 * sheets, imposes it for duplex and checks it against the profile. Export looks up an optional
 * file-handoff model by the profile's model id, which decides both how Document validates and
 * which bytes are returned.
 */
using System.Text;
namespace Talbelix.Documenti.Core.Braille;

/// <summary>
/// Reticolo Braille cieco, indipendente dal testo del documento.
/// </summary>
public static class BrailleCoverProtection
{
    public const string Title = "Fogli di protezione per volume Braille";

    private static PaginatedBraille Document(
        EmbosserDeviceProfile profile, int sheets, EmbosserFileModel? fileModel)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (sheets is not (1 or 2))
            throw new BraillePreparationException(
                "Scegli un foglio di protezione o due fogli per le due copertine.");
        if (profile.DeviceAddsMargins || profile.DeviceAddsPageNumbers || profile.DeviceTranslatesText)
            throw new BraillePreparationException(
                "Per conservare il reticolo, disattiva i margini, la numerazione e la traduzione aggiunti dalla stampante.");
        // Un modello di file consegnato non passa dalla validazione del profilo di stampante.
        if (fileModel is null)
        {
            EmbosserProfiles.Validate(profile);
            // && binds tighter than ||, so the BTEC 100 single-sheet exception applies only to the
            // Puma-native test; KGS label and Braillo booklet models are rejected outright.
            if (BrailleDeviceFraming.UsesKgsLabels(profile.ModelId) ||
                BrailleDeviceFraming.IsBrailloBooklet(profile.ModelId) ||
                BrailleDeviceFraming.IsPumaNativeModel(profile.ModelId) &&
                    !BrailleDeviceFraming.IsBtec100SingleSheet(profile.ModelId))
                throw new BraillePreparationException(
                    "Il reticolo richiede un profilo per carta in modalità a foglio singolo.");
        }
        else if (fileModel.ThermalPngStock is not null ||
            fileModel.DuxburySheetPages.HasValue ||
            fileModel.NipponBrlStock is not null || fileModel.UsesTigerDesigner)
            throw new BraillePreparationException(
                "Scegli un altro profilo per carta in modalità a foglio singolo.");
        var options = new BrailleLayoutOptions(
            profile.CellsPerLine, profile.LinesPerPage, 1, 1, 1, 1, "",
            false, false, 1);
        BraillePaginator.ValidateOptions(options);
        if (options.CellsPerLine < 12 || options.LinesPerPage < 12)
            throw new BraillePreparationException(
                "Il reticolo richiede una facciata di almeno 12 celle e 12 righe.");

        // Punti radi sulle righe dispari interne, sfalsati di una cella ogni due righe.
        var front = new BrailleRow[options.LinesPerPage];
        for (int row = 0; row < front.Length; row++)
        {
            char[] cells = new string('⠀', options.CellsPerLine).ToCharArray();
            // Rows start blank (U+2800); odd interior rows get dot 1 (U+2801) on every second
            // cell, never the first or last. With 12 cells and 12 lines, row 1 gets cells 1, 3, 5,
            // 7, 9, row 3 gets 2, 4, 6, 8, 10, and rows 0 and 11 stay blank.
            if (row > 0 && row < front.Length - 1 && row % 2 == 1)
                for (int cell = row % 4 == 1 ? 1 : 2; cell < cells.Length - 1; cell += 2)
                    cells[cell] = '⠁';
            front[row] = new BrailleRow(
                row + 1, new string(cells), "reticolo di protezione");
        }
        // Each page wraps the same front array read-only, so both sheets carry an identical grid.
        var pages = Enumerable.Range(1, sheets).Select(
            page => new BraillePage(page, Array.AsReadOnly(front))).ToArray();
        string purpose = sheets == 1
            ? "Un foglio di protezione da inserire dove serve, davanti o dietro al volume."
            : "Due fogli di protezione, uno davanti e uno dietro al volume.";
        string[] info =
        [
            purpose,
            "Produci una prova sul supporto effettivo e controlla il rilievo prima della tiratura. " +
            "Usa un lavoro separato, senza imposizione a fascicolo."
        ];
        var report = new BrailleReport(
            "Reticolo di protezione a punti radi, senza testo", 0, "", "reticolo-protezione", [],
            options.LinesPerPage, options.CellsPerLine, info);
        var document = new PaginatedBraille(options, pages, report, info);
        // For duplex profiles the planned document replaces the single-sided one, so the check and
        // export below use it.
        if (profile.Duplex)
        {
            var plan = BraillePrintPlanBuilder.Build(
                document, new BraillePrintSelection("", BraillePageParity.All, false, 1, true), true);
            document = plan.Document;
        }
        // Only profile-based output is checked; the copied profile is marked confirmed and falls
        // back to North American six-dot BRF when no encoding is set, leaving the caller's profile
        // untouched.
        if (fileModel is null)
            EmbosserProfiles.Check(document, profile with
            {
                ConfigurationConfirmed = true,
                Encoding = profile.Encoding == default
                    ? EmbosserFileEncoding.NorthAmericanBrfSixDot
                    : profile.Encoding
            }).RequireCompatible();
        return document;
    }

    /// <returns>Bytes pronti al download e avvisi di stampa.</returns>
    public static (byte[] Bytes, string Message) Export(
        EmbosserDeviceProfile profile, int sheets, string format, LibLouisConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (format is not ("pef" or "brf"))
            throw new BraillePreparationException("Formato del reticolo non riconosciuto. Scegli BRF o PEF.");
        // A matching handoff model switches Document from profile validation to its file-model
        // checks.
        var fileModel = EmbosserBrfHandoff.Models.FirstOrDefault(model =>
            model.Id == profile.ModelId);
        var document = Document(profile, sheets, fileModel);
        var service = new BrailleExportService();
        // BRF is built up front only for handoff models, because Prepare needs it; otherwise the
        // brf arm below builds it on demand.
        BrfExport? brf = fileModel is null ? null : service.ToBrf(
            document, configuration, BraillePrinterProfile.GenericBrf(document.Options));
        if (fileModel is not null)
        {
            var handoff = EmbosserBrfHandoff.Prepare(brf!, profile, document);
            // Handoff PEF bytes, when offered, take precedence over the generic PEF writer.
            if (format == "pef" && handoff.OncePefBytes is { } once)
                return (once, string.Join(" ", document.Warnings));
        }
        // Arms are tried in order: pef uses the generic writer as UTF-8 without byte order mark; a
        // brf request is refused for models needing their own PEF or the Puma native encoding,
        // otherwise the generic BRF is reused or built.
        byte[] bytes = format switch
        {
            "pef" => new UTF8Encoding(false).GetBytes(service.ToPef(
                document, Title, identifier: null, language: "it")),
            _ when fileModel?.UsesOncePef == true || profile.Encoding ==
                EmbosserFileEncoding.PumaNativeSixDot
                => throw new BraillePreparationException(
                    "Per questo profilo salva in PEF. Il BRF generico usa una codifica diversa."),
            _ => (brf ?? service.ToBrf(
                document, configuration, BraillePrinterProfile.GenericBrf(document.Options))).Bytes,
        };
        return (bytes, string.Join(" ", document.Warnings));
    }
}
