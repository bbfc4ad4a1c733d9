using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using BoucleEnScene.Core.Audio;

namespace BoucleEnScene.Core.Model;

/// <summary>
/// A loop of recorded audio, read from <see cref="FilePath"/>. One pass lasts
/// <see cref="Loop.LengthTicks"/>; the file is stretched to the session tempo
/// (<see cref="WarpMode.Warp"/>) or played at its own rate.
/// </summary>
public sealed class AudioLoop : Loop
{
    private sealed class AudioContent : Content
    {
        public string FilePath = "";
        public double OriginalBpm = Timing.DefaultBpm;
        public WarpMode Warp;
        public float Gain = 1f;
        public AudioLoopData? Data;
    }

    public AudioLoop() : base(new AudioContent()) { }

    private AudioContent Audio => (AudioContent)_content;

    /// <summary>
    /// Absolute in memory; saved relative to the project file.
    /// </summary>
    [AllowNull]
    public string FilePath { get => Audio.FilePath; set => Audio.FilePath = value ?? ""; }

    /// <summary>The tempo the file was played at.</summary>
    public double OriginalBpm { get => Audio.OriginalBpm; set => Audio.OriginalBpm = value; }

    public WarpMode Warp { get => Audio.Warp; set => Audio.Warp = value; }

    /// <summary>Linear gain applied to the samples, 1 leaves them as they are.</summary>
    public float Gain { get => Audio.Gain; set => Audio.Gain = value; }

    /// <summary>
    /// The decoded samples, not saved: loaded again from <see cref="FilePath"/> when a project opens.
    /// </summary>
    [JsonIgnore]
    public AudioLoopData? Data { get => Audio.Data; set => Audio.Data = value; }
}
