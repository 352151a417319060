#if SYVOLOR_GUI_SMOKE
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using WpfFontFamily = System.Windows.Media.FontFamily;
using Paragraph = Talbelix.Documenti.Core.Paragraph;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Export;
using Talbelix.Documenti.Core.Import;

namespace Talbelix.Documenti.Windows;

internal static partial class GuiSmokeChecks
{
    private static void RunDocumentSectionsChecks(Action<string, Action> test)
    {
        test(
            "Sezioni WPF: testo dell'editor conserva pagina e testate della sezione",
            static () =>
            {
                DocumentPageText pageFurnitureFixture = DocumentPages.FromRichParagraphs([new(
                    "Sito",
                    ParagraphStyle.Normal)
                {
                    Runs = [new InlineSpan(
                        "Sito",
                        new InlineFormatting(Bold: true),
                        Link: "https://example.invalid/")]
                }]);
                DocumentContent source = new(
                    "Sezioni",
                    string.Empty,
                    [new Paragraph("Prima", ParagraphStyle.Normal), new Paragraph(
                        "Seconda",
                        ParagraphStyle.Normal)
                    {
                        SectionPageLayout = new DocumentPageLayout(210,297,false,30,20,20,20,10,10,false,false,pageFurnitureFixture)
                    }]);
                string expected = JsonSerializer.Serialize(source);
                string outputJson = JsonSerializer.Serialize(WpfRichAdapter.Read(WpfRichAdapter.Create(source),source,source.Title,source.Author,null).Paragraphs[1].SectionPageLayout);
                string inputJson = JsonSerializer.Serialize(source.Paragraphs[1].SectionPageLayout);
                if (outputJson != inputJson || JsonSerializer.Serialize(source) != expected) throw new Exception("L'editor perde o modifica la sezione del paragrafo.");
            });
        test(
            "Sezioni WPF: pagine composte con margini della sezione e parità globale",
            static () =>
            {
                DocumentPageLayout globalLayout = new(210,297,false,20,20,35,20,10,10,false,false)
                {
                    MirrorMargins = true
                };
                DocumentPageLayout pageLayout = globalLayout with
                {
                    MarginLeft=30,
                    MarginRight=45
                };
                DocumentContent source = new(
                    "Sezioni",
                    string.Empty,
                    [new Paragraph("Prima", ParagraphStyle.Normal), new Paragraph("Seconda", ParagraphStyle.Normal) {
                        SectionPageLayout=pageLayout
                    }])
                {
                    PageLayout=globalLayout
                };
                string expected=JsonSerializer.Serialize(source);
                DocumentPaginator paginator=MainWindow.CreatePagePaginator(source);
                if(paginator.PageCount!=2 || paginator.GetPage(1)==DocumentPage.Missing || Math.Abs(paginator.GetPage(1).ContentBox.Left-(45/25.4*96))>.01 || JsonSerializer.Serialize(source)!=expected) throw new Exception("Composizione delle sezioni, margini o immutabilità non rispettati.");
            });
    }
    private static byte[] BibliographyFixture()
    {
        byte[] metadata=Encoding.UTF8.GetBytes("<Biblos><Bibliography><title>Prima</title></Bibliography></Biblos>");
        byte[] length=new byte[4];BinaryPrimitives.WriteInt32LittleEndian(length,metadata.Length);
        return Encoding.UTF8.GetBytes("EBIBLOS3\r\n")
            .Concat(length).Concat(metadata).Concat(Encoding.UTF8.GetBytes("-8 1 3 2\r\n0 1 0 8 0 0\r\n"))
            .Concat(Encoding.Unicode.GetBytes("Corpo\u2029")).ToArray();
    }
    private static void RunEbiblosBibliographyChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: percorso applicativo accetta soli metadati", static () =>
        {
            byte[] source=BibliographyFixture();DocumentContent desired=EbiblosTextRecovery.FromBytes(source,true).Document with
            {
                Title="Titolo piu lungo Ω",Author="Autore"
            };
            EbiblosBibliographicRewriteResult result=MainWindow.PrepareEbiblosCopyForSmokeTest(source,desired);
            if(result.ChangedFragments!=0 || result.ChangedBibliographicFields!=2 ||
                result.Recovery.Document.Title!="Titolo piu lungo Ω" || result.Recovery.Document.Paragraphs[0].Text!="Corpo")
                throw new Exception("Il percorso di salvataggio perde le modifiche solo bibliografiche.");
        });
        test("Salvataggio eBiblos: nessuna modifica mantiene identita originale", static () =>
        {
            byte[] source=BibliographyFixture();DocumentContent unchanged=EbiblosTextRecovery.FromBytes(source,true).Document;
            EbiblosBibliographicRewriteResult result=MainWindow.PrepareEbiblosCopyForSmokeTest(source,unchanged);
            if(result.ChangedFragments!=0 || result.ChangedBibliographicFields!=0 ||
                !result.Bytes.AsSpan().SequenceEqual(source)) throw new Exception("Il percorso applicativo normalizza una copia invariata.");
        });
    }
    private static byte[] ExplicitStyleUnitsFixture(int units)
    {
        byte[] source=PreservedStyleTextFixture(false);byte[] version=Encoding.UTF8.GetBytes("-8 1 3 2\r\n");
        int index=source.AsSpan().IndexOf(version);if(index<0)throw new Exception("Versione della fixture sorgente assente.");
        int afterVersion=index+version.Length;
        byte[] style=Encoding.UTF8.GetBytes("-9 1 0 0 0 0 9\r\n"+units.ToString(CultureInfo.InvariantCulture)+"\r\n");
        return [.. source[..afterVersion],.. style,.. source[afterVersion..]];
    }
    private static void RunEbiblosExplicitStyleUnitsChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: unità twip conservate con provenienza finale", static () =>
            CheckExplicitStyleUnitsPreserved(1,"twips"));
        test("Salvataggio eBiblos: unità EMU conservate con provenienza finale", static () =>
            CheckExplicitStyleUnitsPreserved(2,"EMU"));
        test("Salvataggio eBiblos: unità non riconosciute rifiutate nel ridimensionamento", static () =>
        {
            byte[] source=ExplicitStyleUnitsFixture(9);DocumentContent document=EbiblosTextRecovery.FromBytes(source,true).Document;
            try{MainWindow.PrepareEbiblosCopyForSmokeTest(source,PreservedStyleTextEdit(document));}catch(InvalidDataException){return;}
            throw new Exception("Unità fuori dal profilo ammesse per testo variabile.");
        });
    }

    private static byte[] InitializedTextFixture(string itemIndex="0")
    {
        static byte[] Bytes(string value)=>Encoding.UTF8.GetBytes(value);
        static byte[] Length(byte[] value) { byte[] result=new byte[value.Length+4];BinaryPrimitives.WriteInt32LittleEndian(result,value.Length);value.CopyTo(result,4);return result;}
        byte[] segmented=ParagraphLayoutFixture(); int metadataLength=BinaryPrimitives.ReadInt32LittleEndian(segmented.AsSpan(10,4)),bodyStart=14+metadataLength;
        int firstRecord=segmented.AsSpan(bodyStart).IndexOf("\r\n"u8)+2;
        byte[] desktopPublishing=new byte[33];BinaryPrimitives.WriteInt32LittleEndian(desktopPublishing.AsSpan(4),25);
        int[] values={8,8,5,5,640,640};for(int i=0;i<values.Length;i++)BinaryPrimitives.WriteInt32LittleEndian(desktopPublishing.AsSpan(8+i*4),values[i]);
        byte[] metadata=Bytes($"<Biblos><DocParams/><DocHeading><FirstFontHead/></DocHeading><ItemIndex>{itemIndex}</ItemIndex></Biblos>");
        return [.. segmented[..10],.. Length(metadata),.. segmented.AsSpan(bodyStart,firstRecord).ToArray(),
            .. Bytes("-7 0 -1 0 0 0 0 536870911\r\n-9 2 0 0 2 0 3\r\n\r\n"),.. Length(desktopPublishing),.. segmented.AsSpan(bodyStart+firstRecord).ToArray()];
    }
    private static void RunEbiblosInitializedTextChecks(Action<string, Action> test)
    {
        test("Salvataggio eBiblos: inizializzazione verificata e indice iniziale conservati",
            static () => InitializedCopyKeepsTabsAndGeometry());
        test("Salvataggio eBiblos: indice diverso da zero fuori dal profilo iniziale", static () =>
        {
            byte[] source=InitializedTextFixture("1");
            DocumentContent document = EbiblosTextRecovery.FromBytes(source,true).Document;
            try { MainWindow.PrepareEbiblosCopyForSmokeTest(source,ParagraphLayoutEdit(document)); } catch(InvalidDataException) { return; }
            throw new Exception("Indice iniziale non verificato accettato.");
        });
    }

    private static byte[] EbiblosLedgerFixture()
    {
        byte[] metadata=Encoding.UTF8.GetBytes("<Biblos><Bibliography><title>Quaderno originale</title></Bibliography><Unknown><value>Dato originale inerte</value></Unknown></Biblos>");
        using MemoryStream body=new();
        void Line(string value)=>body.Write(Encoding.UTF8.GetBytes(value+"\r\n"));
        Line("-8 1 3 2");Line("0 1 0 8 0 0");body.Write(Encoding.Unicode.GetBytes("Prima 🙂 città.\u2029"));
        Line("-1024 3 0 0 1 0");Line("tbl=contesto-di-prova");Line("pnt=-1");Line("pxt=0");
        Line("-300 1 0 0 0 0");Line("Oggetto originale non interpretato");Line("0 1 -1 9 0 0");
        body.Write(Encoding.Unicode.GetBytes("Testo dopo il contesto.\u2029"));
        using MemoryStream output=new();output.Write("EBIBLOS3\r\n"u8);
        byte[] length=new byte[4];BinaryPrimitives.WriteInt32LittleEndian(length,metadata.Length);
        output.Write(length);output.Write(metadata);output.Write(body.ToArray());return output.ToArray();
    }
    private static T LedgerControl<T>(EbiblosRecoveryDialog dialog,string id) where T:FrameworkElement=>
        Descendants(dialog).OfType<T>().Single(element=>AutomationProperties.GetAutomationId(element)==id);
    private static void SelectLedgerTab(EbiblosRecoveryDialog dialog)
    {((Selector)Descendants(dialog).OfType<TabControl>().Single()).SelectedIndex=3;PumpEvents();}
    private static void RunEbiblosLedgerChecks(Action<string, Action> test)
    {
        test("Registro eBiblos WPF: elementi, dettaglio in sola lettura e contesto originale filtrato", () =>
        {
            byte[] source=EbiblosLedgerFixture();byte[] before=source.ToArray();
            var dialog=new EbiblosRecoveryDialog(EbiblosTextRecovery.FromBytes(source,true));
            try
            {
                PlaceOffscreen(dialog);dialog.Show();PumpEvents();SelectLedgerTab(dialog);
                var filter=LedgerControl<ComboBox>(dialog,"EbiblosLedgerFilter");var entries=LedgerControl<ListBox>(dialog,"EbiblosLedgerEntries");var detail=LedgerControl<TextBox>(dialog,"EbiblosLedgerDetail");
                int all=entries.Items.Count;
                if(all==0||entries.SelectedIndex!=0||!detail.IsReadOnly)throw new Exception("Registro vuoto, nessuna selezione iniziale o dettaglio modificabile.");
                // Filter 5 keeps only the original contexts: the fixture holds exactly one context block (-1024).
                filter.SelectedIndex=5;PumpEvents();
                if(entries.Items.Count!=1||all==1)throw new Exception("Il filtro dei contesti originali non isola l'unico blocco di contesto.");
                if(!source.AsSpan().SequenceEqual(before))throw new Exception("L'apertura del registro ha modificato la sorgente.");
            }
            finally{dialog.Close();PumpEvents();}
        });
    }
}
#endif
