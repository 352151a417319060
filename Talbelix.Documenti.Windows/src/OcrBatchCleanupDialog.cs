/*
 * Runs a review-before-save workflow for OCR cleanup of a batch of TXT files. The user picks
 * options, then a background call to OcrBatchCleanup.PreviewFiles builds one preview per file. The
 * dialog shows original and proposed text side by side, steps through each change, and records
 * which files the user accepts. Only accepted files are passed to SaveReviewedCopies. A generation
 * counter, a cancellation source and the _selecting, _saving and _closed flags keep stale
 * previews, programmatic checkbox updates and a closed window from changing that state.
 */
using Talbelix.Documenti.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
namespace Talbelix.Documenti.Windows; internal sealed class OcrBatchCleanupDialog:Window{readonly string[] _paths;readonly System.Collections.Generic.HashSet<int> _accepted=new();readonly CheckBox _join=new(){Content="Unisci righe lunghe della prosa OCR",IsChecked=true},_hyphens=new(){Content="Proponi anche la rimozione dei trattini a fine riga"},_spaces=new(){Content="Riduci spazi e tabulazioni ripetuti"},_accept=new(){Content="Ho verificato questo risultato: includi la copia nel salvataggio",IsEnabled=false};readonly TextBox _minimum=new(){Text="40",Width=70};readonly ComboBox _files=new(){MinWidth=250};readonly TextBox _original=PreviewBox("Testo originale del file selezionato"),_result=PreviewBox("Risultato proposto del file selezionato"),_report=PreviewBox("Avvertenze, cambiamenti ed errori del file selezionato");readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap};readonly Button _prepare=new(){Content="_Prepara anteprime",Padding=new Thickness(10,5,10,5)},_save=new(){Content="_Salva copie verificate…",IsEnabled=false,Padding=new Thickness(10,5,10,5)},_close=new(){Content="_Chiudi",Padding=new Thickness(10,5,10,5)},_nextChange=new(){Content="Cambiamento s_uccessivo",IsEnabled=false},_previousChange=new(){Content="Cambiamento pr_ecedente",IsEnabled=false};
 /// <summary>
 /// _generation is bumped on every invalidation, so a preview that finishes under an older value is
 /// discarded. _changeIndex of -1 means no change has been visited in the current file yet.
 /// _selecting marks programmatic updates of the accept checkbox.
 /// </summary>
 readonly TabControl _tabs=new(){Margin=new Thickness(0,8,0,8)};OcrBatchPreview? _preview;CancellationTokenSource? _cancellation;int _generation,_changeIndex=-1;bool _selecting,_saving,_closed;public OcrBatchCleanupDialog(System.Collections.Generic.IReadOnlyList<string> paths){_paths=paths.ToArray();Title="Correggi libri TXT in serie: confronto e copie";Width=1080;Height=780;MinWidth=720;MinHeight=520;WindowStartupLocation=WindowStartupLocation.CenterOwner;DockPanel root=new(){Margin=new Thickness(14)};Content=root;var controls=new StackPanel();DockPanel.SetDock(controls,Dock.Top);root.Children.Add(controls);
controls.Children.Add(new TextBlock{Text="Prepara le anteprime dei TXT UTF-8, controlla ogni file e accetta soltanto i risultati verificati. Le copie saranno salvate in una nuova sottocartella. L'unione delle righe può modificare paragrafi o versi intenzionali; la soglia non riconosce automaticamente tutti i titoli.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)});controls.Children.Add(_join);controls.Children.Add(_hyphens);controls.Children.Add(_spaces);
StackPanel minimum=new(){Orientation=Orientation.Horizontal,Margin=new Thickness(0,5,0,5)};minimum.Children.Add(new Label{Content="Lunghezza minima della riga da unire, caratteri (10–500):",Target=_minimum});minimum.Children.Add(_minimum);
controls.Children.Add(minimum);controls.Children.Add(new Label{Content="_File da verificare:",Target=_files});controls.Children.Add(_files);controls.Children.Add(_accept);WrapPanel navigation=new();navigation.Children.Add(_previousChange);navigation.Children.Add(_nextChange);controls.Children.Add(navigation);
AutomationProperties.SetName(_minimum,"Lunghezza minima della riga da unire, da 10 a 500 caratteri");AutomationProperties.SetName(_files,"File e stato della sua anteprima");
// The bottom panel is docked before _tabs is added last, so the tabs fill whatever space DockPanel
// leaves between the top controls and the buttons.
StackPanel bottom=new();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);AutomationProperties.SetLiveSetting(_status,AutomationLiveSetting.Polite);bottom.Children.Add(_status);WrapPanel buttons=new WrapPanel{Margin=new Thickness(0,6,0,0)};bottom.Children.Add(buttons);buttons.Children.Add(_prepare);buttons.Children.Add(_save);buttons.Children.Add(_close);root.Children.Add(_tabs);AutomationProperties.SetName(_tabs,"Confronto del testo e rapporto della correzione");var comparison=new Grid();comparison.ColumnDefinitions.Add(new());comparison.ColumnDefinitions.Add(new());Box(_original,"Testo _originale:",0);Box(_result,"Risultato _proposto:",1);_tabs.Items.Add(new TabItem{Header="Confronto",Content=comparison});_tabs.Items.Add(new TabItem{Header="Avvertenze e cambiamenti",Content=_report});
BrailleToolControls.AnnounceTextChanges(_status);
// Any option change goes through Invalidate, so acceptances can never refer to a preview built
// with other settings. Closing is refused while a save runs. Otherwise it sets _closed and cancels
// a pending preview, so the awaiting PrepareAsync will not update the dead window.
_files.SelectionChanged+=(_,_)=>ShowFile();_accept.Checked+=(_,_)=>AcceptSelection(true);_accept.Unchecked+=(_,_)=>AcceptSelection(false);foreach(var box in new[]{_join,_hyphens,_spaces}){box.Checked+=(_,_)=>Invalidate();box.Unchecked+=(_,_)=>Invalidate();}_minimum.TextChanged+=(_,_)=>Invalidate();_prepare.Click+=async(_,_)=>await PrepareAsync();_save.Click+=async(_,_)=>await SaveAsync();_close.Click+=(_,_)=>Close();_nextChange.Click+=(_,_)=>MoveToChange(1);_previousChange.Click+=(_,_)=>MoveToChange(-1);Closing+=(_,e)=>{if(_saving){e.Cancel=true;_status.Text="Salvataggio in corso: attendere il rapporto prima di chiudere.";return;}_closed=true;_cancellation?.Cancel();};
// The list starts with bare file names. PrepareAsync replaces it with numbered labels carrying
// each file's state.
_files.ItemsSource=_paths.Select(p=>Path.GetFileName(p)).ToArray();_files.SelectedIndex=0;_status.Text=$"{_paths.Length} file selezionati. Preparare le anteprime; nessuna copia ancora scritta.";Loaded+=(_,_)=>_prepare.Focus();
 // Local function placing a labelled preview box in column 0 or 1 of the comparison grid.
 void Box(TextBox box,string label,int column){var p=new DockPanel{Margin=new Thickness(4)};var l=new Label{Content=label,Target=box};DockPanel.SetDock(l,Dock.Top);p.Children.Add(l);p.Children.Add(box);Grid.SetColumn(p,column);comparison.Children.Add(p);}
}
 /// <summary>
 /// Read-only with a visible caret, so the text can still be navigated by keyboard. Wrapping with
 /// horizontal scrolling disabled keeps long OCR lines inside the column.
 /// </summary>
 static TextBox PreviewBox(string name){var box=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,IsReadOnlyCaretVisible=true};AutomationProperties.SetName(box,name);return box;}
 /// <summary>
 /// Acceptances are cleared because they index files of the preview being dropped. Cancelling stops
 /// a running preview, and the bumped generation rejects it even if it still completes.
 /// </summary>
 void Invalidate(){_generation++;_cancellation?.Cancel();_preview=null;_accepted.Clear();_save.IsEnabled=false;ShowFile();_status.Text="Opzioni modificate. Preparare e verificare nuove anteprime.";}
 /// <summary>
 /// ShowFile sets IsChecked, which raises Checked or Unchecked; the _selecting guard stops that
 /// from editing _accepted. Combo positions match _preview.Files because the list is rebuilt from
 /// that collection in order.
 /// </summary>
 void AcceptSelection(bool accept){if(_selecting||_preview is null||_files.SelectedIndex<0)return;var file=_preview.Files[_files.SelectedIndex];
// A file is added only if its preview allows acceptance; unchecking, or checking an unacceptable
// file, removes its index.
if(accept&&file.CanAccept)_accepted.Add(file.Index);
else _accepted.Remove(file.Index);
UpdateAcceptedStatus();}
 /// <summary>
 /// Saving needs at least one accepted file and no save already running.
 /// </summary>
 void UpdateAcceptedStatus(){_save.IsEnabled=_accepted.Count>0&&!_saving;_status.Text=$"{_accepted.Count} risultati accettati su {_paths.Length} file. Il salvataggio crea copie separate e un rapporto.";}
 /// <summary>
 /// Resetting _changeIndex makes navigation in a newly shown file start at its first or last
 /// change. The report lists at most 2000 changes, and SourceLine 0 is shown as a whole-document
 /// change. With 2500 changes, 2000 are listed, followed by a note citing 2500.
 /// </summary>
 void ShowFile(){_selecting=true;try{int i=_files.SelectedIndex;var file=_preview is not null&&i>=0&&i<_preview.Files.Count?_preview.Files[i]:null;_changeIndex=-1;bool changes=!_saving&&file?.Preview?.Changes.Count>0;_previousChange.IsEnabled=changes;_nextChange.IsEnabled=changes;_accept.IsEnabled=!_saving&&(file?.CanAccept??false);_accept.IsChecked=file is not null&&_accepted.Contains(file.Index);_original.Text=file?.Preview?.OriginalText??"";_result.Text=file?.Preview?.ResultText??"";_report.Text=file is null?"Preparare l'anteprima prima di verificare.":file.Error is not null?"File non elaborato: "+file.Error:"Sorgente: "+file.SourcePath+"\nSHA-256 sorgente: "+file.SourceSha256+"\n\n"+string.Join("\n",file.Preview.Warnings)+"\n\n"+(file.Preview.Changes.Count==0?"Nessuna modifica proposta.":string.Join("\n",file.Preview.Changes.Take(2000).Select(c=>(c.SourceLine==0?"Documento":"Riga sorgente "+c.SourceLine)+": "+c.Operation)))+(file.Preview.Changes.Count>2000?$"\n\nMostrati i primi 2000 cambiamenti su {file.Preview.Changes.Count}. Il confronto contiene l'intero testo; il rapporto JSON del salvataggio contiene tutti i cambiamenti.":"");}finally{_selecting=false;}}
void MoveToChange(int direction){if(_preview is null||_files.SelectedIndex<0||_saving)return;var changes=_preview.Files[_files.SelectedIndex].Preview?.Changes;if(changes is null||changes.Count==0)return;_changeIndex=_changeIndex<0?(direction>0?0:changes.Count-1):(_changeIndex+direction+changes.Count)%changes.Count;var change=changes[_changeIndex];string text=_original.Text;int offset=0,line=1;while(offset<text.Length&&line<change.SourceLine){char c=text[offset++];if(c=='\r'){if(offset<text.Length&&text[offset]=='\n')offset++;line++;}else if(c=='\n')line++;}
// The comparison tab is selected first so both boxes are shown before their selection is set.
_tabs.SelectedIndex=0;Locate(_original,offset);Locate(_result,change.ResultOffset);
// Selects up to 160 characters starting 40 before the target, clamped to the text. Target 500 in
// 1000 characters selects 460–619; target 10 in 100 characters selects 0–99. Scrolling happens
// only once the box is loaded, and Math.Max keeps a negative line index out of ScrollToLine.
void Locate(TextBox box,int target){int start=Math.Clamp(target-40,0,box.Text.Length);box.Select(start,Math.Min(160,box.Text.Length-start));if(box.IsLoaded)box.ScrollToLine(Math.Max(0,box.GetLineIndexFromCharacterIndex(start)));}
// Focus moves to the result box so its selection is visible where the change was applied.
_status.Text=$"Cambiamento {_changeIndex+1} di {changes.Count}, {(change.SourceLine==0?"intero documento":"riga sorgente "+change.SourceLine)}: {change.Operation}";_result.Focus();}
 /// <summary>
 /// Invalidate cancels any earlier run and bumps the generation, which is captured for the
 /// staleness check after the await. Non-integer input throws, and the general catch turns it into
 /// a warning box.
 /// </summary>
 async System.Threading.Tasks.Task PrepareAsync(){if(_saving) return;Invalidate();int generation=_generation;_cancellation?.Dispose();_cancellation=new CancellationTokenSource();var cancellation=_cancellation.Token;_prepare.IsEnabled=false;try{if(!int.TryParse(_minimum.Text,out int minimum))throw new ArgumentException("Inserire una lunghezza minima intera da 10 a 500.");
var options=new OcrCleanupOptions(_join.IsChecked==true,minimum,_hyphens.IsChecked==true,_spaces.IsChecked==true);
// The token is passed both to Task.Run and to PreviewFiles, so cancellation can stop the work
// before it starts or while it runs.
var preview=await Task.Run(()=>OcrBatchCleanup.PreviewFiles(_paths,options,cancellation),cancellation);
// Results are dropped if the window closed or options changed during the await. The previous
// selection is kept, with -1 raised to 0, and labels read like "3. name.txt — errore".
if(_closed||generation!=_generation)return;_preview=preview;int selected=Math.Max(0,_files.SelectedIndex);_files.ItemsSource=preview.Files.Select(f=>$"{f.Index+1}. {Path.GetFileName(f.SourcePath)} — "+(f.Error is not null?"errore":f.CanAccept?"modifiche da verificare":"nessuna modifica")).ToArray();_files.SelectedIndex=selected;ShowFile();_status.Text=$"Anteprime pronte. {preview.Files.Count(f=>f.Error is not null)} file con errori. Verificare e accettare ogni risultato da salvare.";
}catch(OperationCanceledException){if(!_closed)_status.Text="Calcolo annullato. Preparare nuove anteprime.";}catch(Exception exception) when(exception is not OutOfMemoryException){if(!_closed)MessageBox.Show(this,exception.Message,"Anteprime non completate",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{if(!_closed)_prepare.IsEnabled=true;}}
 /// <summary>
 /// The preview and an array of accepted indexes are taken before controls are locked, so the save
 /// works on a fixed set. The finally block re-enables everything except _accept, whose state
 /// ShowFile recomputes for the selected file.
 /// </summary>
 async System.Threading.Tasks.Task SaveAsync(){if(_preview is null||_accepted.Count==0||_saving)return;var picker=new Microsoft.Win32.OpenFolderDialog{Title="Scegli la cartella che conterrà una nuova sottocartella di copie"};if(picker.ShowDialog(this)!=true)return;var preview=_preview;int[] accepted=_accepted.ToArray();_saving=true;_save.IsEnabled=_prepare.IsEnabled=_close.IsEnabled=_nextChange.IsEnabled=_previousChange.IsEnabled=false;foreach(var control in new Control[]{_join,_hyphens,_spaces,_minimum,_files,_accept})control.IsEnabled=false;
// A file counts as saved when its result has no Error. The summary lists each output path or error
// and is shown in a modal EditorReview owned by this dialog.
try{var result=await Task.Run(()=>OcrBatchCleanup.SaveReviewedCopies(preview,accepted,picker.FolderName));int saved=result.Files.Count(f=>f.Error is null);string text=$"Copie salvate: {saved}. File esclusi per errore: {result.Files.Count-saved}.\nCartella: {result.Directory}\nRapporto: {result.ReportPath}\n\n"+string.Join("\n",result.Files.Select(f=>Path.GetFileName(f.SourcePath)+": "+(f.Error??f.OutputPath)));_status.Text=$"Salvate {saved} copie. Il rapporto indica gli eventuali errori. Gli originali sono rimasti invariati.";new EditorReview("Risultato del salvataggio delle copie",text,false){Owner=this}.ShowDialog();
}catch(Exception exception) when(exception is not OutOfMemoryException){MessageBox.Show(this,exception.Message,"Salvataggio non completato",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{_saving=false;_prepare.IsEnabled=_close.IsEnabled=true;foreach(var control in new Control[]{_join,_hyphens,_spaces,_minimum,_files})control.IsEnabled=true;ShowFile();_save.IsEnabled=_accepted.Count>0;}}
}
