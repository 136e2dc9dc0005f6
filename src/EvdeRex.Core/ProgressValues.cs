/*
 * Maps raw progress percentages onto a 0–100 bar: non-finite or negative updates become -1, which
 * ForUpdate shows as an indeterminate bar, while Clamp uses the fallback (or 0) for non-finite
 * input.
 */
namespace EvdeRex.Core;

public static class ProgressValues
{
    public readonly record struct BarState(double? Percent, bool Indeterminate);

    public static double NormalizeUpdate(double percent) => !double.IsFinite(percent) || percent < 0
        ? -1
        : Math.Min(percent, 100);

    public static BarState ForUpdate(double percent)
    {
        var normalized = NormalizeUpdate(percent);
        return normalized < 0 ? new(null, true) : new(normalized, false);
    }

    public static double Clamp(double percent, double fallback = 0)
    {
        if (!double.IsFinite(percent))
            percent = double.IsFinite(fallback) ? fallback : 0;
        if (percent < 0)
            return 0;
        return Math.Min(percent, 100);
    }
}
