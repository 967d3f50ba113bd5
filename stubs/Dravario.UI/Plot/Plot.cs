// Stand-in for the maker's Dravario.UI library (Plot): the data model TwoDPlot draws.
using Dravario.UI.Utils;

namespace Dravario.UI.Plot;

public readonly record struct Point(double X, double Y);

public enum PlotItemStyle
{
    Line
}

/// <summary>One curve: points joined in order.</summary>
public class PlotItem
{
    public IList<Point> Points { get; set; } = new List<Point>();
    public Color Color { get; set; } = new(0xFFFFFFFF);
    public double StrokeWidth { get; set; } = 1;
    public PlotItemStyle Style { get; set; } = PlotItemStyle.Line;
}

/// <summary>A visible axis span; <c>YLog</c> draws the (Y) axis logarithmically; <c>MinSpan</c> bounds zooming in.</summary>
public sealed record PlotViewRange
{
    public PlotViewRange(double min, double max, bool yLog, double minSpan)
    {
        Min = min;
        Max = max;
        YLog = yLog;
        MinSpan = minSpan;
    }

    public double Min { get; }
    public double Max { get; }
    public bool YLog { get; }
    public double MinSpan { get; }
}
