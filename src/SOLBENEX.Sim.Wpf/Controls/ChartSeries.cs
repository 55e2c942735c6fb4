namespace SOLBENEX.Sim.Wpf.Controls;

using System.Collections.Generic;
using System.Windows.Media;

/// <summary>
/// One line in a trend chart: an (x,y) series drawn in <see cref="Color"/>. The
/// x values are the shared time axis of the whole chart.
/// </summary>
public sealed class ChartSeries
{
    public string Name { get; init; } = "";
    public Color Color { get; init; } = Colors.White;
    /// <summary>
    /// Paired with Y by index; points beyond the shorter list are ignored.
    /// </summary>
    public IReadOnlyList<double> X { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> Y { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Dashed applies to both the plotted line and its legend swatch.
    /// </summary>
    public bool Dashed { get; init; }
}
