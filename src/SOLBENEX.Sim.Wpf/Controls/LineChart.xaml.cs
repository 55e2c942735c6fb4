/*
 * A line chart drawn by hand onto the Plot canvas and the Legend panel. It is rebuilt from scratch
 * whenever the model or the size changes. Redraw clears both panels, finds the data range, and
 * maps values to pixels through the local X and Y functions. It then adds the axes, grid and tick
 * labels, then the dashed reference lines, and finally one polyline and one legend entry per
 * series.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>Plain line chart: several series on a shared time axis, horizontal reference lines and axis ticks, with no outside chart library.</summary>
public partial class LineChart : UserControl
{
    /// <summary>
    /// Freezing makes these static brushes immutable, so every chart instance can share them.
    /// </summary>
    private static readonly Brush Axis = Frozen(Color.FromRgb(0x2B, 0x3A, 0x55));
    private static readonly Brush Grid = Frozen(Color.FromRgb(0x18, 0x24, 0x3A));
    private static readonly Brush Text = Frozen(Color.FromRgb(0x7D, 0x93, 0xB8));

    /// <summary>Set by the view model; the chart redraws when the model changes.</summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(ChartModel), typeof(LineChart),
            new PropertyMetadata(null, OnModelChanged));
    public ChartModel? Model
    {
        get => (ChartModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>
    /// Pad is the top margin, XPad the left strip for the y tick labels, and XLabel the bottom
    /// strip for the x labels.
    /// </summary>
    private const double Pad = 8, XPad = 48, XLabel = 22;

    public LineChart() => InitializeComponent();

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((LineChart)d).Redraw();

    /// <summary>
    /// The pixel mapping depends on ActualWidth and ActualHeight, so any resize needs a full
    /// redraw.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        Plot.Children.Clear();
        Legend.Children.Clear();
        var m = Model;
        var w = Plot.ActualWidth;
        var h = Plot.ActualHeight;
        // With no model or a tiny canvas, the chart is left empty after clearing, and the title is
        // not updated.
        if (m is null || w < 40 || h < 30) return;
        TitleText.Text = m.Title;

        // A 10 px margin is reserved on the right, and Math.Max keeps both sizes at least 1.
        var plotW = Math.Max(1, w - XPad - 10);
        var plotH = Math.Max(1, h - Pad - XLabel);

        // Data range
        var xMin = double.MaxValue;
        var xMax = double.MinValue;
        // An explicit YMin or YMax stays fixed. Otherwise the sentinel start values are replaced
        // by the first point.
        var yMin = m.YMin ?? double.MaxValue;
        var yMax = m.YMax ?? double.MinValue;
        foreach (var s in m.Series)
            for (var i = 0; i < s.X.Count && i < s.Y.Count; i++)
            {
                xMin = Math.Min(xMin, s.X[i]);
                xMax = Math.Max(xMax, s.X[i]);
                if (m.YMin is null) yMin = Math.Min(yMin, s.Y[i]);
                if (m.YMax is null) yMax = Math.Max(yMax, s.Y[i]);
            }
        // Reference lines are included in the automatic range so that they stay on screen.
        foreach (var r in m.RefLines)
        {
            if (m.YMin is null) yMin = Math.Min(yMin, r.Y);
            if (m.YMax is null) yMax = Math.Max(yMax, r.Y);
        }
        // With no points, the untouched sentinels leave min above max, and the range falls back to
        // 0 to 1.
        if (xMin > xMax) { xMin = 0; xMax = 1; }
        if (yMin > yMax) { yMin = 0; yMax = 1; }
        // A flat series is widened, for example all 5s become a range of 4 to 6.
        if (Math.Abs(yMax - yMin) < 1e-9) { yMax += 1; yMin -= 1; }
        // Eight percent headroom is added on each side, even when the limits are given; for
        // example, 0 to 100 becomes -8 to 108.
        var yPad = (yMax - yMin) * 0.08;
        yMin -= yPad;
        yMax += yPad;

        // X maps xMin to XPad and xMax to the right edge. Y is inverted, so yMax lands at Pad and
        // yMin at the bottom of the plot.
        double X(double vx) => XPad + (xMax > xMin ? (vx - xMin) / (xMax - xMin) : 0) * plotW;
        double Y(double vy) => Pad + (1 - (yMax > yMin ? (vy - yMin) / (yMax - yMin) : 0)) * plotH;

        // Axes and ticks
        AddLine(XPad, Pad, XPad, Pad + plotH, Axis, 1);                 // y axis
        AddLine(XPad, Pad + plotH, XPad + plotW, Pad + plotH, Axis, 1); // x axis
        // Five grid lines at quarter steps cover the padded range, including both ends.
        for (var i = 0; i <= 4; i++)
        {
            var vy = yMin + (yMax - yMin) * i / 4.0;
            var py = Y(vy);
            AddLine(XPad, py, XPad + plotW, py, Grid, 1);
            // The decimals are chosen from the padded span; for example, a span of 2 gives "0.00".
            // The invariant culture keeps a dot as the decimal separator.
            AddText(vy.ToString(ChooseFormat(yMax - yMin), CultureInfo.InvariantCulture),
                2, py - 8, XPad - 4, TextAlignment.Right);
        }
        // The x axis is labelled only at its two ends.
        AddText(xMin.ToString("0.#", CultureInfo.InvariantCulture),
            XPad - 8, Pad + plotH + 4, 40, TextAlignment.Left);
        AddText(xMax.ToString("0.#", CultureInfo.InvariantCulture),
            XPad + plotW - 36, Pad + plotH + 4, 40, TextAlignment.Right);
        if (!string.IsNullOrEmpty(m.YLabel))
            AddText(m.YLabel, XPad, 6, plotW, TextAlignment.Right);

        // Reference lines
        foreach (var r in m.RefLines)
        {
            var py = Y(r.Y);
            var ln = new Shapes.Line
            {
                X1 = XPad, Y1 = py, X2 = XPad + plotW, Y2 = py,
                StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 },
                Stroke = new SolidColorBrush(r.Color),
            };
            Plot.Children.Add(ln);
            // The label sits just above the line, in the line's colour.
            if (r.Label is { } lab)
                AddText(lab, XPad + 4, py - 14, plotW - 8, TextAlignment.Left, new SolidColorBrush(r.Color));
        }

        // Series
        foreach (var s in m.Series)
        {
            var pts = new PointCollection();
            // Points are taken only up to the shorter of the X and Y lists.
            for (var i = 0; i < s.X.Count && i < s.Y.Count; i++)
                pts.Add(new Point(X(s.X[i]), Y(s.Y[i])));
            // A series with fewer than two points draws no line but still gets a legend entry.
            if (pts.Count >= 2)
            {
                var pl = new Shapes.Polyline
                {
                    Points = pts, Stroke = new SolidColorBrush(s.Color),
                    StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round,
                };
                // WPF dash lengths are multiples of the stroke thickness, so at 1.8 this gives 9
                // px dashes and 5.4 px gaps.
                if (s.Dashed) pl.StrokeDashArray = new DoubleCollection { 5, 3 };
                Plot.Children.Add(pl);
            }
            AddLegend(s.Name, s.Color, s.Dashed);
        }
    }

    /// <summary>Number format to suit the tick spacing.</summary>
    private static string ChooseFormat(double span)
        => span >= 100 ? "0" : span >= 5 ? "0.0" : span >= 0.5 ? "0.00" : "0.000";

    private void AddLine(double x1, double y1, double x2, double y2, Brush b, double th)
        => Plot.Children.Add(new Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = th });

    private void AddText(string s, double x, double y, double w, TextAlignment align,
                         Brush? brush = null)
    {
        var t = new TextBlock
        {
            Text = s, Foreground = brush ?? Text, FontSize = 10,
            Width = w, TextAlignment = align,
        };
        Canvas.SetLeft(t, x);
        Canvas.SetTop(t, y);
        Plot.Children.Add(t);
    }

    /// <summary>
    /// Each legend entry is a short coloured line followed by the series name. Right margins
    /// separate the entries in the panel.
    /// </summary>
    private void AddLegend(string name, Color c, bool dashed)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
        var swatch = new Shapes.Line
        {
            Width = 14, Height = 3, VerticalAlignment = VerticalAlignment.Center,
            X2 = 14, Y1 = 1.5, Y2 = 1.5, StrokeThickness = 3,
            Margin = new Thickness(0, 0, 4, 0),
            Stroke = new SolidColorBrush(c),
        };
        // At thickness 3, this gives 4.5 px dashes and 3 px gaps, shorter than the plotted pattern
        // so it fits in 14 px.
        if (dashed) swatch.StrokeDashArray = new DoubleCollection { 1.5, 1 };
        sp.Children.Add(swatch);
        sp.Children.Add(new TextBlock { Text = name, Foreground = Text, FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center });
        Legend.Children.Add(sp);
    }

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}
