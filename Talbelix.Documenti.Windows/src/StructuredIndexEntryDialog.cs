/*
 * Shows a modal form for editing one index entry: it chooses the kind, label, search text, parent
 * and reference target. The kind is read from the incoming value, and other entries are listed by
 * their label path. Pressing save builds a new definition through Capture and passes it to the
 * optional validate callback. The dialog closes with a true result only if neither step throws an
 * argument or invalid-data exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
namespace Talbelix.Documenti.Windows;
internal sealed class StructuredIndexEntryDialog:Window {
readonly string _id; readonly TextBox _label=new() {MaxLength=256,MinHeight=30}; readonly TextBox _search=new() {MaxLength=256,MinHeight=30};
/// <summary>
/// SelectedIndex 0 is a searched term, 1 a group of subentries and 2 a "see" reference; Capture and
/// the kind handler rely on this order.
/// </summary>
readonly ComboBox _kind=new() {ItemsSource=new[] {"Termine da cercare","Gruppo di sottovoci","Rimando vedi"},MinHeight=30};
readonly ComboBox _parent=new() {MinHeight=30}; readonly ComboBox _reference=new() {MinHeight=30};
public StructuredIndexEntryDialog(IReadOnlyList<DocumentIndexEntryDefinition> entries,DocumentIndexEntryDefinition value,Action<DocumentIndexEntryDefinition>? validate=null){
 _id=value.Id; Title="Voce dell'indice"; Width=650;Height=560;MinWidth=500;MinHeight=420; WindowStartupLocation=WindowStartupLocation.CenterOwner;
 var root=new DockPanel {Margin=new Thickness(16)}; Content=root; var buttons=new StackPanel {Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
 DockPanel.SetDock(buttons,Dock.Bottom); root.Children.Add(buttons);
 // Only argument and invalid-data exceptions become a message box, and the dialog stays open; any
 // other exception propagates out of the handler.
 var save=new Button {Content="_Conserva voce",IsDefault=true,MinWidth=120,Margin=new Thickness(4)}; save.Click+=(_,_)=>{try {var c=Capture();validate?.Invoke(c);DialogResult=true;} catch(Exception ex) when (ex is ArgumentException or System.IO.InvalidDataException) {MessageBox.Show(this,ex.Message,"Controlla la voce");}}; buttons.Children.Add(save);
 buttons.Children.Add(new Button {Content="_Annulla",IsCancel=true,MinWidth=100,Margin=new Thickness(4)});
 var body=new StackPanel(); root.Children.Add(new ScrollViewer {Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
 Field(body,"_Tipo di voce",_kind,"Tipo di voce dell'indice");Field(body,"_Etichetta nell'indice",_label,"Etichetta della voce dell'indice");Field(body,"Testo da _cercare, vuoto per usare l'etichetta",_search,"Testo da cercare per la voce dell'indice");Field(body,"_Genitore, nessuno per voce principale",_parent,"Genitore della voce dell'indice");Field(body,"_Destinazione del rimando",_reference,"Destinazione del rimando dell'indice");
 // The edited entry is left out, so it cannot be its own parent or target; labels are ordered with
 // Italian culture rules, ignoring case.
 var choices=entries.Where(e=>e.Id!=value.Id).Select(e=>new Choice(e.Id,Path(entries,e))).OrderBy(c=>c.Text,StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("it-IT"),true)).ToArray();
 var parentChoices=(new[] {new Choice(null,"Nessun genitore")}).Concat(choices).ToArray(); var referenceChoices=(new[] {new Choice(null,"Nessun rimando")}).Concat(choices).ToArray();
 // An id that matches no listed choice, including null, falls back to the leading "none" choice.
 _parent.ItemsSource=parentChoices;_reference.ItemsSource=referenceChoices; _parent.SelectedItem=parentChoices.FirstOrDefault(c=>c.Id==value.ParentId)??parentChoices[0]; _reference.SelectedItem=referenceChoices.FirstOrDefault(c=>c.Id==value.ReferenceId)??referenceChoices[0];
 // The handler is attached before SelectedIndex is set, so moving from the initial -1 applies the
 // enabled states. A non-null SearchText means a term, else a ReferenceId means a reference, else
 // a group.
 _label.Text=value.Label;_search.Text=value.SearchText??""; _kind.SelectionChanged+=(_,_)=>{_search.IsEnabled=_kind.SelectedIndex==0;_reference.IsEnabled=_kind.SelectedIndex!=1;}; _kind.SelectedIndex=value.SearchText!=null?0:value.ReferenceId!=null?2:1;
 body.Children.Add(new TextBlock {Text="Per un termine, la destinazione aggiunge un rimando vedi anche. Un gruppo contiene sottovoci e non cerca il proprio nome. Un rimando vedi richiede una destinazione.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)});
 Loaded+=(_,_)=>_label.Focus(); }
/// <summary>
/// For a term, blank search text falls back to the label, so label "Roma" with empty search gives
/// SearchText "Roma"; groups drop the reference, and non-terms get null search text.
/// </summary>
public DocumentIndexEntryDefinition Capture(){if(string.IsNullOrWhiteSpace(_label.Text))throw new ArgumentException("Inserisci l'etichetta della voce."); var parent=(_parent.SelectedItem as Choice)?.Id;var reference=(_reference.SelectedItem as Choice)?.Id;if(_kind.SelectedIndex==2&&reference==null)throw new ArgumentException("Scegli la destinazione del rimando vedi.");return new DocumentIndexEntryDefinition(_id,_label.Text,_kind.SelectedIndex==0?(string.IsNullOrWhiteSpace(_search.Text)?_label.Text:_search.Text):null,parent,_kind.SelectedIndex==1?null:reference);} 
static void Field(StackPanel body,string label,System.Windows.Controls.Control control,string name){body.Children.Add(new System.Windows.Controls.Label {Content=label,Target=control}); body.Children.Add(control); AutomationProperties.SetName(control,name);}
sealed record Choice(string? Id,string Text){public override string ToString()=>Text;}
/// <summary>
/// Walks up through ParentId and prepends each ancestor's label, so B under A yields "A, B". It
/// stops at an unknown parent id or an id already seen, which keeps a parent cycle from looping
/// forever.
/// </summary>
static string Path(IReadOnlyList<DocumentIndexEntryDefinition> entries,DocumentIndexEntryDefinition node){var all=entries.ToDictionary(e=>e.Id,StringComparer.Ordinal);var path=new List<string>{node.Label};var seen=new HashSet<string>{node.Id};while(node.ParentId is {} p&&all.TryGetValue(p,out var parent)&&seen.Add(p)){path.Add(parent.Label);node=parent;}path.Reverse();return string.Join(", ",path);} }
