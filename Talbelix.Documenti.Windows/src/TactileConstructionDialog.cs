//
// TactileConstructionDialog.cs
// Talbelix.Documenti.Windows
//
// Geometric construction dialog.
//

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Talbelix.Documenti.Core.Tactile;

namespace Talbelix.Documenti.Windows;

/// <summary>
/// Modal window that collects the parameters of one geometric construction and passes them,
/// together with the scene it was opened with, to TactileGeometry; the scene that call returns is
/// exposed through Result, and the window closes with DialogResult true only when that call
/// succeeds.
/// </summary>
internal sealed class TactileConstructionDialog : System.Windows.Window
{
	private readonly TactileScene _source;
	/// <summary>
	/// Item order is relied on elsewhere: BuildResult and UpdateFields treat index 0 as the regular
	/// polygon and index 1 as the Cartesian axes, so reordering these strings changes which
	/// construction is built.
	/// </summary>
	private readonly ComboBox _kind = new() { ItemsSource = new[] { "Poligono regolare", "Assi cartesiani con tacche" }, SelectedIndex = 0, MinWidth = 230 }; private readonly TextBox _name;
	private readonly TextBox _cx; private readonly TextBox _cy; private readonly TextBox _radius; private readonly TextBox _sides; private readonly TextBox _angle;
	private readonly TextBox _left; private readonly TextBox _top; private readonly TextBox _right; private readonly TextBox _bottom; private readonly TextBox _spacing; private readonly TextBox _length;
	private readonly TextBox _stroke;
	private readonly StackPanel _polygon = new();
	private readonly StackPanel _axes = new();
	private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
	/// <summary>
	/// Stays null until "Aggiungi alla scena" succeeds; callers should read it only after the
	/// dialog returns true.
	/// </summary>
	public TactileScene? Result { get; private set; }

	public TactileConstructionDialog(TactileScene source)
	{
		_source = source; Title = "Costruzioni geometriche da tastiera"; Width = 650; Height = 780; MinWidth = 500; MinHeight = 400;
		DockPanel root = new() { Margin = new Thickness(12) }; Content = root;
		StackPanel footer = new(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
		footer.Children.Add(_status); AutomationProperties.SetLiveSetting(_status, System.Windows.Automation.AutomationLiveSetting.Polite);
		BrailleToolControls.AnnounceTextChanges(_status);
		WrapPanel buttons = new(); footer.Children.Add(buttons);
		// Any failure, whether a field that does not parse or a construction that TactileGeometry
		// rejects, leaves the dialog open and writes the message into the polite live status text
		// for screen readers; out-of-memory is not caught.
		BrailleToolControls.Button(buttons, "_Aggiungi alla scena", (_, _) => { try { Result = BuildResult(); DialogResult = true; } catch (Exception ex) when (ex is not OutOfMemoryException) { _status.Text = "Costruzione non applicata: " + ex.Message; } });
		BrailleToolControls.Button(buttons, "_Annulla", (_, _) => Close());
		StackPanel body = new(); ScrollViewer scroll = new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(scroll);
		body.Children.Add(new TextBlock { Text = "Coordinate in millimetri: X cresce verso destra, Y verso il basso. Gli assi descrivono Y positivo verso l'alto. Ogni lato o tacca diventa un segmento modificabile. Nessuna parte viene ritagliata per farla entrare nel foglio.", TextWrapping = TextWrapping.Wrap });
		body.Children.Add(new Label { Content = "Tipo di costruzione:", Target = _kind });
		body.Children.Add(_kind); AutomationProperties.SetName(_kind, "Tipo di costruzione geometrica");
		// The default thickness is formatted with the current culture, so under an Italian culture
		// the field shows "0,5" rather than "0.5".
		_name = BrailleToolControls.Field(body, "Nome della costruzione:", "Costruzione"); _stroke = BrailleToolControls.Field(body, "Spessore dei segmenti, mm:", (0.5).ToString(System.Globalization.CultureInfo.CurrentCulture));
		body.Children.Add(_polygon); body.Children.Add(_axes);
		// The centre fields are created inside the polygon panel only to be relocated below,
		// because the axes construction also uses them as its origin.
		_cx = BrailleToolControls.Field(_polygon, "Centro X, mm:", "100"); _cy = BrailleToolControls.Field(_polygon, "Centro Y, mm:", "100"); _radius = BrailleToolControls.Field(_polygon, "Raggio ai vertici, mm:", "30"); _sides = BrailleToolControls.Field(_polygon, "Numero di lati, da 3 a 64:", "3"); _angle = BrailleToolControls.Field(_polygon, "Angolo del primo vertice, gradi orari:", "-90");
		_left = BrailleToolControls.Field(_axes, "Limite sinistro X, mm:", "20"); _top = BrailleToolControls.Field(_axes, "Limite superiore Y, mm:", "20"); _right = BrailleToolControls.Field(_axes, "Limite destro X, mm:", "180"); _bottom = BrailleToolControls.Field(_axes, "Limite inferiore Y, mm:", "180"); _spacing = BrailleToolControls.Field(_axes, "Passo delle tacche, mm:", "10"); _length = BrailleToolControls.Field(_axes, "Lunghezza delle tacche, mm:", "2");
		_axes.Children.Insert(0, new TextBlock { Text = "L'origine degli assi usa i campi Centro X e Centro Y comuni alle due costruzioni. Le tacche sono numerate rispetto all'origine; i numeri sono descrizioni, senza etichette Braille automatiche.", TextWrapping = TextWrapping.Wrap });
		// Moves the centre X and Y containers into the shared body so they stay visible whichever
		// panel is collapsed. Indices 4 and 5 are positional, so adding or removing a control
		// above them in body changes where these fields land.
		_polygon.Children.Remove(_cx.Parent as UIElement); _polygon.Children.Remove(_cy.Parent as UIElement); body.Children.Insert(4, _cx.Parent as UIElement); body.Children.Insert(5, _cy.Parent as UIElement);
		_kind.SelectionChanged += (_, _) => UpdateFields();
		// Runs once before the first selection change so that, with index 0 selected, only the
		// polygon panel is visible at startup.
		UpdateFields();
	}
	/// <summary>
	/// Reads every field at click time. Arguments are evaluated left to right, so the first field
	/// that fails to parse raises the error shown to the user. With no selection (index -1), the
	/// default arm throws, and the button handler catches that exception too.
	/// </summary>
	internal TactileScene BuildResult() => _kind.SelectedIndex switch
	{
		0 => TactileGeometry.RegularPolygon(_source, _name.Text, BrailleToolControls.Number(_cx), BrailleToolControls.Number(_cy), BrailleToolControls.Number(_radius), BrailleToolControls.Integer(_sides), BrailleToolControls.Number(_angle), BrailleToolControls.Number(_stroke)),
		1 => TactileGeometry.CartesianAxes(_source, _name.Text, BrailleToolControls.Number(_left), BrailleToolControls.Number(_top), BrailleToolControls.Number(_right), BrailleToolControls.Number(_bottom), BrailleToolControls.Number(_cx), BrailleToolControls.Number(_cy), BrailleToolControls.Number(_spacing), BrailleToolControls.Number(_length), BrailleToolControls.Number(_stroke)),
		_ => throw new ArgumentException("Selezionare una costruzione."),
	};
	/// <summary>
	/// Collapsing a panel keeps its text, so switching the kind back restores earlier input;
	/// BuildResult reads only the fields of the selected kind plus the shared ones.
	/// </summary>
	private void UpdateFields() { _axes.Visibility = _kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed; _polygon.Visibility = _kind.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed; }
}
