namespace BoucleEnScene.Core.Model;

/// <summary>The time signature of a loop, a scene, or the whole song — numerator over denominator.</summary>
/// <remarks>
/// The denominator is the beat's unit (4 for 3/4, 8 for 7/8…). The length itself is still measured in
/// resolution ticks, 96 per quarter note at the sequencer's resolution. The engine, the MIDI files and the
/// display grid therefore keep sharing one clock. Values are clamped rather than checked, so a value that is
/// out of range in a file edited by hand cannot turn a layout into zero lines or an overflow.
/// </remarks>
public readonly record struct TimeSignature
{
    /// <summary>The usual signature, the one every loop has unless another has been chosen.</summary>
    public static readonly TimeSignature Common = new(4, 4);

    /// <summary>The signatures offered when none has been entered.</summary>
    public static readonly TimeSignature[] Usual =
    [
        new(2, 4), new(3, 4), new(4, 4), new(5, 4), new(6, 4), new(7, 4),
        new(3, 8), new(5, 8), new(6, 8), new(7, 8), new(9, 8), new(11, 8),
        new(12, 8), new(15, 16)
    ];

    [System.Text.Json.Serialization.JsonConstructor]
    public TimeSignature(int numerator, int denominator)
    {
        // A numerator outside 1..32 is pulled to the nearer end, so 0 becomes 1 and 40 becomes 32;
        // TicksPerBar then stays between 12 and 12288.
        Numerator = Math.Clamp(numerator, 1, 32);
        // Any denominator that is not a power of two up to 32 falls back to 4, which keeps 384 /
        // Denominator a whole number: 12 ticks for a beat at 32, 384 at 1.
        Denominator = denominator is 1 or 2 or 4 or 8 or 16 or 32 ? denominator : 4;
    }

    /// <summary>The beats per bar.</summary>
    public int Numerator { get; }

    /// <summary>The unit of one beat: 4 means one beat is a crotchet, 8 means one beat is a quaver.</summary>
    public int Denominator { get; }

    /// <summary>Resolution ticks in one beat (96 in 4/4 at the sequencer's resolution).</summary>
    public int TicksPerBeat => 384 / Denominator;

    /// <summary>Resolution ticks in one bar.</summary>
    public int TicksPerBar => Numerator * TicksPerBeat;

    /// <summary>How many beats a rhythmic group contains: 3 in a compound signature (6/8, 9/8…), the whole bar otherwise.</summary>
    public int BeatGroup => Denominator >= 8 && Numerator % 3 == 0 && Numerator > 3 ? 3 : Numerator;

    public override string ToString() => $"{Numerator}/{Denominator}";

    public static bool TryParse(string? text, out TimeSignature signature)
    {
        // The out value is Common whenever false is returned, so a caller can use it without
        // checking.
        signature = Common;
        // Each part is trimmed, so " 7 / 8 " reads as 7/8; "7/8/4" gives three parts and is
        // refused.
        var parts = text?.Split('/', StringSplitOptions.TrimEntries);
        if (parts is null || parts.Length != 2
                         || !int.TryParse(parts[0], out var numerator)
                         || !int.TryParse(parts[1], out var denominator))
        {
            return false;
        }

        // Parsing refuses what the constructor would silently clamp, so "40/4" fails here instead
        // of becoming 32/4.
        if (numerator is < 1 or > 32
            || denominator is not (1 or 2 or 4 or 8 or 16 or 32))
        {
            return false;
        }

        signature = new TimeSignature(numerator, denominator);
        return true;
    }
}
