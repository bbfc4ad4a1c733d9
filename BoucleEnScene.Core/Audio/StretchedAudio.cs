namespace BoucleEnScene.Core.Audio;

/// <summary>A copy of an audio loop time-stretched to <paramref name="Bpm"/>, interleaved stereo like its source.</summary>
public sealed record StretchedAudio(float[] Samples, int SampleRate, double Bpm);
