/*
 * Provides three parts of the document workspace: a search that matches text across segments but
 * never across a barrier, a read-only text view of a document projected with object descriptions,
 * and a dialog for picking a Braille print queue. In the printer dialog, listing and probing run
 * on worker tasks that are awaited with a timeout. A selection counter and a closed flag drop
 * results that arrive after the selection has changed or the window has shut. Every status change
 * goes through one live region so that screen readers announce it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Talbelix.Documenti.Core;
using Braille = Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;
/// <summary>
/// A piece of searchable text. When BarrierBefore is set, no match may join this text with the text
/// before it.
/// </summary>
internal sealed record QuickTextSegment(string Text, bool BarrierBefore=false);
/// <summary>
/// Offset is counted in UTF-16 units from the start of the first segment, with all segments laid
/// end to end.
/// </summary>
internal readonly record struct QuickTextMatch(int Offset,int Length);
internal static class QuickTextSearch
{
 /// <summary>
 /// Returns the first case-insensitive match that starts at or after startOffset, or null if there
 /// is none. For example, segments "ab" and "cd" with query "bc" give offset 1, but give null when
 /// "cd" has BarrierBefore.
 /// </summary>
 internal static QuickTextMatch? Find(IReadOnlyList<QuickTextSegment> segments,string query,int startOffset=0)
 {
  ArgumentNullException.ThrowIfNull(segments);ArgumentNullException.ThrowIfNull(query);if(startOffset<0)throw new ArgumentOutOfRangeException(nameof(startOffset));
  // An empty query, or one with an unpaired surrogate, can match nothing and returns null.
  if(query.Length==0||!ValidUtf16(query))return null;
  // context collects the text since the last barrier, and contextOffset is the global offset of
  // its first character.
  var context=new System.Text.StringBuilder();var contextOffset=0;
  QuickTextMatch? SearchContext()
  {
   // Skips a context that ends before startOffset. The cast to long keeps the sum from
   // overflowing.
   if(context.Length==0||startOffset>contextOffset+(long)context.Length)return null;
   var text=context.ToString();
   // Moves startOffset into context coordinates and clamps it to zero when the context begins
   // after it.
   var i=Math.Max(0,startOffset-contextOffset);
   while(i<=text.Length-query.Length)
   {
    var at=text.IndexOf(query,i,StringComparison.OrdinalIgnoreCase);
    if(at<0)return null;
    var end=at+query.Length;
    // Rejects a hit whose start or end would split a surrogate pair, then tries again one unit
    // further on.
    if(Boundary(text,at)&&Boundary(text,end))return new QuickTextMatch(contextOffset+at,query.Length);
    i=at+1;
   }
   return null;
  }
  var global=0;
  foreach(var segment in segments)
  {
   ArgumentNullException.ThrowIfNull(segment);ArgumentNullException.ThrowIfNull(segment.Text);
   // A barrier ends the current context. That context is searched first, so earlier matches win,
   // and the next one starts at the running global offset.
   if(segment.BarrierBefore)
   {
    var found=SearchContext();if(found is not null)return found;
    context.Clear();contextOffset=global;
   }
   // checked turns a total length above int.MaxValue into an OverflowException instead of wrapped
   // offsets.
   context.Append(segment.Text);global=checked(global+segment.Text.Length);
  }
  return SearchContext();
 }
 /// <summary>
 /// True at either end of the text, or wherever the offset does not fall between a high and a low
 /// surrogate.
 /// </summary>
 static bool Boundary(string text,int offset)=>offset==0||offset==text.Length||(!char.IsHighSurrogate(text[offset-1])||!char.IsLowSurrogate(text[offset]));
 /// <summary>
 /// A high surrogate must be followed directly by a low surrogate, and a lone low surrogate makes
 /// the string invalid.
 /// </summary>
 static bool ValidUtf16(string text){for(var i=0;i<text.Length;i++){if(char.IsHighSurrogate(text[i])){if(++i>=text.Length||!char.IsLowSurrogate(text[i]))return false;}else if(char.IsLowSurrogate(text[i]))return false;}return true;}
}
internal sealed class ReadingViewDialog:Window
{
 internal TextBox Reader{get;}
 public ReadingViewDialog(DocumentContent source)
 {
  // The text and warnings come from the accessible projection, not from the source directly, so
  // object descriptions appear in place of the visual content.
  var projection=AccessibleTextProjection.Project(source);Title="Vista di lettura";Width=900;Height=700;MinWidth=420;MinHeight=350;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new DockPanel{Margin=new Thickness(16)};Content=root;
  var tools=new WrapPanel{};DockPanel.SetDock(tools,Dock.Top);root.Children.Add(tools);
  var size=new ComboBox{MinWidth=120,Margin=new Thickness(4)};tools.Children.Add(new Label{Content="_Testo",Target=size});tools.Children.Add(size);
  AutomationProperties.SetName(size,"Dimensione del testo da leggere");
  foreach(var s in new[]{24,28,32,40,48})size.Items.Add(new ComboBoxItem{Content=s.ToString(),Tag=s});
  var close=new Button{Content="_Chiudi",IsCancel=true};close.Click+=(_,_)=>Close();tools.Children.Add(close);
  var intro=new TextBlock{Text="Vista testuale con descrizioni degli oggetti. L'impaginazione e le immagini restano nel documento originale.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};DockPanel.SetDock(intro,Dock.Top);root.Children.Add(intro);
  var warn=new Expander{Header="Avvisi sulla vista testuale",IsExpanded=false,Margin=new Thickness(0,0,0,8)};
  warn.Content=new TextBox{IsReadOnly=true,Text=string.Join(Environment.NewLine+Environment.NewLine,projection.Warnings),TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=140};
  DockPanel.SetDock(warn,Dock.Bottom);root.Children.Add(warn);
  // Paragraphs are separated by a blank line, and the text box is read-only so it can be selected
  // and copied but not edited.
  Reader=new TextBox{Text=string.Join(Environment.NewLine+Environment.NewLine,projection.Document.Paragraphs.Select(p=>p.Text)),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,
   VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,AcceptsReturn=true,Padding=new Thickness(16)};
  AutomationProperties.SetName(Reader,"Testo del documento in sola lettura");
  AutomationProperties.SetHelpText(Reader,"Questa vista segue il tema dell'app. Il documento originale non viene modificato. È possibile selezionare e copiare il testo.");
  // The handler is attached before SelectedIndex is set on the next line, so the first selection
  // already sets the font size.
  root.Children.Add(Reader);size.SelectionChanged+=(_,_)=>{if(size.SelectedItem is ComboBoxItem{Tag:int s})Reader.FontSize=s;};
  // App text size 28 or above picks the second entry, which is 28. Anything smaller picks 24.
  size.SelectedIndex=AppearanceManager.Current.TextSize>=28?1:0;Loaded+=(_,_)=>Reader.Focus();
 }
}
internal sealed class RawBraillePrinterDialog:Window
{
 /// <summary>
 /// Delegates that list and probe queues. They can be injected for checks and otherwise fall back
 /// to the raw printer service.
 /// </summary>
 readonly Func<IReadOnlyList<string>> _list;readonly Func<string,Braille.BrailleQueueDiagnostic> _probe;readonly TimeSpan _timeout;
 readonly ComboBox _printers=new(){MinWidth=380,Margin=new Thickness(5)};readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap};readonly Button _choose;readonly Button _refresh;readonly Button _help;
 /// <summary>
 /// _listing and _probing keep the most recent worker tasks, so a new request can wait until a
 /// timed-out task has really ended. _selectionVersion numbers each inspection request.
 /// </summary>
 Task<IReadOnlyList<string>>? _listing;Task<Braille.BrailleQueueDiagnostic>? _probing;Exception? _error;bool _closed;int _selectionVersion;
 public string? SelectedPrinter=>_printers.SelectedItem as string;public Braille.BrailleQueueDiagnostic? SelectedDiagnostic{get;private set;}
 internal bool EnumerationComplete{get;private set;}internal bool InspectionComplete{get;private set;}internal bool AssistanceAvailable=>_help.IsEnabled;internal bool CanContinueForChecks=>_choose.IsEnabled;internal string DiagnosticTextForChecks=>_status.Text;internal void SelectForChecks(string name)=>_printers.SelectedItem=name;
 public RawBraillePrinterDialog(Func<IReadOnlyList<string>>? list=null,Func<string,Braille.BrailleQueueDiagnostic>? probe=null,TimeSpan? queryTimeout=null)
 {
  _list=list??Braille.RawPrinterService.GetInstalledPrinterNames;_probe=probe??Braille.RawPrinterQueueProbe.Read;_timeout=queryTimeout??TimeSpan.FromSeconds(8);
  // The timeout must be greater than zero and no more than 30 seconds. The default is 8 seconds.
  if(_timeout<=TimeSpan.Zero||_timeout>TimeSpan.FromSeconds(30))throw new ArgumentOutOfRangeException(nameof(queryTimeout));
  Title="Scegli e verifica la stampante Braille";Width=760;Height=560;MinWidth=540;MinHeight=420;
  var root=new DockPanel{Margin=new Thickness(18)};Content=root;
  var buttons=new WrapPanel();DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
  // Confirming requires a selected queue. A completed diagnosis that rules out raw printing shows
  // its description instead of closing. A missing diagnosis, because it failed or is still
  // pending, does not block confirming.
  _choose=BrailleToolControls.Button(buttons,"_Usa questa coda",(_,_)=>{if(SelectedPrinter is null){Status("Scegli la stampante Braille prima di proseguire.");return;}var d=SelectedDiagnostic;if(d is not null&&!d.CanUseRaw){Status(d.Describe());return;}DialogResult=true;});_choose.IsEnabled=false;
  _refresh=BrailleToolControls.Button(buttons,"_Aggiorna elenco",async(_,_)=>await LoadPrinters());
  BrailleToolControls.Button(buttons,"_Verifica coda",async(_,_)=>await InspectSelected());
  // The report carries the last listing or probe exception, or a generic exception when there is
  // none.
  _help=BrailleToolControls.Button(buttons,"_Chiedi assistenza",(_,_)=>new ProblemReportDialog("Verifica della coda di stampa",_error??new InvalidOperationException("La configurazione della coda richiede un controllo."),null,null,false,SelectedDiagnostic,true){Owner=this}.ShowDialog());_help.IsEnabled=false;
  BrailleToolControls.Button(buttons,"_Annulla",(_,_)=>DialogResult=false);
  var content=new StackPanel();root.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  content.Children.Add(new TextBlock{Text="Scegli la coda della stampante Braille. Syvolor legge driver, stato e formati dichiarati da Windows senza stampare o cambiare impostazioni. Poi potrai verificare il profilo e confermare il lavoro.",TextWrapping=TextWrapping.Wrap});
  content.Children.Add(new Label{Content="_Stampante:",Target=_printers});content.Children.Add(_printers);AutomationProperties.SetName(_printers,"Stampante scelta esplicitamente per il lavoro Braille");
  AutomationProperties.SetName(_status,"Esito della lettura della coda e indicazioni per proseguire");AutomationProperties.SetLiveSetting(_status,AutomationLiveSetting.Polite);content.Children.Add(_status);
  // Closing bumps the version, so any probe still running discards its result. unchecked lets the
  // counter wrap around.
  _printers.SelectionChanged+=async(_,_)=>await InspectSelected();Loaded+=async(_,_)=>await LoadPrinters();Closed+=(_,_)=>{_closed=true;unchecked{_selectionVersion++;}};
 }
 /// <summary>
 /// Ignored after closing. Otherwise it updates the text and raises LiveRegionChanged so assistive
 /// technology reads the new message.
 /// </summary>
 void Status(string message){if(_closed)return;_status.Text=message;var peer=UIElementAutomationPeer.FromElement(_status)??UIElementAutomationPeer.CreatePeerForElement(_status);peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);}
 async Task LoadPrinters()
 {
  var previous=_listing;
  // WaitAsync does not stop a timed-out task, so a new listing is refused while the old one is
  // still running.
  if(previous is not null&&!previous.IsCompleted){Status("La lettura precedente è ancora in corso. Puoi annullare e conservare il piano esportandolo in BRF.");return;}
  EnumerationComplete=false;SelectedDiagnostic=null;_error=null;_choose.IsEnabled=false;_refresh.IsEnabled=false;Status("Lettura delle code installate. Nessuna stampa viene avviata.");
  // The fault-only continuation observes the exception of a task that may be abandoned after a
  // timeout.
  Task<IReadOnlyList<string>> listing;_listing=listing=Task.Run(_list);listing.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);
  try
  {
   // A TimeoutException here leaves the worker running. The _closed check stops the code from
   // touching a window that has already shut.
   var printers=await listing.WaitAsync(_timeout);if(_closed)return;
   // SelectedIndex -1 leaves the choice to the user. Any selection change this causes reaches
   // InspectSelected with no name and ends there.
   _printers.ItemsSource=printers;_printers.SelectedIndex=-1;EnumerationComplete=true;_choose.IsEnabled=true;
   if(printers.Count==0){_help.IsEnabled=true;Status("Windows non ha restituito code installate. Controlla l’installazione della stampante: puoi chiedere assistenza qui oppure annullare ed esportare il BRF.");}
   else Status("Scegli la coda Braille. Non viene selezionata automaticamente la stampante predefinita.");
  }
  catch(Exception ex) when(ex is not OutOfMemoryException)
  {
   if(_closed)return;_error=ex;_help.IsEnabled=true;
   Status(ex is TimeoutException?"La lettura delle stampanti sta richiedendo più tempo del previsto. Puoi chiedere assistenza o annullare ed esportare il BRF; nessun lavoro è stato inviato.":"Elenco stampanti non disponibile. Puoi aggiornare l’elenco, chiedere assistenza oppure annullare ed esportare il BRF. Nessun lavoro è stato inviato.");
  }
  finally{if(!_closed)_refresh.IsEnabled=true;}
 }
 async Task InspectSelected()
 {
  // Every call takes a new version number, including calls with no selection, so any older probe
  // still in flight is discarded.
  var version=++_selectionVersion;SelectedDiagnostic=null;InspectionComplete=false;if(SelectedPrinter is not{}name)return;
  _choose.IsEnabled=true;_help.IsEnabled=true;
  var previous=_probing;
  // While an older probe is running, Confirm and Help stay enabled, so the user can continue
  // without a diagnosis.
  if(previous is not null&&!previous.IsCompleted){Status("Una verifica precedente è ancora in corso. I dati di questa coda non sono determinati: puoi ripetere Verifica coda quando termina o proseguire con il profilo dichiarato.");return;}
  // Confirm is disabled only while this probe is running.
  _choose.IsEnabled=false;Status("Lettura del driver e dei formati della coda scelta. Nessun dato Braille viene inviato.");
  Task<Braille.BrailleQueueDiagnostic> probing;_probing=probing=Task.Run(()=>_probe(name));probing.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);
  try
  {
   var diagnostic=await probing.WaitAsync(_timeout);
   // The result is dropped if the window closed or another selection started a newer inspection.
   if(_closed||version!=_selectionVersion)return;
   // A diagnosis for a different queue is handled like a probe failure.
   if(!string.Equals(diagnostic.QueueName,name,StringComparison.Ordinal))throw new InvalidOperationException("La diagnosi non corrisponde alla coda selezionata.");
   // After a successful probe, Confirm is enabled only when the diagnosis allows raw printing.
   SelectedDiagnostic=diagnostic;InspectionComplete=true;_error=null;_choose.IsEnabled=diagnostic.CanUseRaw;Status(diagnostic.Describe());
  }
  catch(Exception ex) when(ex is not OutOfMemoryException)
  {
   if(_closed||version!=_selectionVersion)return;
   // A failure or timeout re-enables Confirm and leaves SelectedDiagnostic null, so confirming is
   // not blocked.
   _error=ex;InspectionComplete=true;_choose.IsEnabled=true;Status("I dati di questa coda non sono stati determinati. Puoi ripetere la verifica o chiedere assistenza. La lettura incompleta non dimostra un’incompatibilità: puoi proseguire con il profilo controllato sul dispositivo.");
  }
 }
}
