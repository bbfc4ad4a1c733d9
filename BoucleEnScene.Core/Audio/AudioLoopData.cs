namespace BoucleEnScene.Core.Audio;

/// <summary>
/// The decoded sound of an audio loop: interleaved stereo samples at the file's own rate, and the copy
/// <see cref="WarpService"/> stretches to the session tempo. A class rather than a record, so that it stays one
/// key while <see cref="Stretched"/> changes.
/// </summary>
public sealed class AudioLoopData
{
    public AudioLoopData(float[] samples, int sampleRate)
    {
        Samples = samples;
        SampleRate = sampleRate;
    }

    /// <summary>Left and right, one frame after another.</summary>
    public float[] Samples { get; }

    public int SampleRate { get; }

    public int Frames => Samples.Length / 2;

    public double DurationSeconds => (double)Frames / SampleRate;

    /// <summary>The copy stretched to the session tempo, written by the warp worker and read by the audio
    /// thread; null while the loop plays at its own tempo.</summary>
    public volatile StretchedAudio? Stretched;

    /// <summary>The highest level of either channel in each of <paramref name="columns"/> equal spans of the
    /// sound, for drawing its waveform.</summary>
    public float[] GetPeaks(int columns)
    {
        var peaks = new float[Math.Max(0, columns)];
        int frames = Frames;
        for (int column = 0; column < peaks.Length; column++)
        {
            int from = (int)((long)column * frames / peaks.Length);
            int to = (int)((long)(column + 1) * frames / peaks.Length);
            float peak = 0;
            for (int i = from * 2; i < to * 2; i++) peak = Math.Max(peak, Math.Abs(Samples[i]));
            peaks[column] = peak;
        }
        return peaks;
    }
}
