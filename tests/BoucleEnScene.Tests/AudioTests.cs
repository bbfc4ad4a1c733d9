/*
 * Tests loading audio files into loop data and playing them. WAV files are built field by field in
 * a temporary folder that Dispose deletes, and compressed files are written by calling libsndfile
 * directly. LiveSession and LiveEngine runs, using RunTo from EngineTests, then check that
 * imported, previewed, stopped and warped loops sound or stay silent as expected. Sample arrays
 * are interleaved stereo, so index 2n is the left sample of frame n.
 */
using System.Runtime.InteropServices;
using BoucleEnScene.Core.Audio;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using Xunit;
using static BoucleEnScene.Tests.EngineTests;

namespace BoucleEnScene.Tests;

public sealed class AudioTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own folder and never sees another
    /// test's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("bes-audio").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A mono 16-bit WAV written byte by byte: a ramp from 0 to one half.</summary>
    private string WriteWav(string name, int sampleRate, int frames)
    {
        string path = Path.Combine(_folder, name);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF chunk size is the 36 header bytes that follow this field, plus two data bytes
        // for each 16-bit mono frame.
        writer.Write(36 + frames * 2);
        writer.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes: PCM format 1, one channel, the rate, a byte rate and block
        // align of two bytes a frame, then 16 bits a sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(frames * 2);
        // Sample i is i*16384/frames, and 16384 is half of full scale (32768), so the ramp climbs
        // to just under 0.5. The long keeps i*16384 from overflowing int on files over 131071
        // frames.
        for (int i = 0; i < frames; i++) writer.Write((short)(i * 16384L / frames));
        return path;
    }

    /// <summary>
    /// Mirrors libsndfile's SF_INFO, which sf_open reads for writing and fills for reading, so the
    /// field order and sizes must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SoundInfo
    {
        public long Frames;
        public int SampleRate, Channels, Format, Sections, Seekable;
    }

    [DllImport("libsndfile.so.1")]
    private static extern IntPtr sf_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode, ref SoundInfo info);

    [DllImport("libsndfile.so.1")]
    private static extern long sf_writef_float(IntPtr file, float[] buffer, long frames);

    [DllImport("libsndfile.so.1")]
    private static extern int sf_close(IntPtr file);

    [Fact]
    public async Task WavLoadsAsStereoAtItsOwnRate()
    {
        // 11025 frames at 22050 Hz is the 0.5 s checked below.
        var data = await AudioFileLoader.LoadAsync(WriteWav("ramp.wav", 22050, 11025));
        Assert.Equal(22050, data.SampleRate);
        Assert.Equal(11025, data.Frames);
        Assert.Equal(0.5, data.DurationSeconds);
        // Mono plays the same on both sides.
        Assert.Equal(data.Samples[2000], data.Samples[2001]);
        // Index 11024 is the left sample of frame 5512. The ramp gives 5512*16384/11025 = 8191
        // there, about 0.25 of full scale.
        Assert.Equal(0.25f, data.Samples[11024], 3);
    }

    [Theory]
    [InlineData("flac", 0x170002)]
    [InlineData("ogg", 0x200060)]
    [InlineData("mp3", 0x230082)]
    public async Task CompressedFormatsLoad(string extension, int format)
    {
        string path = Path.Combine(_folder, "tone." + extension);
        // For writing, the rate, channel count and format must be set before sf_open.
        var info = new SoundInfo { SampleRate = 44100, Channels = 2, Format = format };
        IntPtr file = sf_open(path, 0x20, ref info);
        Assert.NotEqual(IntPtr.Zero, file);
        var samples = new float[44100 * 2];
        // i / 2 is integer division, so both samples of each frame hold the same sine of amplitude
        // 0.5.
        for (int i = 0; i < samples.Length; i++) samples[i] = 0.5f * MathF.Sin(i / 2 * 0.05f);
        sf_writef_float(file, samples, 44100);
        sf_close(file);

        var data = await AudioFileLoader.LoadAsync(path);
        Assert.Equal(44100, data.SampleRate);
        // One second of audio is written. The range leaves room for a format that adds or drops
        // frames at the ends.
        Assert.InRange(data.Frames, 43000, 46000);
        // A single peak over the whole file should sit near the sine's 0.5 amplitude.
        Assert.InRange(data.GetPeaks(1)[0], 0.4f, 0.6f);
    }

    [Fact]
    public async Task MissingFileFailsToLoad()
        => await Assert.ThrowsAsync<IOException>(() => AudioFileLoader.LoadAsync(Path.Combine(_folder, "none.wav")));

    [Fact]
    public void TempoComesFromTheNameElseFromWholeBars()
    {
        // A tempo in the file name is taken before any guess from the length.
        Assert.Equal(96, AudioFileLoader.GuessBpm("/x/funk 96bpm.wav", 4.1, 120, TimeSignature.Common));
        // 4.1 s is nearest to two 2-second bars at 120 BPM: eight beats in 4.1 s.
        Assert.Equal(117.07, AudioFileLoader.GuessBpm("/x/take.wav", 4.1, 120, TimeSignature.Common));
    }

    [Fact]
    public void PeaksFollowTheSound()
    {
        var samples = new float[400];
        samples[300] = -0.8f;
        // The 400 samples split into two halves, one per peak. Index 300 falls in the second half,
        // which reports the absolute value 0.8.
        Assert.Equal(new[] { 0f, 0.8f }, new AudioLoopData(samples, 48000).GetPeaks(2));
    }

    [Fact]
    public async Task ImportedFilePlaysInItsSlotAndReopensWithTheProject()
    {
        using var session = new LiveSession(new AppSettings(), new NullMidiBackend(), Rate, TimeSpan.Zero);
        session.AddTrack(TrackKind.Audio);
        int index = session.Project.Tracks.Count - 1;
        var loop = await session.ImportAudioAsync(index, 0, WriteWav("beat 120bpm.wav", 48000, 96000));
        // 96000 frames at 48000 Hz is 2 s. At the 120 BPM read from the name that is one 4/4 bar,
        // or 384 ticks.
        Assert.Equal((120.0, 384), (loop.OriginalBpm, loop.LengthTicks));
        session.ToggleLoop(index, 0);
        Assert.True(RunTo(session.Engine, 300) > 0);

        string project = Path.Combine(_folder, "set.bes");
        session.SaveProject(project);
        await session.OpenProjectAsync(project);
        var reopened = (AudioLoop)session.Project.Tracks[index].GetLoop(0)!;
        // The loop's audio is read again when the saved project is reopened, with the same frame
        // count.
        Assert.Equal(96000, reopened.Data!.Frames);
    }

    [Fact]
    public async Task LibraryPreviewPlaysAnAudioFile()
    {
        using var session = new LiveSession(new AppSettings(), new NullMidiBackend(), Rate, TimeSpan.Zero);
        await session.PreviewAsync(WriteWav("preview.wav", 44100, 44100), 0, 0, false);
        var buffer = new float[2000];
        // Each call runs 1000 stereo frames. The checks only see the second block, so the preview
        // must still be sounding by then.
        session.Engine.Process(buffer, 0);
        session.Engine.Process(buffer, 0);
        Assert.True(session.Engine.IsPreviewing);
        Assert.Contains(buffer, sample => sample != 0);
    }

    [Fact]
    public void StopFadesTheAudioLoopOutAtOnceAndNotOnTheNextStart()
    {
        // Constant 0.5 stereo: 96000 frames at 48000 Hz match the 384 ticks at 120 BPM.
        var data = new AudioLoopData([.. Enumerable.Repeat(0.5f, 96000 * 2)], 48000);
        var track = new Track { Kind = TrackKind.Audio, Slots = [new AudioLoop { LengthTicks = 384, OriginalBpm = 120, Warp = WarpMode.Repitch, Gain = 1, Data = data }] };
        var engine = new LiveEngine(new Project { Tracks = [track], Scenes = [new Scene()] }, Rate);
        engine.Play();
        RunTo(engine, 100);
        engine.LaunchLoop(track, 0);   // starts on the bar, tick 384
        RunTo(engine, 500);
        engine.Stop();
        var buffer = new float[1024];   // 512 frames, as long as two fades
        engine.Process(buffer, 0);
        Assert.Contains(buffer, sample => sample != 0);
        engine.Play();
        // A zero peak up to tick 800 shows that Play does not restart the stopped loop and that no
        // leftover fade is heard.
        Assert.Equal(0, RunTo(engine, 800));
    }

    [Theory]
    [InlineData(WarpMode.Warp, true)]
    [InlineData(WarpMode.Repitch, false)]
    public void WarpLoopPlaysItsStretchedCopy(WarpMode mode, bool stretchedHeard)
    {
        // The source is silent and the stretched copy is not, so what sounds tells which one plays.
        var data = new AudioLoopData(new float[48000 * 2], 48000)
        {
            Stretched = new StretchedAudio([.. Enumerable.Repeat(0.5f, 64000 * 2)], 48000, 90),
        };
        // The stretched copy has 64000 frames, which is the 48000 source frames times 120/90: the
        // loop's length at the project's 90 BPM.
        var track = new Track { Kind = TrackKind.Audio, Slots = [new AudioLoop { LengthTicks = 384, OriginalBpm = 120, Warp = mode, Gain = 1, Data = data }] };
        var project = new Project { Tracks = [track], Scenes = [new Scene()], Bpm = 90 };
        var engine = new LiveEngine(project, Rate);
        engine.LaunchLoop(track, 0);
        // A peak above zero means the stretched copy played; silence means the silent source did.
        Assert.Equal(stretchedHeard, RunTo(engine, 100) > 0);
    }
}
