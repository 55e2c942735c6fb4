/*
 * A toggle control that shows one contactor's open or closed state by recolouring a track, sliding
 * a knob to one end and moving a status caption to the other end. A click does not change
 * IsClosed. It raises Toggled with the breaker id and the inverse of the current state, so the
 * display only moves when the owner writes IsClosed back. Changes to IsClosed and Label repaint
 * only after the control has loaded, and the Loaded handler applies any values set before then.
 */
namespace SOLBENEX.Sim.Wpf.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// iOS-style toggle for one SOLBENEX interlock contactor. The knob slides and the track
/// colours to show OPEN (grey) / CLOSED (green). Click to request the opposite state.
/// </summary>
public partial class Breaker : UserControl
{
    public Breaker()
    {
        InitializeComponent();
        // OnChanged ignores property changes made before loading, so this first Update paints
        // whatever IsClosed and Label hold at load time.
        Loaded += (_, _) => Update();
    }

    public static readonly DependencyProperty IsClosedProperty =
        DependencyProperty.Register(nameof(IsClosed), typeof(bool), typeof(Breaker),
            new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// Has no change callback because the id never affects the visuals; it is only read when a
    /// click builds the Toggled arguments.
    /// </summary>
    public static readonly DependencyProperty BreakerIdProperty =
        DependencyProperty.Register(nameof(BreakerId), typeof(string), typeof(Breaker),
            new PropertyMetadata(""));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(Breaker),
            new PropertyMetadata("", OnChanged));

    /// <summary>True = contactor closed.</summary>
    public bool IsClosed { get => (bool)GetValue(IsClosedProperty); set => SetValue(IsClosedProperty, value); }

    /// <summary>Matches SolbenexSimulator's contactor ids.</summary>
    public string BreakerId { get => (string)GetValue(BreakerIdProperty); set => SetValue(BreakerIdProperty, value); }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    /// <summary>Raised when the operator clicks the switch.</summary>
    public event EventHandler<ToggledEventArgs>? Toggled;

    /// <summary>
    /// Frozen brushes cannot be modified, which lets every Breaker instance share these two static
    /// objects.
    /// </summary>
    private static readonly Brush ClosedBrush = Freeze(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush OpenBrush = Freeze(Color.FromRgb(0x47, 0x55, 0x69));

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Skips repainting until the control is loaded; the Loaded handler in the constructor
        // catches up with any values set earlier.
        if (((Breaker)d).IsLoaded) ((Breaker)d).Update();
    }

    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        // Asks for the opposite of the current state but leaves IsClosed untouched, so with no
        // listener, or a listener that refuses, the switch stays where it is.
        Toggled?.Invoke(this, new ToggledEventArgs(BreakerId, !IsClosed));
    }

    /// <summary>
    /// Rewrites every visual part from the current property values each time, so calling it
    /// repeatedly or out of order leaves the same result.
    /// </summary>
    private void Update()
    {
        LabelText.Text = Label;

        if (IsClosed)
        {
            Track.Background = ClosedBrush;
            // Knob and caption always sit at opposite ends: closed puts the knob right with a
            // 3-unit inset and the caption left with a 12-unit margin, and open mirrors both.
            Knob.HorizontalAlignment = HorizontalAlignment.Right;
            Knob.Margin = new Thickness(0, 0, 3, 0);
            StatusText.Text = "CLOSED";
            StatusText.HorizontalAlignment = HorizontalAlignment.Left;
            StatusText.Margin = new Thickness(12, 0, 0, 0);
        }
        else
        {
            Track.Background = OpenBrush;
            Knob.HorizontalAlignment = HorizontalAlignment.Left;
            Knob.Margin = new Thickness(3, 0, 0, 0);
            StatusText.Text = "OPEN";
            StatusText.HorizontalAlignment = HorizontalAlignment.Right;
            StatusText.Margin = new Thickness(0, 0, 12, 0);
        }
    }

    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}

/// <summary>Raised when a Breaker is clicked.</summary>
public sealed class ToggledEventArgs(string breakerId, bool desiredClosed) : EventArgs
{
    public string BreakerId { get; } = breakerId;
    public bool DesiredClosed { get; } = desiredClosed;
}
