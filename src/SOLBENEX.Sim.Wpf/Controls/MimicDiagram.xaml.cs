/*
 * Redraws the genset synoptic each time the Frame dependency property changes. Render derives
 * three flow conditions from the frame and uses them to colour the line segments and breaker
 * symbols. It then fills the text readouts and the state badge and turns the shaft spinner. A null
 * frame leaves the previous drawing in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SOLBENEX.Sim.Core.Telemetry;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>
/// Synoptic for the genset skid: the lit paths show where power is actually
/// flowing right now, and the shaft spinner turns at a rate that follows the
/// shaft speed.
/// </summary>
public partial class MimicDiagram : UserControl
{
    public static readonly DependencyProperty FrameProperty =
        DependencyProperty.Register(nameof(Frame), typeof(SolbenexFrame), typeof(MimicDiagram),
            new PropertyMetadata(null, OnFrameChanged));

    public SolbenexFrame? Frame
    {
        get => (SolbenexFrame?)GetValue(FrameProperty);
        set => SetValue(FrameProperty, value);
    }

    private static void OnFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MimicDiagram)d).Render((SolbenexFrame?)e.NewValue);

    private double _spin;

    public MimicDiagram()
    {
        InitializeComponent();
    }

    private void Render(SolbenexFrame? f)
    {
        if (f is null) return;

        // Each path lights only when its breaker and its flow agree. DC needs the DC breaker
        // closed and more than 1 W coming in, the grid link needs the AC breaker closed and the
        // state Online, and the shaft lights above 50 rpm.
        bool dcDeliver = f.MainDcClosed && f.PdcInW > 1;
        bool shaftLive = f.ShaftRpm > 50;
        bool gridLink = f.MainAcClosed && f.State == "Online";

        SegDc1.Stroke = dcDeliver ? Amber : Dead;
        SegDc2.Stroke = dcDeliver ? Amber : Dead;
        Shaft1.Stroke = shaftLive ? Cyan : Dead;
        Shaft2.Stroke = shaftLive ? Cyan : Dead;
        Ac1.Stroke = gridLink ? Green : Dead;
        Ac2.Stroke = gridLink ? Green : Dead;

        BrkDc.Fill = f.MainDcClosed ? BrkClosed : BrkOpen;
        BrkAc.Fill = f.MainAcClosed ? BrkClosed : BrkOpen;

        TxtSource.Text = SourceLabel(f);
        TxtDcKw.Text = f.PdcInW > 1 ? $"{f.PdcInW / 1e6:F2} MW" : " - ";
        TxtDrive.Text = shaftLive ? $"{f.ShaftRpm:F0} rpm" : "stopped";
        TxtGear.Text = $"{f.ShaftRpm:F0} -> {f.GenHeadRpm:F0}";
        TxtGen.Text = f.State == "Online"
            ? $"{f.PacW / 1e6:F2} MW"
            : f.FreqHz > 1 ? $"{f.FreqHz:F2} Hz" : " - ";
        // When the unit is not Online, this readout shows NadirHz instead of the live frequency.
        TxtGridHz.Text = $"{(f.State == "Online" ? f.FreqHz : f.NadirHz):F2} Hz";
        TxtGridMw.Text = gridLink ? $"{f.PacW / 1e6:F2} MW" : "isolated";
        TxtShaft.Text = $"{f.ShaftRpm:F0} rpm    {f.InertiaGvas:F3} GVAs";
        TxtState.Text = f.State.ToUpperInvariant() + (f.SynchroLocked ? "   SYNC LOCK" : "");
        StateBadge.Background = f.State switch
        {
            "SpinningUp" => Frozen(180, 138, 30),
            "Synchronising" => Frozen(46, 92, 138),
            "Online" => Frozen(21, 128, 61),
            "Tripped" => Frozen(185, 28, 28),
            _ => Dead
        };

        // The spinner steps in proportion to speed once per frame, not per unit of time: 1500 rpm
        // adds 9 degrees each time a frame arrives, and the modulo keeps the angle below 360.
        _spin = (_spin + f.ShaftRpm * 0.006) % 360;
        SpinnerRot.Angle = _spin;
    }

    private static string SourceLabel(SolbenexFrame f)
    {
        // The sources are checked in priority order, so a frame with both solar and BESS activity
        // is labelled Solar.
        if (f.PsolW > 1 || f.VsolV > 1) return "Solar";
        if (f.VRectLLV > 1) return "Rect AC";
        if (f.BessCharging || f.PbattW > 1) return "BESS";
        return "DC bus";
    }

    // Frozen palette so the brushes are cross-thread usable.
    private static readonly Brush Dead = Frozen(51, 65, 85);
    private static readonly Brush Amber = Frozen(245, 158, 11);
    private static readonly Brush Cyan = Frozen(56, 189, 248);
    private static readonly Brush Green = Frozen(34, 197, 94);
    private static readonly Brush BrkClosed = Frozen(22, 163, 74);
    private static readonly Brush BrkOpen = Frozen(127, 29, 29);

    /// <summary>
    /// A frozen brush cannot be modified, so one instance is shared by every element that uses it.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
