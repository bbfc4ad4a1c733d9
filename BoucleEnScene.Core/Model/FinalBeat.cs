using System.Text.Json.Serialization;

namespace BoucleEnScene.Core.Model;

/// <summary>
/// A MIDI loop's own ending, the "Temps Final": notes and controls played once when the loop
/// stops at the end of a pass, counted in ticks from that moment.
///
/// Never changed in place: an edit builds a new one, so an undo step can keep the former one.
/// </summary>
public sealed class FinalBeat
{
    private readonly MidiNote[] _notes = [];
    private readonly MidiControl[] _controls = [];

    /// <summary>Sorted by start, then pitch, as <see cref="MidiLoop.LowerBound(MidiNote[], int)"/> needs.</summary>
    public MidiNote[] Notes { get => _notes; init => _notes = MidiLoop.Sorted(value); }

    /// <summary>Sorted by tick.</summary>
    public MidiControl[] Controls { get => _controls; init => _controls = MidiLoop.Sorted(value); }

    /// <summary>
    /// Ticks until its last note has ended and its last control is reached. A control at the
    /// very end marks where the ending stops, which releases its pedal and curves.
    /// </summary>
    [JsonIgnore]
    public int Length
    {
        get
        {
            int length = 0;
            foreach (var note in _notes) length = Math.Max(length, note.End);
            foreach (var control in _controls) length = Math.Max(length, control.Tick);
            return length;
        }
    }
}
