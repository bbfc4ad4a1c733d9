namespace BoucleEnScene.Core.Model;

/// <summary>
/// A continuous controller (or a pedal): what <see cref="MidiLoop.Controls"/> carries and
/// <c>LiveEngine</c> plays back.
/// </summary>
public readonly record struct MidiControl(int Tick, int Number, int Value)
{
    /// <summary>
    /// Sustain is also the MIDI halfway value: 64 and above count as pressed.
    /// </summary>
    public bool IsDown => Value >= Sustain;

    public const int Sustain = 64, Modulation = 1, Volume = 7, Pan = 10;
    /// <summary>
    /// 128 sits just past the 0–127 controller numbers, so pitch bend can share the Number field
    /// without clashing.
    /// </summary>
    public const int PitchBend = 128;
    public const int BendCenter = 8192, MaxBend = 16383;

    /// <summary>
    /// Only the extremes 0 and 127 are written, never a half-pedal value.
    /// </summary>
    public static MidiControl Pedal(int tick, bool down) => new(tick, Sustain, down ? 127 : 0);

    /// <summary>The value the controller rests at. Not "off": 64 would switch the damper pedal on.</summary>
    public static int RestValue(int number) => number == PitchBend ? BendCenter : 0;

    /// <summary>The controller's highest value.</summary>
    public static int MaxValue(int number) => number == PitchBend ? MaxBend : 127;

    /// <summary>Does this take carry <c>number</c>?</summary>
    public static bool Has(MidiControl[] controls, int number)
    {
        // Linear scan; an empty array returns false.
        foreach (var c in controls)
            if (c.Number == number) return true;
        return false;
    }
}

/// <summary>
/// One note inside a clip, positioned independently from its siblings.
///
/// <c>OriginalStart/OriginalLength</c> remember the note as performed: quantising moves a note, and a
/// "Revert quantization" would otherwise have nowhere to go back to.
/// </summary>
public readonly record struct MidiNote(int Start, int Length, int Pitch, int Velocity, int OriginalStart, int OriginalLength)
{
    /// <summary>
    /// Length is at least one tick, so a note on and off at the same tick still has an End after
    /// its Start.
    /// </summary>
    public static MidiNote Create(int start, int length, int pitch, int velocity)
        => new(start, Math.Max(1, length), pitch, velocity, start, Math.Max(1, length));

    public int End => Start + Length;

    /// <summary>
    /// Moving a note also resets its originals, so the new position becomes what Unquantized
    /// returns to.
    /// </summary>
    public MidiNote WithPosition(int start, int length)
        => this with { Start = start, Length = Math.Max(1, length), OriginalStart = start, OriginalLength = Math.Max(1, length) };

    /// <summary>
    /// Restores the performed timing but keeps the current pitch and velocity.
    /// </summary>
    public MidiNote Unquantized() => this with { Start = OriginalStart, Length = OriginalLength };
}
