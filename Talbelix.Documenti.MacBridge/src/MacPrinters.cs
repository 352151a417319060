/*
 * Lists embosser models, describes incoming Braille sources and turns them into printable output.
 * Source and Prepare dispatch on format in the same way: PEF and print archives keep their own
 * grid through ReadFixedGrid, stored projects are read through MacBraille, and other formats go
 * through ReadReady. Prepare then paginates and renders one BRF. After that it either packages a
 * file handoff or runs a device preflight before building a direct job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Talbelix.Documenti.Core.Braille;

static class MacPrinters {
  /// <summary>
  /// Returns the SHA-256 of the raw bytes as uppercase hex, used as the document fingerprint.
  /// </summary>
  static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

  public static object Catalog() => new { ok = true,
    models = EmbosserProfiles.Models,
    fileModels = EmbosserBrfHandoff.Models,
    runbook = "Usa carta a modulo continuo. Nel layout attivo della Basic-D V5 controlla carta, celle e righe, solo fronte o fronte-retro, tabella legacy MIT a sei punti, margini e numerazione aggiunti dalla stampante disattivati. Scegli una modalità in ordine normale e una sola copia sulla stampante." };

  /// <summary>
  /// Describes a source without preparing it. musicPartId only reaches the ReadReady path.
  /// </summary>
  public static object Source(string data,string format, string? musicPartId = null) {
    // Fixed-grid formats return before any Base64 decoding, and their hash comes from the reader.
    if (format is "pef" or "tiratura") {
      var (paginated, sourceHash, title) = ReadFixedGrid(data, format);
      // Unicode Braille cells above U+283F include dot 7 or 8, so a single such cell marks the
      // grid as eight-dot.
      return new { ok=true, hash=sourceHash, title, cellsPerLine=paginated.Options.CellsPerLine, linesPerPage=paginated.Options.LinesPerPage, duplex=paginated.Options.Duplex, device=(EmbosserDeviceProfile? )null, hasEightDots=paginated.Pages.Any(page=>page.Rows.Any(row=>row.Cells.Any(cell=>cell>0x283F))) };
    }
    // Every remaining format must be Base64, or FromBase64String throws before any reader runs.
    var configuration = MacBraille.Configuration(); var hash = Hash(Convert.FromBase64String(data));
    // Projects report their stored layout and device profile, and hasEightDots is fixed at false
    // on this path.
    if (format=="tbraille"){var project = MacBraille.ReadProject(data,configuration);return new{ok=true,hash,title=project.Data.Source.Title,cellsPerLine=project.Data.Layout.CellsPerLine,linesPerPage=project.Data.Layout.LinesPerPage,duplex=project.Data.Layout.Duplex,device=project.Data.DeviceProfile,hasEightDots=false};}
    var ready = ReadReady(data,format,configuration,musicPartId);
    // Ready Braille has no stored grid, so its measured extent is raised to a minimum.
    // MaximumCells 2 and MaximumRows 1 report 4 cells and 3 lines, and duplex is always false.
    return new{ok=true,hash,title=format=="musicxml"?"Spartito MusicXML in Braille":"Braille già tradotto",cellsPerLine=Math.Max(4,ready.MaximumCells),linesPerPage=Math.Max(3,ready.MaximumRows),duplex=false,device=(EmbosserDeviceProfile? )null,hasEightDots=ready.HasEightDots};
  }

  static BrailleReadyDocument ReadReady(string data,string format,LibLouisConfiguration configuration,string? musicPartId) => MacReadyBraille.ReadOriginal(data,format,configuration,null,null,musicPartId);

  static (PaginatedBraille paginated,string hash,string title) ReadFixedGrid(string data,string format) {
    // An archive supplies its own SHA-256, while a PEF supplies its source hash and a simple grid.
    if (format == "tiratura") { var archive = MacReadyBraille.ReadArchive(data); return (archive.Job.ToPrintGrid(),archive.Sha256,"Archivio di tiratura verificato"); }
    var pef = MacReadyBraille.ReadPef(data); return (pef.ToSimpleGrid(),pef.SourceSha256,"PEF con griglia originale");
  }

  /// <summary>
  /// The mode picks the page source (calibration pattern, ready data or project) and the output (a
  /// handoff package or a preflight-gated job). Input problems throw InvalidDataException, while
  /// handoff preparation failures become entries in errors instead.
  /// </summary>
  public static object Prepare(MacPrinterSpec spec) {
    if(spec.Mode!="job"&&spec.Mode!="calibration"&&spec.Mode!="handoff")throw new InvalidDataException("Tipo di preparazione stampante sconosciuto.");
    var device=spec.Device ?? throw new InvalidDataException("Profilo dispositivo assente.");var configuration=MacBraille.Configuration();
    BrailleWorkProject? project = null; string? documentSha = null; PaginatedBraille paginated;
    // Calibration ignores ready and project data and leaves documentSha null.
    if(spec.Mode=="calibration") paginated=EmbosserProfiles.Calibration(device);
    else if(spec.ReadyData is not null) {
      if(spec.ProjectData is not null) throw new InvalidDataException("Scegli una sola sorgente Braille.");
      // Default options follow the device grid, with an empty page range, parity 0, no reversal
      // and one collated copy.
      var format=spec.ReadyFormat ?? ""; var options=spec.ReadyOptions ?? new MacReadyOptions(device.CellsPerLine,device.LinesPerPage,device.Duplex,"",0,false,1,true); PaginatedBraille source;
      // PEF and archive grids keep their own cell and line counts, and only the selection from
      // options applies to them.
      if (format is "pef" or "tiratura") { var fixedGrid = ReadFixedGrid(spec.ReadyData, format); source = fixedGrid.paginated; documentSha = fixedGrid.hash; }
      else { var ready = ReadReady(spec.ReadyData,format,configuration,spec.MusicPartId); documentSha=ready.SourceSha256; source=BrailleReadyImport.ToGrid(ready,options.CellsPerLine,options.LinesPerPage,options.Duplex); }
      paginated=BraillePrintPlanBuilder.Build(source,new BraillePrintSelection(options.PageRange,(BraillePageParity)options.Parity,options.ReverseOrder,options.Copies,options.Collate),spec.FrontOnlyInterpoint).Document;
    } else {
      if(spec.ProjectData is null)throw new InvalidDataException("Apri o prepara un progetto o un file Braille prima del lavoro.");
      // The hash covers the exact decoded bytes received, before parsing.
      documentSha=Hash(Convert.FromBase64String(spec.ProjectData));project=MacBraille.ReadProject(spec.ProjectData,configuration);
      // Project pages are filtered by the project's saved selection, and ReadyOptions play no part
      // on this path.
      var data=project.Data;paginated=BraillePrintPlanBuilder.Build(new BrailleStructuredDocumentService().PreparePaginated(data.Source,configuration,data.Layout,data.Structure,data.Review,data.Contexts),data.Selection,spec.FrontOnlyInterpoint).Document;
    }
    // This BRF uses a generic profile built from the plan's options, and it is returned in every
    // mode.
    var exportService=new BrailleExportService();var prepared=exportService.ToBrf(paginated,configuration,BraillePrinterProfile.GenericBrf(paginated.Options));
    var errors=new List<string>();var warnings=new List<string>();byte[]? bytes=null;byte[]? handoffPackage=null;byte[]? exactPef=null;string? receiptJson=null;string id=null!;string sha=null!;string? projectBase64=null;
    // Handoff skips the preflight. The switch arms are tested top to bottom, so a model matching
    // several properties gets only the first message.
    if(spec.Mode=="handoff"){try{var handoff=EmbosserBrfHandoff.Prepare(prepared,device,paginated);bytes=handoff.Bytes;handoffPackage=handoff.ZipBytes();id=handoff.Id;receiptJson=handoff.JsonReport();sha=handoff.Sha256;exactPef=handoff.OncePefBytes;warnings.Add(handoff.Model switch{
      { Id: "index-monolite-file" }=>"Salva il pacchetto BRF per l’interfaccia Index o la chiavetta della MonoLite. Usa fogli singoli in solo fronte.",
      { Id: "index-fanfold-plus-v5-file" }=>"Salva il pacchetto BRF. Per la FanFold+ usa la sezione Stampa dell’interfaccia Index o una chiavetta USB. Premi HELP + MENU sulla stampante per ascoltare le dimensioni della griglia.",
      { } value when value.IndexGeometryId is not null=>"Salva il pacchetto BRF per BrailleApp o per la memoria USB della stampante Index V5. Segui le istruzioni incluse.",
      { } value when value.BesStock!=null=>"Salva il pacchetto ZIP e apri Documento.bse in BES su Windows. Mantieni il layout del file e stampa una copia con il modello JTR selezionato.",
      { } value when value.RtfcStock!=null=>"Salva il pacchetto ZIP. Apri le istruzioni per stampare Documento.brl in Braille Unicode da un PC Windows con RTFC 10 e Elotype 5.",
      { } value when value.MbCommStock!=null=>"Salva il pacchetto ZIP. Su Windows scegli Pagina.txt nel comando Emboss File on Mountbatten di MB-Comm. Segui le istruzioni per un solo foglio.",
      { } value when value.UsesBrailleBlaster=>"Estrai il BRF e apri la pagina della PageBlaster in rete dal Mac o dal PC. In alternativa usa BrailleBlaster con il driver APH.",
      { } value when value.UsesTigerDesigner=>"Salva il pacchetto BRF e usa Tiger Designer con il driver ViewPlus EmFuse su Windows. Segui le istruzioni incluse.",
      { } value when value.UsesOncePef=>"Salva il pacchetto ZIP e apri Documento.pef in EBrai 2.7 o successivo su Windows. Verifica griglia, carta e pagine nel programma prima dell’invio.",
      { } value when value.ThermalPngStock!=null=>"Salva il pacchetto ZIP. Contiene un PNG a dimensione reale per facciata, il BRF e le istruzioni per il supporto termico. Verifica una pagina prima della tiratura.",
      { } value when value.NipponBrlStock!=null=>"Salva il pacchetto ZIP e apri Documento.brl in Multi Braille Document Editor su Windows. Controlla carta, griglia e celle prima dell’invio.",
      { } value when value.DuxburyModel!=null=>"Salva il pacchetto ZIP. Su Windows, apri Documento.brf in Duxbury come Braille già formattato, senza reinterpretare il documento. Verifica il modello, la griglia e la carta come indicato nelle istruzioni.",
      { } value when value.SupportsTigerBox=>"Consegna del file BRF tramite Tiger Box su Mac o Windows, oppure tramite Tiger Viewer su Windows. Salva il pacchetto e segui le istruzioni incluse.",
      _=>"Consegna tramite Tiger Viewer su Windows. Salva il pacchetto e segui le istruzioni incluse."});
      // A BraillePreparationException leaves bytes null, so canSubmit ends false and id and sha
      // stay null.
      if(paginated.FrontOnlySourcePages is not null)warnings.Add(paginated.Warnings[^1]); }catch(BraillePreparationException exception){errors.Add(exception.Message); }}
    else{var preflight=EmbosserProfiles.Check(paginated,device);errors.AddRange(preflight.Errors);warnings.AddRange(preflight.Warnings); if(spec.Mode=="calibration")warnings.AddRange(paginated.Warnings); if(preflight.CanSubmit){var print=PreparedBraillePrintJob.Prepare(prepared,device,paginated);bytes=print.Bytes;id=print.Id;receiptJson=print.JsonReport();sha=print.Sha256;}
      // A loaded project is re-serialized with the chosen device even when the preflight blocked
      // submission.
      if(project is not null){var data=project.Data;projectBase64=Convert.ToBase64String(BrailleWorkProjects.Serialize(BrailleWorkProjects.Create(data.Source,data.Layout,data.Structure,data.Selection,data.Review,configuration,device,data.Contexts)));}}
    // The preview is the handoff's exact PEF when one exists, and otherwise a PEF generated from
    // the plan.
    var displayPef=exactPef??Encoding.UTF8.GetBytes(exportService.ToPef(paginated,spec.Mode=="calibration"?"Pagina di calibrazione Braille":"Piano Braille",null,"it"));
    // pefBase64 carries the job or handoff bytes, while displayPefBase64 carries the preview PEF.
    return new{ok=true,mode=spec.Mode,hash=documentSha,device,canSubmit=errors.Count==0&&bytes is not null,id,sha,byteCount=bytes?.Length??0,pages=paginated.Pages.Count,columns=paginated.Options.CellsPerLine,lines=paginated.Options.LinesPerPage,duplex=paginated.Options.Duplex,errors,warnings,framing=BrailleDeviceFraming.Describe(device.ModelId),brfBase64=Convert.ToBase64String(prepared.Bytes),pefBase64=bytes is null?null:Convert.ToBase64String(bytes),displayPefBase64=Convert.ToBase64String(displayPef),handoffBase64=handoffPackage is null?null:Convert.ToBase64String(handoffPackage),receiptJson,projectBase64};}}
