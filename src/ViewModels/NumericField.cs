using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelbeTia.ViewModels;

/// <summary>
/// A typed number behind a text box: shows the value with <c>decimals</c> places, commits typed
/// text (invariant culture, clamped to [min, max]) and steps it by <c>defaultValue</c>, the step
/// size every caller passes.
/// </summary>
public partial class NumericField : ObservableObject
{
    private readonly Func<double> _get;
    private readonly Action<double> _set;
    private readonly double _step;
    private readonly int _decimals;
    private readonly double _min;
    private readonly double _max;

    [ObservableProperty] private string _text = "";

    public NumericField(Func<double> get, Action<double> set, double defaultValue, int decimals, double min, double max)
    {
        _get = get;
        _set = set;
        _step = defaultValue;
        _decimals = decimals;
        _min = min;
        _max = max;
        Refresh();
    }

    /// <summary>Shows the current value again, e.g. after it changed elsewhere.</summary>
    public void Refresh() => Text = _get().ToString("F" + _decimals, CultureInfo.InvariantCulture);

    [RelayCommand]
    private void Commit(string? text)
    {
        // Text that does not parse leaves the value alone and shows it again.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            Apply(v);
        else
            Refresh();
    }

    [RelayCommand]
    private void Increment() => Apply(_get() + _step);

    [RelayCommand]
    private void Decrement() => Apply(_get() - _step);

    private void Apply(double v)
    {
        _set(Math.Clamp(v, _min, _max));
        Refresh();
    }
}
