/*
 * Collects table-of-contents settings: a title, a first and last heading level from 1 to 9, and
 * whether source page numbers are included. The constructor fills the controls from earlier
 * options when they are given. The embedded flag switches the window title and help text between a
 * contents inside the document and one in a separate copy. The default button runs Capture, and
 * the dialog closes with DialogResult true only when Capture returns options.
 */
using Talbelix.Documenti.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Markup;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

internal sealed class DocumentContentsDialog : Window {
 readonly TextBox _title=new(){Text="Sommario",MaxLength=256,MinHeight=30};
 /// <summary>
 /// Both level lists hold the integers 1 to 9, so index 0 and index 8 give the default range from
 /// level 1 to level 9.
 /// </summary>
 readonly ComboBox _minimum=new(){ItemsSource=Enumerable.Range(1,9).ToArray(),SelectedIndex=0,MinHeight=30};
 readonly ComboBox _maximum=new(){ItemsSource=Enumerable.Range(1,9).ToArray(),SelectedIndex=8,MinHeight=30};
 readonly CheckBox _pages=new(){Content="Includi i numeri delle _pagine fisiche della sorgente",IsChecked=true,Margin=new(0,12,0,8)};
 public DocumentContentsDialog(DocumentContentsOptions? initial=null,bool embedded=false){
  // Levels are selected by value, so an initial MinimumLevel of 2 selects the item 2 at index 1.
  if(initial is not null){_title.Text=initial.Title;_minimum.SelectedItem=initial.MinimumLevel;_maximum.SelectedItem=initial.MaximumLevel;_pages.IsChecked=initial.IncludePageNumbers;}
  Title=embedded?"Sommario nel documento":"Sommario dei titoli";Width=650;Height=430;MinWidth=500;MinHeight=350;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var panel=new DockPanel{Margin=new Thickness(16)};Content=panel;var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);
  // An ArgumentException from Capture shows its message and leaves the dialog open with the values
  // as entered.
  var ok=new Button{Content="_Anteprima",IsDefault=true,MinWidth=110,Margin=new Thickness(4),Padding=new Thickness(10,6,10,6)};ok.Click+=(_,_)=>{try{Capture();DialogResult=true;}catch(ArgumentException error){MessageBox.Show(this,error.Message,"Controlla il sommario");}};buttons.Children.Add(ok);buttons.Children.Add(new Button{Content="_Annulla",IsCancel=true,MinWidth=110,Margin=new Thickness(4),Padding=new Thickness(10,6,10,6)});
  var body=new StackPanel();panel.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  Field("_Titolo del sommario",_title,"Titolo del sommario");Field("Primo _livello di titolo",_minimum,"Primo livello di titolo del sommario");Field("_Ultimo livello di titolo",_maximum,"Ultimo livello di titolo del sommario");
  AutomationProperties.SetName(_pages,"Includi i numeri delle pagine fisiche del documento sorgente");body.Children.Add(_pages);
  body.Children.Add(new TextBlock{Text=embedded?"Il sommario viene inserito nel corpo di una copia completa del documento. Le pagine tengono conto dello spazio del sommario. Usa questo comando per aggiornarlo dopo le modifiche.":"Il sommario si apre in una copia separata. I numeri si riferiscono all'impaginazione corrente della sorgente: rigeneralo dopo le modifiche. Puoi creare un sommario senza numeri di pagina.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
  Loaded+=(_,_)=>{_title.Focus();_title.SelectAll();};
  // The label's Target makes its access key move focus to the control, and the automation name
  // gives the control a spoken name.
  void Field(string text,Control control,string name){body.Children.Add(new Label{Content=text,Target=control});body.Children.Add(control);AutomationProperties.SetName(control,name);}
 }
 /// <summary>
 /// Throws when the title is blank, a level is missing or the range is inverted: first 3 with last
 /// 2 throws, while 3 and 3 is accepted. An indeterminate check box counts as false.
 /// </summary>
 public DocumentContentsOptions Capture(){if(string.IsNullOrWhiteSpace(_title.Text)||_minimum.SelectedItem is not int minimum||_maximum.SelectedItem is not int maximum||minimum>maximum)throw new ArgumentException("Inserisci il titolo e scegli un primo livello che non superi l'ultimo.");return new(_title.Text,minimum,maximum,_pages.IsChecked==true);}
}
