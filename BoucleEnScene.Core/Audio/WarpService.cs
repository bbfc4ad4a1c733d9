using BoucleEnScene.Core.Model;
using SoundTouch;

namespace BoucleEnScene.Core.Audio;

/// <summary>
/// High-quality time stretching of audio loops. Every warped audio loop is time-stretched with
/// SoundTouch to match the session tempo; out-of-date results are recomputed after a short
/// debounce when the tempo moves.
/// </summary>
public sealed class WarpService
{
    private DateTime _lastChange = DateTime.MinValue;
    private readonly HashSet<AudioLoopData> _busy = [];
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    /// <summary>Called regularly from the engine loop.</summary>
    public void Update(Project project, double bpm)
    {
        // Any tempo change restarts the debounce and returns. Stretching waits until the tempo has
        // held for 300 ms.
        if (Math.Abs(bpm - _lastBpm) > 0.001)
        {
            _lastBpm = bpm;
            _lastChange = DateTime.UtcNow;
            return;
        }
        if (DateTime.UtcNow - _lastChange < Settle) return;

        foreach (var track in project.Tracks)
            foreach (var loop in track.Slots.OfType<AudioLoop>())
            {
                if (loop.Warp != WarpMode.Warp || loop.Data is not { } data) continue;

                // At the original tempo, time-stretch to the same tempo reproduces the signal: keep the source.
                if (Math.Abs(bpm - loop.OriginalBpm) < 0.01)
                {
                    data.Stretched = null;
                    continue;
                }
                // Skip loops already stretched for this tempo.
                if (data.Stretched is { } st && Math.Abs(st.Bpm - bpm) < 0.01) continue;
                lock (_busy)
                {
                    // One job per loop at a time. The lock is needed because the worker removes
                    // the entry from another thread.
                    if (!_busy.Add(data)) continue;
                }
                // The tempos are captured now, so a later tempo change cannot alter a running job.
                // A stale result is caught by the Bpm check on a later Update.
                double original = loop.OriginalBpm;
                double target = bpm;
                _ = Task.Run(() =>
                {
                    try
                    {
                        data.Stretched = Stretch(data, original, target);
                    }
                    finally
                    {
                        lock (_busy)
                            _busy.Remove(data);
                    }
                });
            }
    }

    private double _lastBpm;

    /// <summary>
    /// Time-stretches <paramref name="data"/> from <paramref name="originalBpm"/> to
    /// <paramref name="targetBpm"/>, preceded by a circular pre-roll of the loop tail so the start
    /// of the result is warm.
    /// </summary>
    public static StretchedAudio Stretch(AudioLoopData data, double originalBpm, double targetBpm)
    {
        // Example: a loop at 120 BPM played at 90 gives tempo 0.75, so the output is longer than
        // the input.
        double tempo = targetBpm / originalBpm;
        int n = data.Frames;
        // The pre-roll is capped at the loop length, so the tail copy never starts before index 0.
        int preroll = Math.Min(n, data.SampleRate * 2); // up to 2 s of pre-roll
        // Layout: the loop tail, then the whole loop, then the loop head. Every count is doubled
        // because the samples are interleaved stereo.
        int total = n + 2 * preroll;
        var buffer = new float[total * 2];
        Array.Copy(data.Samples, (n - preroll) * 2, buffer, 0, preroll * 2);
        Array.Copy(data.Samples, 0, buffer, preroll * 2, n * 2);
        Array.Copy(data.Samples, 0, buffer, (preroll + n) * 2, preroll * 2);

        var st = new SoundTouchProcessor
        {
            SampleRate = data.SampleRate,
            Channels = 2,
            Tempo = tempo,
        };
        st.SetSetting(SettingId.UseQuickSeek, 0);
        st.PutSamples(buffer, total);
        st.Flush();

        // Capacity is the expected length plus one second of slack.
        var output = new float[(int)(total / tempo + data.SampleRate) * 2];
        int outFrames = 0;
        while (true)
        {
            var dst = output.AsSpan(outFrames * 2);
            // Stop when there is no room left for a whole stereo frame.
            if (dst.Length < 2) break;
            int received = st.ReceiveSamples(dst, dst.Length / 2);
            if (received <= 0) break;
            outFrames += received;
        }

        // Example at 44.1 kHz with a 4 s loop and tempo 0.75: the pre-roll is 88200 frames, skip
        // is 117600 and len is 235200.
        int skip = (int)Math.Round(preroll / tempo);
        int len = (int)Math.Round(n / tempo);
        // len is clamped to what SoundTouch produced, with at least one frame kept.
        len = Math.Max(1, Math.Min(len, outFrames - skip));
        var result = new float[len * 2];
        Array.Copy(output, skip * 2, result, 0, len * 2);
        return new StretchedAudio(result, data.SampleRate, targetBpm);
    }
}
