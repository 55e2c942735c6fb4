namespace SOLBENEX.Sim.Wpf;

using System.Windows;

/// <summary>
/// The operator panel's application: holds the shared resources the controls look up and opens
/// the <see cref="MainWindow"/>.
/// </summary>
public partial class App : Application
{
}
