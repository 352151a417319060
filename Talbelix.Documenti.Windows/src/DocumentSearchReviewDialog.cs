/*
 * Builds a modal review window that shows the result of a whole-document search or replace preview
 * before any change is made. The constructor fills the window from one DocumentSearchPreview: a
 * read-only summary at the top, command buttons and a detail box docked at the bottom, and a list
 * of occurrences in the remaining space. When the user selects a list entry, the occurrence at the
 * same index fills the detail box. In replace mode, the apply button sets DialogResult to true,
 * which the caller reads.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core;
namespace Talbelix.Documenti.Windows;
sealed class DocumentSearchReviewDialog:Window
{
 internal DocumentSearchReviewDialog(DocumentSearchPreview preview,bool replace)
 {
  Title=replace?"Verifica sostituzioni nel documento":"Risultati nel documento completo"; Width=900;Height=700;MinWidth=500;MinHeight=430;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new DockPanel{Margin=new Thickness(16)};
  Content=root;
  var summary=new TextBox
  {
   IsReadOnly=true,
   TextWrapping=TextWrapping.Wrap,
   Margin=new Thickness(0,0,0,10),
   Text=$"Corrispondenze elencate: {preview.Occurrences.Count}. Modifiche: {preview.ChangedOccurrences}. Corrispondenze protette: {preview.ProtectedOccurrences}. Frammenti Unicode ignorati: {preview.SkippedUnicodeMatches}.\n"
    +"La ricerca attraversa le sequenze di testo di ogni paragrafo. Formule e testo attraverso oggetti restano protetti. Le sostituzioni mantengono paragrafi, note, tabelle e immagini. Il testo nuovo eredita lo stile del primo tratto sostituito; un collegamento viene ereditato solo se è uguale in tutti i tratti interessati.\n"
    +(replace
    ?"Le regole in serie si applicano nell'ordine indicato. Crea copia applica tutte le modifiche indicate lasciando aperto l'originale."
    :"Usa le frecce nell'elenco e Tab per leggere il dettaglio. Nessuna modifica viene applicata.")
  };
  AutomationProperties.SetName(summary,"Riepilogo della ricerca e criteri delle sostituzioni"); DockPanel.SetDock(summary,Dock.Top); root.Children.Add(summary);
  // The bottom-docked panels are added before the list, and the list is added last, so the list
  // takes the space left over as DockPanel's last child.
  var commands=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(commands,Dock.Bottom);root.Children.Add(commands);
  if(replace)
  {
   // Stays disabled when nothing would change, for example when every match is protected or its
   // replacement equals the found text.
   var apply=new Button{Content="_Crea copia del risultato",IsEnabled=preview.ChangedOccurrences>0,Padding=new Thickness(10,6,10,6),Margin=new Thickness(4)};
   AutomationProperties.SetName(apply,"Crea copia con tutte le sostituzioni indicate");AutomationProperties.SetAutomationId(apply,"RichSearchApply");apply.Click+=(_,_)=>DialogResult=true;commands.Children.Add(apply);
  }
  // IsCancel makes Escape and this button close the dialog without a true result.
  commands.Children.Add(new Button{Content=replace?"_Annulla":"_Chiudi",IsCancel=true,Padding=new Thickness(10,6,10,6),Margin=new Thickness(4)});
  var detail=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MinHeight=120,MaxHeight=260,Margin=new Thickness(0,10,0,0)};
  AutomationProperties.SetName(detail,"Dettaglio della corrispondenza selezionata");AutomationProperties.SetAutomationId(detail,"RichSearchDetail");DockPanel.SetDock(detail,Dock.Bottom);root.Children.Add(detail);
  var list=new ListBox{HorizontalContentAlignment=HorizontalAlignment.Stretch,MinHeight=100};
  AutomationProperties.SetName(list,"Corrispondenze nel corpo, nelle note e nelle celle");AutomationProperties.SetAutomationId(list,"RichSearchOccurrences");VirtualizingPanel.SetIsVirtualizing(list,true);VirtualizingPanel.SetVirtualizationMode(list,VirtualizationMode.Recycling);
  // Items are plain strings in the same order as Occurrences, so SelectedIndex maps straight back
  // to an occurrence. The status is Protetta when CanReplace is false, Invariata when the
  // replacement equals the value, and Da sostituire otherwise.
  list.ItemsSource=preview.Occurrences.Select(o=>$"Regola {o.RuleNumber}. {o.Address.Description}. {(o.CanReplace?(o.Value==o.Replacement ? "Invariata. ":"Da sostituire. "):"Protetta. ")}{Short(o.Value)}").ToArray();
  list.SelectionChanged+=(_,_)=>{
   if(list.SelectedIndex<0)detail.Text="Nessuna corrispondenza selezionata.";
   else {var o=preview.Occurrences[list.SelectedIndex];detail.Text=$"Regola {o.RuleNumber}. {o.Address.Description}.\n\nTESTO TROVATO\n{o.Value}\n\n{(o.CanReplace?"TESTO DOPO LA REGOLA\n"+o.Replacement:"PROTEZIONE\n"+o.ProtectionReason)}";}
  };
  root.Children.Add(list);
  // Setting index 0 raises SelectionChanged, which fills the detail box. When there are no
  // occurrences the handler never runs, so the text is set here.
  if(preview.Occurrences.Count>0)list.SelectedIndex=0;else detail.Text="Nessuna corrispondenza. Nessuna modifica prevista.";
  // Focus is set on Loaded because the controls cannot take focus before the window is shown.
  Loaded+=(_,_)=>{if(list.Items.Count>0)list.Focus();else summary.Focus();};
 }
 static string Short(string text)
 {
  // Counts text elements rather than chars, so a surrogate pair or combining sequence counts as
  // one and is never cut in half.
  var count=0;var value=new StringBuilder();var enumerator=System.Globalization.StringInfo.GetTextElementEnumerator(text);
  while(count<100&&enumerator.MoveNext()){value.Append(enumerator.GetTextElement());count++;}
  // For 150 elements this returns the first 100 plus an ellipsis. For exactly 100, the extra
  // MoveNext is false, so no ellipsis is added. Line breaks become spaces so each list entry stays
  // on one line.
  return value.ToString().Replace('\r',' ').Replace('\n',' ')+(enumerator.MoveNext()?"…":"");
 }
}
