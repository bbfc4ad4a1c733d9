using System.Text.Json.Serialization;
using BoucleEnScene.Core.Audio;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Engine;

namespace BoucleEnScene.Core.Model;

/// <summary>Clamping that keeps the current value when the new one is not a number.</summary>
internal static class Bounds
{
    public static float Clamp(float value, float min, float max, float current)
        => float.IsNaN(value) ? current : Math.Clamp(value, min, max);

    public static double Clamp(double value, double min, double max, double current)
        => double.IsNaN(value) ? current : Math.Clamp(value, min, max);
}

/// <summary>A track: its mixer and MIDI parameters, and one loop per scene.</summary>
public sealed class Track
{
    private string _name = "Piste";

    /// <summary>The track's identity, kept when it is renamed or moved.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>What kind of track this is.</summary>
    public TrackKind Kind { get; set; }

    /// <summary>
    /// A null name is stored as an empty string, so readers never receive null.
    /// </summary>
    public string Name { get => _name; set => _name = value ?? ""; }

    /// <summary>The colour of the track, as a palette index clamped to 0..127.</summary>
    public int Color { get => _color; set => _color = Math.Clamp(value, 0, 127); }

    /// <summary>Gives the track another colour.</summary>
    public void Recolor(int color) => Color = color;

    private int _color = 21;

    /// <summary>Track volume (linear gain, 0..1).</summary>
    private float _volume = 0.8f;
    /// <summary>
    /// NaN keeps the former volume instead of becoming a clamp bound.
    /// </summary>
    public float Volume { get => _volume; set => _volume = Bounds.Clamp(value, 0f, 1f, _volume); }

    private float _pan;
    public float Pan { get => _pan; set => _pan = Bounds.Clamp(value, -1f, 1f, _pan); }

    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public bool Armed { get; set; }

    public InstrumentKind Instrument { get; set; }

    /// <summary>The output port's name, `null` for any port.</summary>
    public string? OutputPort { get; set; }

    /// <summary>MIDI channel of the output, 0..15.</summary>
    private int _channel;
    public int Channel { get => _channel; set => _channel = Math.Clamp(value, 0, 15); }

    private int _program;
    public int Program { get => _program; set => _program = Math.Clamp(value, 0, 127); }
    private int _bank;
    public int Bank { get => _bank; set => _bank = Math.Clamp(value, 0, 16383); }
    public bool Drums { get; set; }

    /// <summary>Does the track play on the drum channel (channel 10, index 9)?</summary>
    [JsonIgnore]
    public bool PlaysDrums => Instrument == InstrumentKind.Internal ? Drums : Channel == 9;

    /// <summary>The input port's name (`null` = any port).</summary>
    public string? InputPort { get; set; }

    /// <summary>The input channel (`null` = every channel, otherwise 0..15).</summary>
    private int? _inputChannel;
    /// <summary>
    /// Null means every channel and is kept; only a set value is clamped to 0..15.
    /// </summary>
    public int? InputChannel { get => _inputChannel; set => _inputChannel = value.HasValue ? Math.Clamp(value.Value, 0, 15) : null; }

    /// <summary>Whether the track restricts its input to a port or a channel of its own.</summary>
    [JsonIgnore]
    public bool HasOwnInput => InputPort != null || _inputChannel != null;

    /// <summary>Does the track respond to this port and channel? Unset values listen to all.</summary>
    public bool ListensTo(string port, int channel)
        => (InputPort is null || InputPort == port) && (_inputChannel is not { } mine || mine == channel);

    /// <summary>One loop per scene of the project (slot index = scene index). Replaced wholly rather than modified in place, so a reader on another thread sees either the former array or the new one.</summary>
    private Loop?[] _slots = [];
    public Loop?[] Slots { get => Volatile.Read(ref _slots); set => Volatile.Write(ref _slots, value ?? []); }

    /// <summary>The playback state of the track.</summary>
    [JsonIgnore]
    public TrackRuntime Runtime { get; } = new();

    /// <summary>The channel that actually goes out to the instrument.</summary>
    [JsonIgnore]
    public int EffectiveChannel => Instrument != InstrumentKind.Internal ? Channel : Drums ? 9 : 0;

    /// <summary>The loop associated with the track in the given scene.</summary>
    public Loop? GetLoop(int slot)
    {
        var slots = Slots;
        // The unsigned cast turns a negative slot into a very large one, so a single comparison
        // rejects both -1 and a slot past the end, and null comes back.
        return (uint)slot < (uint)slots.Length ? slots[slot] : null;
    }

    /// <summary>Replaces, or clears, the loop of the given scene.</summary>
    public void SetLoop(int slot, Loop? loop)
    {
        // The array is cloned and then published whole, so a reader holding the former array never
        // sees one slot change under it.
        var slots = (Loop?[])Slots.Clone();
        if (slot >= slots.Length)
        {
            // Setting slot 5 on a track with 2 slots grows the array to 6, and slots 2..4 stay
            // null.
            Array.Resize(ref slots, slot + 1);
        }

        slots[slot] = loop;
        Slots = slots;
    }

    /// <summary>Makes sure the track has at least that many slots.</summary>
    public void EnsureSlots(int count)
    {
        // Growing only: a count at or below the current length leaves the slots as they are.
        if (Slots.Length >= count)
        {
            return;
        }

        // Array.Resize allocates a new array, so the one already published stays untouched until
        // the Volatile write.
        var slots = Slots;
        Array.Resize(ref slots, count);
        Slots = slots;
    }
}
