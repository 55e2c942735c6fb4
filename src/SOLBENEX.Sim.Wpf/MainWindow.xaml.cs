/*
 * Relays the operator panel's input to a single UnitViewModel that is also the window's
 * DataContext, so every binding and every command see the same unit. Each handler reads what the
 * control carries: a breaker id and wanted position, a control id and value, a Button Tag, or the
 * setpoint key and text. It then calls the matching view-model method. A DC source change rebuilds
 * the unit from a changed copy of its configuration.
 */
namespace SOLBENEX.Sim.Wpf;

using System.Windows;
using System.Windows.Controls;
using SOLBENEX.Sim.Core.Configuration;
using SOLBENEX.Sim.Wpf.Controls;

/// <summary>
/// The operator panel: every control is bound to one <see cref="UnitViewModel"/>, and each
/// operator action is handed to the matching view-model command.
/// </summary>
public partial class MainWindow : Window
{
    private readonly UnitViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        DcSourceBox.ItemsSource = Enum.GetValues<DcSource>();
        DcSourceBox.SelectedItem = _vm.Config.DcSource.Source;
        // Subscribed only after SelectedItem is set, so the initial selection does not trigger a
        // rebuild.
        DcSourceBox.SelectionChanged += OnDcSourceChanged;
    }

    private void OnBreakerToggled(object? sender, ToggledEventArgs e) => _vm.Breaker(e.BreakerId, e.DesiredClosed);

    /// <summary>
    /// Ancillary and mode changes play a click before being forwarded; breaker toggles do not.
    /// </summary>
    private void OnAncillaryChanged(object? sender, SelectorChangedEventArgs e)
    {
        _vm.Sound.Click();
        _vm.Ancillary(e.ControlId, e.Value);
    }

    private void OnModeChanged(object? sender, SelectorChangedEventArgs e)
    {
        _vm.Sound.Click();
        _vm.Mode(e.ControlId, e.Value);
    }

    private void OnSendSetpoint(object sender, RoutedEventArgs e)
    {
        // Text that does not parse as a double, under the current culture, is dropped with no
        // message.
        if (double.TryParse(SetpointValue.Text, out var value))
            _vm.Setpoint((string)((ComboBoxItem)SetpointKey.SelectedItem).Content, value);
    }

    private void OnArmAutoSync(object sender, RoutedEventArgs e) => _vm.ArmAutoSync(true);

    private void OnResetTrip(object sender, RoutedEventArgs e) => _vm.ResetTrip();

    private void OnEmergencyStop(object sender, RoutedEventArgs e) => _vm.EmergencyStop();

    /// <summary>
    /// The Tag must hold the launch mode name as a string; any other type makes the cast throw.
    /// </summary>
    private void OnLaunch(object sender, RoutedEventArgs e) => _vm.LaunchInMode((string)((Button)sender).Tag);

    private void OnGridEvent(object sender, RoutedEventArgs e) => _vm.RunGridEvent((string)((Button)sender).Tag);

    private void OnClearEvents(object sender, RoutedEventArgs e) => _vm.ClearEvents();

    private void OnClearTrends(object sender, RoutedEventArgs e) => _vm.ClearTrends();

    /// <summary>Restarts the engine on a copy of the current configuration with the chosen DC source.</summary>
    private void OnDcSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        var copy = SolbenexUnitConfig.FromJson(_vm.Config.ToJson());
        // The cast holds because ItemsSource is filled only with DcSource values.
        copy.DcSource.Source = (DcSource)DcSourceBox.SelectedItem;
        _vm.Rebuild(copy);
    }
}
