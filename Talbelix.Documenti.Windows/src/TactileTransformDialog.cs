//
// TactileTransformDialog.cs
// Talbelix.Documenti.Windows
//
// Dedicated geometric-transformation dialog.
//

using System;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Tactile;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Modal window that gathers a translation, uniform scale and rotation about a pivot and applies
/// them through TactileGeometry.Transform, either to one selected element or to the whole scene.
/// </summary>
internal sealed class TactileTransformDialog : System.Windows.Window
{
	private readonly TactileScene _source;
	/// <summary>
	/// When null, the scope list offers only "Scena intera", so index 0 then means the whole scene.
	/// </summary>
	private readonly Guid? _selected;
	private readonly ComboBox _scope;
	private readonly TextBox _dx, _dy, _scale, _angle, _px, _py;
	private readonly CheckBox _stroke = new() { Content = "Scala anche lo spessore dei tratti", IsChecked = false };
	private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
	public TactileScene? Result { get; private set; }

	public TactileTransformDialog(TactileScene source, Guid? selected)
	{
		_source = source; _selected = selected;
		Title = "Trasforma gli elementi geometrici"; Width = 650; Height = 650; MinWidth = 500; MinHeight = 400;
		DockPanel root = new() { Margin = new Thickness(12) }; Content = root;
		StackPanel footer = new(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
		footer.Children.Add(_status); AutomationProperties.SetLiveSetting(_status, System.Windows.Automation.AutomationLiveSetting.Polite);
		BrailleToolControls.AnnounceTextChanges(_status);
		WrapPanel buttons = new(); footer.Children.Add(buttons);
		// On any rejection, such as a bad number or a result that exceeds the sheet, the dialog
		// stays open and shows the reason in the announced status text.
		BrailleToolControls.Button(buttons, "_Applica trasformazione", (_, _) => { try { Result = BuildResult(); DialogResult = true; } catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Trasformazione non applicata: " + ex.Message; } });
		BrailleToolControls.Button(buttons, "_Annulla", (_, _) => Close());
		StackPanel body = new(); ScrollViewer scroll = new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(scroll);
		body.Children.Add(new TextBlock { Text = "Prima scala e ruota intorno al perno, poi sposta. Y cresce verso il basso; gli angoli positivi ruotano in senso orario. Per ruotare liberamente un rettangolo convertirlo prima in lati. Le etichette visive possono essere spostate ma non ruotate; il loro carattere mantiene la dimensione. La trasformazione viene respinta interamente se supera il foglio, compreso lo spessore dei tratti.", TextWrapping = TextWrapping.Wrap });
		_scope = new() { ItemsSource = selected.HasValue ? new[] { "Elemento selezionato", "Scena intera" } : (IEnumerable)new[] { "Scena intera" }, SelectedIndex = 0 };
		body.Children.Add(new Label { Content = "Elementi da trasformare:", Target = _scope }); body.Children.Add(_scope); AutomationProperties.SetName(_scope, "Ambito della trasformazione");
		// The defaults describe an identity transform: no shift, scale 1, no rotation, with the
		// pivot at the origin.
		_dx = BrailleToolControls.Field(body, "Spostamento X, mm:", "0"); _dy = BrailleToolControls.Field(body, "Spostamento Y, mm:", "0"); _scale = BrailleToolControls.Field(body, "Fattore di scala uniforme:", "1"); _angle = BrailleToolControls.Field(body, "Rotazione in gradi orari:", "0"); _px = BrailleToolControls.Field(body, "Perno X, mm:", "0"); _py = BrailleToolControls.Field(body, "Perno Y, mm:", "0");
		body.Children.Add(_stroke);
	}
	internal TactileScene BuildResult()
	{
		TactileScene clone = _source;
		// The six numbers are parsed in argument order and the first bad field stops the build. An
		// indeterminate or unset checkbox counts as false, so stroke thickness is left unscaled.
		TactileTransform transform = new(BrailleToolControls.Number(_dx), BrailleToolControls.Number(_dy), BrailleToolControls.Number(_scale), BrailleToolControls.Number(_angle), BrailleToolControls.Number(_px), BrailleToolControls.Number(_py), _stroke.IsChecked == true);
		// Example: with a selection and "Elemento selezionato" at index 0, the id is passed on.
		// Choosing "Scena intera" at index 1 gives null. With no selection, the single entry at
		// index 0 also gives null, because _selected has no value.
		Guid? id = _selected.HasValue && _scope.SelectedIndex == 0 ? _selected : null;
		return TactileGeometry.Transform(clone, transform, id);
	}
}
