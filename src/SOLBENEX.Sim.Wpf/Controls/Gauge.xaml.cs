/*
 * A dial control that draws a 270° scale, an optional red arc and a rotating needle in a 100-unit
 * square centred on (50,50). Every dependency property routes changes to OnChanged, which does
 * nothing until the control is loaded. The Loaded handler then draws the ticks, the red arc and
 * the needle once from the current values. After that, only Minimum, Maximum and RedFrom rebuild
 * the arc, while every change re-runs Update for the needle, text and colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>Dial gauge: a 270° arc, the danger zone in red, a needle.
/// The ticks are drawn on a Canvas in code.</summary>
public partial class Gauge : UserControl
{
    private static readonly Brush NeedleNormal = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
    private static readonly Brush NeedleDanger = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));

    /// <summary>
    /// Each property is registered with OnChanged as its change callback. The defaults give a 0 to
    /// 100 scale with whole-number text.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(Gauge),
            new PropertyMetadata(0.0, OnChanged));
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(Gauge),
            new PropertyMetadata(0.0, OnChanged));
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Gauge),
            new PropertyMetadata(100.0, OnChanged));
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(Gauge),
            new PropertyMetadata("", OnChanged));
    public static readonly DependencyProperty UnitsProperty =
        DependencyProperty.Register(nameof(Units), typeof(string), typeof(Gauge),
            new PropertyMetadata("", OnChanged));
    public static readonly DependencyProperty FormatProperty =
        DependencyProperty.Register(nameof(Format), typeof(string), typeof(Gauge),
            new PropertyMetadata("F0", OnChanged));
    /// <summary>
    /// The NaN default means no red zone: both BuildRedZone and Update test IsNaN before using it.
    /// </summary>
    public static readonly DependencyProperty RedFromProperty =
        DependencyProperty.Register(nameof(RedFrom), typeof(double), typeof(Gauge),
            new PropertyMetadata(double.NaN, OnChanged));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Units { get => (string)GetValue(UnitsProperty); set => SetValue(UnitsProperty, value); }
    public string Format { get => (string)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
    /// <summary>At or above this value the needle and the value turn red (the overload zone).</summary>
    public double RedFrom { get => (double)GetValue(RedFromProperty); set => SetValue(RedFromProperty, value); }

    public Gauge()
    {
        InitializeComponent();
        NeedleNormal.Freeze();
        NeedleDanger.Freeze();
        // OnChanged ignores changes made before load, so this first pass is what draws the values
        // set from XAML or bindings.
        Loaded += (_, _) => { BuildTicks(); BuildRedZone(); Update(); };
    }

    /// <summary>
    /// The dial runs from -135° at lower left, through 0° at the top, to +135° at lower right.
    /// </summary>
    private const double StartAngle = -135.0, Sweep = 270.0; // up = 0°, clockwise

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var g = (Gauge)d;
        // Nothing is drawn until load, because the Loaded handler redraws everything from the
        // current values.
        if (!g.IsLoaded) return;
        // Only these three properties move the red arc's ends; the other properties need only
        // Update.
        if (e.Property == RedFromProperty || e.Property == MinimumProperty || e.Property == MaximumProperty)
            g.BuildRedZone();
        g.Update();
    }

    /// <summary>
    /// Clamping pins the needle at the dial's ends for out-of-range values; for example, frac 0.5
    /// gives -135 + 135 = 0°, straight up.
    /// </summary>
    private double AngleAt(double frac) => StartAngle + Math.Clamp(frac, 0, 1) * Sweep;

    private static (double X, double Y) Polar(double angleDeg, double radius)
    {
        var a = angleDeg * Math.PI / 180.0;
        // Screen y grows downward, so subtracting the cosine puts 0° at the top and makes angles
        // run clockwise; for example, 90° at radius 42 gives (92, 50).
        return (50 + radius * Math.Sin(a), 50 - radius * Math.Cos(a));   // 12 o'clock is 0°
    }

    private void Update()
    {
        var span = Maximum - Minimum;
        // An empty or inverted range parks the needle at the start instead of dividing by zero.
        // For example, Min 0, Max 200 and Value 50 give frac 0.25 and an angle of -67.5°.
        var frac = span > 1e-9 ? (Value - Minimum) / span : 0;
        NeedleRot.Angle = AngleAt(frac);
        ValueText.Text = Value.ToString(Format) + (string.IsNullOrEmpty(Units) ? "" : " " + Units);
        LabelText.Text = Label;
        // The danger test compares the unclamped Value, so values above Maximum still count.
        bool danger = !double.IsNaN(RedFrom) && Value >= RedFrom;
        Needle.Fill = danger ? NeedleDanger : NeedleNormal;
        ValueText.Foreground = danger ? NeedleDanger : Brushes.White;
    }

    private void BuildTicks()
    {
        TicksLayer.Children.Clear();
        // i/10 spaces the ticks 27° apart. The ticks at i = 0, 5 and 10 are major: they start
        // further in, at radius 33 rather than 37, and are thicker.
        for (var i = 0; i <= 10; i++)                       // 11 ticks (a major tick every 5)
        {
            var a = AngleAt(i / 10.0);
            var major = i % 5 == 0;
            var (x2, y2) = Polar(a, 42);
            var (x1, y1) = Polar(a, major ? 33 : 37);
            TicksLayer.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = new SolidColorBrush(Color.FromRgb(0x6B, 0x7D, 0x9B)),
                StrokeThickness = major ? 2 : 1,
            });
        }
    }

    private void BuildRedZone()
    {
        // With no threshold or a degenerate range, the arc is removed.
        if (double.IsNaN(RedFrom) || Maximum - Minimum < 1e-9) { RedZone.Data = null; return; }
        // For example, Min 0, Max 100 and RedFrom 80 give fStart 0.8, so the arc runs from 81° to
        // 135°.
        var fStart = Math.Clamp((RedFrom - Minimum) / (Maximum - Minimum), 0, 1);
        var (x0, y0) = Polar(AngleAt(fStart), 40);
        var (x1, y1) = Polar(AngleAt(1), 40);
        var fig = new PathFigure { StartPoint = new Point(x0, y0) };
        fig.Segments.Add(new ArcSegment(new Point(x1, y1),
            new Size(40, 40), 0,
            isLargeArc: (1 - fStart) * Sweep > 180, SweepDirection.Clockwise, true));
        RedZone.Data = new PathGeometry(new[] { fig });
    }
}
