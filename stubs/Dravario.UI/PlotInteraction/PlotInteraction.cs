// Stand-in for the maker's Dravario.UI library (PlotInteraction): overlays and pan/zoom limits of TwoDPlot.
using Dravario.UI.Utils;

namespace Dravario.UI.PlotInteraction;

public interface IPlotOverlay
{
    string Name { get; }
    /// <summary>Raised whenever the overlay moves, by a drag or by code.</summary>
    event Action<IPlotOverlay>? Changed;
    /// <summary>Raised when the user releases a drag.</summary>
    event Action<IPlotOverlay>? Committed;
}

/// <summary>A vertical band between two draggable X positions.</summary>
public class XRoiOverlay : IPlotOverlay
{
    public XRoiOverlay(string name, double x0, double x1)
    {
        Name = name;
        X0 = new Handle(this, x0);
        X1 = new Handle(this, x1);
    }

    public string Name { get; }
    public Handle X0 { get; }
    public Handle X1 { get; }
    public Color EdgeColor { get; set; } = new(0xFFFFFFFF);
    public Color FillColor { get; set; } = new(0x33FFFFFF);

    public event Action<IPlotOverlay>? Changed;
    public event Action<IPlotOverlay>? Committed;

    /// <summary>Moves both edges, raising Changed once.</summary>
    internal void Move(double x0, double x1)
    {
        X0.SetSilently(x0);
        X1.SetSilently(x1);
        Changed?.Invoke(this);
    }

    internal void Commit() => Committed?.Invoke(this);

    public class Handle
    {
        private readonly XRoiOverlay _owner;
        private double _x;

        internal Handle(XRoiOverlay owner, double x)
        {
            _owner = owner;
            _x = x;
        }

        public double X
        {
            get => _x;
            set
            {
                if (_x == value) return;
                _x = value;
                _owner.Changed?.Invoke(_owner);
            }
        }

        public Color Color { get; set; } = new(0xFFFFFFFF);

        internal void SetSilently(double x) => _x = x;
    }
}

/// <summary>Where panning and zooming may take an axis: within [Min, Max], no narrower than MinSpan.</summary>
public sealed record PanZoomConstraints
{
    public PanZoomConstraints() : this(double.NegativeInfinity, double.PositiveInfinity, 0) { }

    public PanZoomConstraints(double min, double max, double minSpan)
    {
        Min = min;
        Max = max;
        MinSpan = minSpan;
    }

    public double Min { get; }
    public double Max { get; }
    public double MinSpan { get; }
}
