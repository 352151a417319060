/*
 * Lists the formulas that DocumentMath.Find returns for a document, each with its position and
 * either its Italian reading or the reason it needs review. Select refreshes the detail panes and
 * the button states whenever the list selection changes. When editor targets are supplied, a
 * formula that HasTarget accepts can be chosen. The dialog then stores that formula in
 * NavigationFormula and closes with DialogResult true so the caller can act on it. Other buttons
 * open a single formula for export or lay out the whole document in Braille.
 */
using Talbelix.Documenti.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using Talbelix.Documenti.Core.Braille;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// These internal members expose the formula list, the description text and the selection, so
/// checks can drive the dialog without using its interface.
/// </summary>
internal sealed class DocumentFormulasDialog : Window { internal IReadOnlyList<LocatedDocumentFormula> FormulasForChecks=>_formulas;internal string DescriptionForChecks=>_description.Text;internal void SelectForChecks(int index)=>_list.SelectedIndex=index;
 readonly IReadOnlyList<LocatedDocumentFormula> _formulas;readonly ListBox _list=new();readonly TextBox _description=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};readonly TextBox _original=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};readonly Button _open;readonly Button? _navigate;readonly IReadOnlyDictionary<string,InlineUIContainer>? _targets;internal LocatedDocumentFormula? NavigationFormula{get;private set;}
 public DocumentFormulasDialog(DocumentContent source,LibLouisConfiguration? configuration,IReadOnlyDictionary<string,InlineUIContainer>? targets=null){
  _formulas=DocumentMath.Find(source);_targets=targets;Language=XmlLanguage.GetLanguage("it-IT");Title="Formule del documento";Width=1100;Height=800;MinWidth=650;MinHeight=500;
  var panel=new DockPanel{Margin=new Thickness(12)};Content=panel;
  var intro=new TextBlock{Text=$"{_formulas.Count} formule nel documento. Usa le frecce per scegliere una formula. Invio raggiunge la formula quando è visibile nell’editor. La sorgente delle formule è consultabile nel riquadro sottostante.",TextWrapping=TextWrapping.Wrap};DockPanel.SetDock(intro,Dock.Top);panel.Children.Add(intro);AutomationProperties.SetName(intro,intro.Text);
  var actions=new WrapPanel();DockPanel.SetDock(actions,Dock.Bottom);panel.Children.Add(actions);
  // Enter in the list clicks the navigation button only while it is enabled, and marks the key as
  // handled.
  if(targets is not null){_navigate=BrailleToolControls.Button(actions,"_Vai alla formula nel testo",(_,_)=>{if(_list.SelectedIndex<0)return;var formula=_formulas[_list.SelectedIndex];if(!HasTarget(formula))return;NavigationFormula=formula;DialogResult=true;});_navigate.IsDefault=true;AutomationProperties.SetAutomationId(_navigate,"RecoveredMathGoToText");_list.KeyDown+=(_,e)=>{if(e.Key==Key.Enter&&_navigate.IsEnabled){_navigate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));e.Handled=true;}};}
  // Only formulas that have an analysis result can be opened, and their MathML is passed to a
  // separate owned dialog.
  _open=BrailleToolControls.Button(actions,"Apri formula e _esporta…",(_,_)=>{if(_list.SelectedIndex<0||_formulas[_list.SelectedIndex].Analysis.Result is not { } result)return;var msg=new MathBrailleDialog(configuration,""){Owner=this};msg.PrepareFormula(result.MathMl,MathInputFormat.MathMl);msg.ShowDialog();});
  // Without a Braille configuration this command only shows a notice. A document with tables,
  // notes or images goes through a reading-copy dialog first, and that dialog's preview replaces
  // the source. Cancelling the reading-copy dialog stops the command. Failures appear in a message
  // box.
  BrailleToolControls.Button(actions,"Impagina _documento completo…",(_,_)=>{if(configuration is null){MessageBox.Show(this,"Ripristinare il componente Braille incluso per trascrivere anche il testo del documento.");return;}try{var preview=source;if(source.Tables?.Count>0||source.Notes?.Count>0||source.Images?.Count>0){var copy=new BrailleReadingCopyDialog(source){Owner=this};if(copy.ShowDialog()!=true)return;preview=copy.Preview.Document;}new AdvancedBrailleDialog(preview,configuration){Owner=this}.ShowDialog();}catch(Exception error){MessageBox.Show(this,error.Message,"Documento Braille non preparato");}});BrailleToolControls.Button(actions,"_Chiudi",(_,_)=>Close());
  // The star heights split the space 2:3:2, which gives the description pane three sevenths of the
  // height.
  var detail=new Grid();panel.Children.Add(detail);detail.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});detail.RowDefinitions.Add(new RowDefinition{Height=new GridLength(3,GridUnitType.Star)});detail.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});Row(0,"_Formule, posizione e stato",_list);Row(1,"_Lettura e disponibilità del Braille",_description);Row(2,"Sorgente _originale della formula",_original);
  AutomationProperties.SetAutomationId(_list,"RecoveredMathList");AutomationProperties.SetAutomationId(_description,"RecoveredMathDescription");_list.ItemsSource=_formulas.Select((f,i)=>$"Formula {i+1}. {f.Location}. "+(f.Analysis.Result==null?"Da rivedere: "+f.Analysis.Error:f.Analysis.Result.SpokenItalian)).ToArray();_list.SelectionChanged+=(_,_)=>Select();
  // Select is called directly because an empty list keeps index -1 and raises no SelectionChanged.
  // The call must come after _open is assigned, because Select uses it.
  _list.SelectedIndex=_formulas.Count>0?0:-1;Select();Loaded+=(_,_)=>_list.Focus();
  void Row(int row,string label,Control control){var rowPanel=new DockPanel();Grid.SetRow(rowPanel,row);var lbl=new Label{Content=label,Target=control};DockPanel.SetDock(lbl,Dock.Top);rowPanel.Children.Add(lbl);rowPanel.Children.Add(control);detail.Children.Add(rowPanel);AutomationProperties.SetName(control,label);}
 }
 /// <summary>
 /// With no selection, both action buttons are disabled. The source pane shows the LaTeX source
 /// when there is one and the OMML otherwise. The description lists the location, the spoken
 /// reading, the Unicode cells (or a notice when they are empty) and any warnings. A formula
 /// without a result shows its error instead.
 /// </summary>
 void Select(){if(_list.SelectedIndex<0){_description.Text="Nessuna formula strutturata nel documento.";_original.Clear();_open.IsEnabled=false;if(_navigate is not null)_navigate.IsEnabled=false;return;}var formula=_formulas[_list.SelectedIndex];var analysis=formula.Analysis;_original.Text=analysis.Formula.LatexSource is { } latex?"LaTeX originale"+Environment.NewLine+latex:analysis.Formula.Omml;_open.IsEnabled=analysis.Result is not null;var canNavigate=HasTarget(formula);if(_navigate is not null)_navigate.IsEnabled=canNavigate;var lines=new List<string>{formula.Location};if(analysis.Result is { } result){lines.Add(result.SpokenItalian);lines.Add(result.UnicodeCells.Length>0?result.UnicodeCells:"Braille non disponibile per questa formula.");lines.AddRange(result.Warnings);}else lines.Add("Formula conservata integralmente. "+analysis.Error);if(_targets is not null&&!canNavigate)lines.Add("Salto al testo non disponibile per questa posizione. Puoi consultare la formula qui.");_description.Text=string.Join(Environment.NewLine,lines);}
 /// <summary>
 /// A matching location is not enough: the target's tag must be an InlineSpan whose formula equals
 /// this one, so a location that maps to a different formula is not offered for navigation.
 /// </summary>
 bool HasTarget(LocatedDocumentFormula formula)=>_targets is not null&&_targets.TryGetValue(formula.Location,out var target)&&target.Tag is InlineSpan span&&span.Formula==formula.Analysis.Formula;
}
