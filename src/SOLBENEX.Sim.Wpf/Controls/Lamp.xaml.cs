/*
 * A status light that repaints on any property change once it is loaded. When On is true, it fills
 * the LED with a gradient made from OnColor and shows the glow. Otherwise it shows a flat OffColor
 * with the glow hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>Status lamp: a radial gradient and a glow when On, otherwise the off colour.</summary>
public partial class Lamp : UserControl
{
    public static readonly DependencyProperty OnProperty =
        DependencyProperty.Register(nameof(On), typeof(bool), typeof(Lamp),
            new PropertyMetadata(false, OnChanged));
    public static readonly DependencyProperty OnColorProperty =
        DependencyProperty.Register(nameof(OnColor), typeof(Color), typeof(Lamp),
            new PropertyMetadata(Color.FromRgb(0x22, 0xC5, 0x5E), OnChanged));
    public static readonly DependencyProperty OffColorProperty =
        DependencyProperty.Register(nameof(OffColor), typeof(Color), typeof(Lamp),
            new PropertyMetadata(Color.FromRgb(0x2B, 0x35, 0x44), OnChanged));
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(Lamp),
            new PropertyMetadata("", OnChanged));

    public bool On { get => (bool)GetValue(OnProperty); set => SetValue(OnProperty, value); }
    public Color OnColor { get => (Color)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }
    public Color OffColor { get => (Color)GetValue(OffColorProperty); set => SetValue(OffColorProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    public Lamp()
    {
        InitializeComponent();
        // Changes made before load are skipped by OnChanged, so this call applies the values
        // already set.
        Loaded += (_, _) => Update();
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var l = (Lamp)d;
        if (l.IsLoaded) l.Update();
    }

    private void Update()
    {
        LabelText.Text = Label;
        if (On)
        {
            var c = OnColor;
            // Radial gradient: a bright centre, a saturated edge
            var grad = new RadialGradientBrush { GradientOrigin = new Point(0.35, 0.35) };
            // The centre colour is each channel moved 55% toward 255; for example, red 0x22 (34)
            // becomes 34 + 221 × 0.55 = 155.55, truncated to 155.
            grad.GradientStops.Add(new GradientStop(Lighten(c, 0.55), 0));
            grad.GradientStops.Add(new GradientStop(c, 1));
            Led.Fill = grad;
            Glow.Fill = new SolidColorBrush(c);
            Glow.Opacity = 0.8;
        }
        else
        {
            Led.Fill = new SolidColorBrush(OffColor);
            // Glow keeps its last fill and is hidden by opacity alone.
            Glow.Opacity = 0;
        }
    }

    /// <summary>
    /// With t between 0 and 1, each result stays within 0 to 255, and the byte cast truncates any
    /// fraction.
    /// </summary>
    private static Color Lighten(Color c, double t) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * t), (byte)(c.G + (255 - c.G) * t), (byte)(c.B + (255 - c.B) * t));
}
