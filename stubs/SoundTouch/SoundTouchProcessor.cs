// Stands in for SoundTouchProcessor and SettingId of the SoundTouch package, which no registry
// here serves. Only a tempo change that keeps the pitch, as Boucle en Scène calls it; the
// stretching itself is NWaves' WSOLA, run on each channel once Flush is called.
using NWaves.Operations.Tsm;
using NWaves.Signals;

namespace SoundTouch;

public enum SettingId
{
    /// <summary>
    /// Non-zero trades quality for speed in the search for the best overlap. Accepted without
    /// effect here: NWaves' WSOLA always does its full search.
    /// </summary>
    UseQuickSeek,
}

/// <summary>
/// Interleaved float samples go in with <see cref="PutSamples"/> and come back with
/// <see cref="ReceiveSamples"/>, played <see cref="Tempo"/> times as fast at the same pitch.
/// Input is held until <see cref="Flush"/>, which stretches it all at once.
/// </summary>
public sealed class SoundTouchProcessor
{
    readonly List<float> _input = [];
    // Stretched, interleaved samples and how many of them have been received.
    float[] _output = [];
    int _received;

    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;

    /// <summary>1 keeps the speed; 0.75 plays slower, so 4/3 as many frames come out.</summary>
    public double Tempo { get; set; } = 1.0;

    public bool SetSetting(SettingId settingId, int value) => true;

    /// <summary>Takes <paramref name="numSamples"/> frames (one sample per channel each).</summary>
    public void PutSamples(ReadOnlySpan<float> samples, int numSamples)
        => _input.AddRange(samples[..(numSamples * Channels)]);

    /// <summary>Stretches everything put so far and makes it ready to receive.</summary>
    public void Flush()
    {
        int frames = _input.Count / Channels;
        if (frames == 0) return;
        var stretched = new float[Channels][];
        for (int c = 0; c < Channels; c++)
        {
            var channel = new float[frames];
            for (int i = 0; i < frames; i++)
                channel[i] = _input[i * Channels + c];
            stretched[c] = new Wsola(1.0 / Tempo).ApplyTo(new DiscreteSignal(SampleRate, channel)).Samples;
        }
        _input.Clear();
        int length = stretched.Min(s => s.Length);
        var output = new float[_output.Length - _received + length * Channels];
        _output.AsSpan(_received).CopyTo(output);
        int at = _output.Length - _received;
        for (int i = 0; i < length; i++)
            for (int c = 0; c < Channels; c++)
                output[at++] = stretched[c][i];
        _output = output;
        _received = 0;
    }

    /// <summary>Moves up to <paramref name="maxSamples"/> frames out; returns how many it moved.</summary>
    public int ReceiveSamples(Span<float> outBuffer, int maxSamples)
    {
        int frames = Math.Min(maxSamples, (_output.Length - _received) / Channels);
        _output.AsSpan(_received, frames * Channels).CopyTo(outBuffer);
        _received += frames * Channels;
        return frames;
    }
}
