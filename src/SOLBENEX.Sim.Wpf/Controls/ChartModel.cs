using System.Windows.Media;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>A horizontal reference line (a limit or peak marker).</summary>
public sealed record ChartRefLine(double Y, Color Color, string? Label = null);

/// <summary>Chart input: the values the view model builds from the state it shows.</summary>
public sealed class ChartModel
{
    public string Title { get; init; } = "";
    public string XLabel { get; init; } = "";
    public string YLabel { get; init; } = "";
    /// <summary>Taken from the data when null.</summary>
    public double? YMin { get; init; }
    /// <summary>
    /// Also taken from the data when null. A fixed bound still gets the chart's 8% padding.
    /// </summary>
    public double? YMax { get; init; }
    /// <summary>
    /// Empty by default, so the chart draws an empty frame rather than failing on null.
    /// </summary>
    public IReadOnlyList<ChartSeries> Series { get; init; } = Array.Empty<ChartSeries>();
    public IReadOnlyList<ChartRefLine> RefLines { get; init; } = Array.Empty<ChartRefLine>();
}
