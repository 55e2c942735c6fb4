/*
 * Implements a click-to-advance rotary switch whose positions come from a comma-separated string.
 * BuildTicks draws one tick per position, and Update rotates the pointer, sets the texts and
 * colours the pilot lamp. Both run first on Loaded, and the property callbacks repeat them only
 * once the control is loaded, because the Loaded handler covers any earlier changes. A click moves
 * to the following position, wrapping round to the first, and raises Changed with that value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>
/// Rotary selector switch: an octagonal bezel with a pointer knob and a live
/// pilot lamp. Click to step to the next position; Changed reports the new
/// position to the owner.
/// </summary>
public partial class RotarySelector : UserControl
{
    public static readonly DependencyProperty ControlIdProperty =
        DependencyProperty.Register(nameof(ControlId), typeof(string), typeof(RotarySelector),
            new PropertyMetadata(""));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(RotarySelector),
            new PropertyMetadata("", OnChanged));

    public static readonly DependencyProperty SelectedProperty =
        DependencyProperty.Register(nameof(Selected), typeof(string), typeof(RotarySelector),
            new PropertyMetadata("Off", OnChanged));

    public static readonly DependencyProperty PositionsCsvProperty =
        DependencyProperty.Register(nameof(PositionsCsv), typeof(string), typeof(RotarySelector),
            new PropertyMetadata("Off,Auto,On", OnPositionsChanged));

    private const double Spread = 52; // ± degrees either side of centre

    public event EventHandler<SelectorChangedEventArgs>? Changed;

    public string ControlId { get => (string)GetValue(ControlIdProperty); set => SetValue(ControlIdProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Selected { get => (string)GetValue(SelectedProperty); set => SetValue(SelectedProperty, value); }
    public string PositionsCsv { get => (string)GetValue(PositionsCsvProperty); set => SetValue(PositionsCsvProperty, value); }

    /// <summary>
    /// The string is parsed again on every access, with entries trimmed and blanks dropped, so
    /// "Off, Auto,,On" yields three positions.
    /// </summary>
    private string[] Positions => PositionsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public RotarySelector()
    {
        InitializeComponent();
        Loaded += (_, _) => { BuildTicks(); Update(); };
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (((RotarySelector)d).IsLoaded) ((RotarySelector)d).Update();
    }

    private static void OnPositionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (((RotarySelector)d).IsLoaded) { ((RotarySelector)d).BuildTicks(); ((RotarySelector)d).Update(); }
    }

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        var positions = Positions;
        if (positions.Length == 0) return;
        // A Selected value that is not in the list gives IndexOf -1, which is clamped to 0, so the
        // next position is the second entry. Example with Off,Auto,On: Selected On is index 2, and
        // (2+1) % 3 picks Off.
        var idx = Math.Max(0, Array.IndexOf(positions, Selected));
        var next = positions[(idx + 1) % positions.Length];
        // A bound selector only raises Changed; the binding source dictates the value.
        if (BindingOperations.GetBindingExpression(this, SelectedProperty) is null)
            Selected = next;
        // Changed is raised for bound and unbound selectors alike and carries the proposed value,
        // even when Selected was left unchanged.
        Changed?.Invoke(this, new SelectorChangedEventArgs(ControlId, next));
    }

    /// <summary>
    /// Spreads the positions evenly across ±Spread: three positions sit at -52, 0 and 52 degrees,
    /// and a single position sits at 0.
    /// </summary>
    private double AngleFor(int index, int count)
        => count <= 1 ? 0 : -Spread + (2 * Spread) * index / (count - 1);

    private void BuildTicks()
    {
        // Clearing first keeps the number of ticks equal to the current number of positions when
        // the list changes.
        Ticks.Children.Clear();
        var positions = Positions;
        for (var i = 0; i < positions.Length; i++)
        {
            // Each tick is a short stroke rotated about (23, 23) by the same angle the pointer
            // uses for that index, so the pointer lines up with its tick.
            var tick = new Line
            {
                X1 = 23, Y1 = 5, X2 = 23, Y2 = 10,
                Stroke = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                StrokeThickness = 2,
                RenderTransform = new RotateTransform(AngleFor(i, positions.Length), 23, 23)
            };
            Ticks.Children.Add(tick);
        }
    }

    private void Update()
    {
        LabelText.Text = Label;
        var positions = Positions;
        // An unknown Selected puts the pointer on the first position, while the state text still
        // shows the raw value.
        var idx = Array.IndexOf(positions, Selected);
        if (idx < 0) idx = 0;
        PointerRot.Angle = AngleFor(idx, positions.Length);
        StateText.Text = Selected;

        // Pilot lamp shows the live state of the switch.
        var (lamp, lit) = ColorFor(Selected);
        // A lit position gets a radial gradient from a lightened centre to the base colour plus a
        // visible glow. An unlit one gets a flat dark fill and a hidden glow.
        if (lit)
        {
            var led = new RadialGradientBrush { GradientOrigin = new Point(0.35, 0.35) };
            led.GradientStops.Add(new GradientStop(Lighten(lamp, 0.55), 0));
            led.GradientStops.Add(new GradientStop(lamp, 1));
            LampLed.Fill = led;
            LampGlow.Fill = new SolidColorBrush(lamp);
            LampGlow.Opacity = 0.8;
            StateText.Foreground = new SolidColorBrush(Lighten(lamp, 0.4));
        }
        else
        {
            LampLed.Fill = new SolidColorBrush(Color.FromRgb(43, 51, 68));
            LampGlow.Opacity = 0;
            StateText.Foreground = new SolidColorBrush(Color.FromRgb(125, 147, 184));
        }
    }

    /// <summary>Lamp colour for a position: grey while inert, then functional
    /// green/teal/amber/blue depending on the function.</summary>
    private static (Color color, bool lit) ColorFor(string value) => value switch
    {
        "Off" => (Color.FromRgb(71, 85, 105), false),
        "On" => (Color.FromRgb(34, 197, 94), true),
        "Auto" => (Color.FromRgb(45, 212, 191), true),
        "Norm" => (Color.FromRgb(34, 197, 94), true),
        "AUX" or "Aux" or "Manual" or "Offset" or "Override" => (Color.FromRgb(245, 158, 11), true),
        _ => (Color.FromRgb(56, 189, 248), true)
    };

    /// <summary>
    /// Moves each channel the fraction t of the way toward 255 and truncates to a byte, so green
    /// (34, 197, 94) at t = 0.55 becomes (155, 228, 182). A t between 0 and 1 keeps every channel
    /// within byte range.
    /// </summary>
    private static Color Lighten(Color c, double t) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * t),
        (byte)(c.G + (255 - c.G) * t),
        (byte)(c.B + (255 - c.B) * t));
}

/// <summary>
/// Carries the selector's ControlId and the position the click advanced to.
/// </summary>
public sealed class SelectorChangedEventArgs : EventArgs
{
    public SelectorChangedEventArgs(string controlId, string value)
    {
        ControlId = controlId;
        Value = value;
    }

    public string ControlId { get; }
    public string Value { get; }
}
