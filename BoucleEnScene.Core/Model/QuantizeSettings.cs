namespace BoucleEnScene.Core.Model;

/// <summary>How a recording is snapped to the grid.</summary>
public sealed class QuantizeSettings
{
    /// <summary>The grid step in ticks, from one tick up to a whole 4/4 bar.</summary>
    public int Grid
    {
        get => _grid;
        // A zero or negative grid would break snapping, hence the lower bound of 1.
        set => _grid = Math.Clamp(value, 1, Timing.TicksPerBar);
    }

    public double Strength
    {
        get => _strength;
        // Out-of-range input is left to Bounds.Clamp, which is given the current value as its
        // fallback.
        set => _strength = Bounds.Clamp(value, 0d, 1d, _strength);
    }

    public double Swing
    {
        get => _swing;
        set => _swing = Bounds.Clamp(value, 0d, 1d, _swing);
    }

    public bool QuantizeEnds { get; set; }

    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    public QuantizeSettings Clone() => (QuantizeSettings)MemberwiseClone();

    private int _grid = 24;
    private double _strength = 1d;
    private double _swing;
}
