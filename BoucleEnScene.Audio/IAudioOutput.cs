/*
 * Outputs call the render callback on their own thread with an interleaved float buffer to fill
 * and a Stopwatch timestamp.
 */
namespace BoucleEnScene.Audio;

public delegate void AudioRenderCallback(Span<float> interleaved, long timestamp);

public interface IAudioOutput : IDisposable
{
    string Description { get; }
    int SampleRate { get; }
    TimeSpan Latency { get; }
    int Underruns { get; }
    void Start(AudioRenderCallback render);
}
