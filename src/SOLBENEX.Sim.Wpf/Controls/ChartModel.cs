using System.Windows.Media;

namespace SOLBENEX.Sim.Wpf.Controls;

/// <summary>수평 기준선 (한도·정점 마커).</summary>
public sealed record ChartRefLine(double Y, Color Color, string? Label = null);

/// <summary>차트 입력 — ViewModel이 시각화 상태에서 만든 값.</summary>
public sealed class ChartModel
{
    public string Title { get; init; } = "";
    public string XLabel { get; init; } = "";
    public string YLabel { get; init; } = "";
    /// <summary>null이면 데이터로 자동.</summary>
    public double? YMin { get; init; }
    public double? YMax { get; init; }
    public IReadOnlyList<ChartSeries> Series { get; init; } = Array.Empty<ChartSeries>();
    public IReadOnlyList<ChartRefLine> RefLines { get; init; } = Array.Empty<ChartRefLine>();
}
