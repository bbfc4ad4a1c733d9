namespace BoucleEnScene.Core.Model;

/// <summary>
/// All musical positions are integer ticks. <see cref="Ppq"/> matches standard MIDI files, so a
/// recording can later be written out without conversion and 32nd-note triplets land exactly.
/// The mixer advances one tick whenever <see cref="SamplesPerTick"/> samples have been rendered;
/// that fraction is carried across buffers, which keeps the relation <c>BPM = 60*sampleRate/(ppq*samplesPerTick)</c>
/// exact no matter where a buffer boundary falls.
///
/// The bar <i>length</i> comes from the project's <see cref="TimeSignature"/>; <see cref="TicksPerBar"/>
/// is the 4/4 default.
/// </summary>
public static class Timing
{
    public const int Ppq = 96;
    /// <summary>
    /// Four quarter notes of Ppq 96 each make a 4/4 bar.
    /// </summary>
    public const int TicksPerBar = 384;
    /// <summary>24 clock pulses per quarter note.</summary>
    public const int TicksPerClockPulse = 4;

    public const double MinBpm = 20;
    public const double MaxBpm = 300;
    public const double DefaultBpm = 120;

    /// <summary>
    /// Normalises a tempo for storage: 20–300 BPM (the slider's range), two decimals, and NaN falls back to the
    /// default. Two decimals because the tempo tap computes a fractional BPM from its tap spacing, and <c>120.65</c>
    /// is a tempo worth keeping; what it is not keeping is the fifteen-digit tail.
    /// </summary>
    public static double ClampBpm(double bpm)
        => double.IsNaN(bpm) ? DefaultBpm : Math.Clamp(Math.Round(bpm, 2), MinBpm, MaxBpm);

    public static double SamplesPerTick(int sampleRate, double bpm)
        => sampleRate * 60.0 / (bpm * Ppq);

    /// <summary>
    /// The playhead readout: the bar number — taken from <paramref name="barIndex"/>, one-based when it is
    /// zero or more and shown as is when negative — then the beat and the sixteenth, from the offset into
    /// that bar.
    /// </summary>
    public static string FormatPosition(double ticks, long barStart, long barIndex, TimeSignature signature)
    {
        // Ticks before barStart read as the start of the bar rather than a negative offset.
        var offset = Math.Max(0, (long)ticks - barStart);
        var beats = offset / signature.TicksPerBeat + 1;
        // 24 ticks is a sixteenth at Ppq 96. Example: with 96-tick beats, offset 120 reads beat 2,
        // sixteenth 2.
        var sixteenths = offset % signature.TicksPerBeat / 24 + 1;
        return $"{(barIndex >= 0 ? barIndex + 1 : barIndex)}.{beats}.{sixteenths}";
    }
}
