namespace BoucleEnScene.Core.Model;

/// <summary>
/// A scene: a row across the tracks. It carries a colour, a tempo and a time signature.
///
/// <see cref="Bpm"/> and <see cref="TimeSignature"/> are optional. When absent the scene follows the
/// project.
/// </summary>
public sealed class Scene
{
    public string Name
    {
        get => _name;
        // Null becomes an empty name, so Name is never null.
        set => _name = value ?? "";
    }

    /// <summary>
    /// A row's colour, as a <see cref="LoopColors.Choice.Index"/>, clamped to 0–127.
    /// </summary>
    public int Color
    {
        get => _color;
        set => _color = Math.Clamp(value, 0, 127);
    }

    /// <summary>
    /// The tempo this scene launches at, or <c>null</c> to leave the project's tempo alone.
    /// Clamped to the project's <c>20–300</c> BPM bounds on assignment.
    /// </summary>
    public double? Bpm
    {
        get => _bpm;
        // Null passes through to mean "follow the project"; any number, NaN included, is
        // normalised by ClampBpm.
        set => _bpm = value is { } bpm ? Timing.ClampBpm(bpm) : null;
    }

    /// <summary>
    /// Null means the scene uses the project's time signature.
    /// </summary>
    public TimeSignature? TimeSignature { get; set; }

    private string _name = "";
    private int _color = LoopColors.Grey;
    private double? _bpm;
}
