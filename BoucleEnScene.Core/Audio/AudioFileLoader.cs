using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Audio;

/// <summary>
/// Reads the audio files offered for import and preview (.wav, .ogg, .mp3, .flac) with libsndfile, into
/// interleaved stereo at the file's own rate.
/// </summary>
public static partial class AudioFileLoader
{
    private const string Library = "libsndfile.so.1";
    private const int ReadMode = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    private struct SoundInfo
    {
        public long Frames;
        public int SampleRate;
        public int Channels;
        public int Format;
        public int Sections;
        public int Seekable;
    }

    [DllImport(Library)]
    private static extern IntPtr sf_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode, ref SoundInfo info);

    [DllImport(Library)]
    private static extern long sf_readf_float(IntPtr file, float[] buffer, long frames);

    [DllImport(Library)]
    private static extern int sf_close(IntPtr file);

    [DllImport(Library)]
    private static extern IntPtr sf_strerror(IntPtr file);

    /// <summary>Decodes <paramref name="path"/> off the calling thread; a mono file plays the same on both sides,
    /// and beyond two channels the first two are kept.</summary>
    public static Task<AudioLoopData> LoadAsync(string path) => Task.Run(() => Load(path));

    private static AudioLoopData Load(string path)
    {
        var info = new SoundInfo();
        IntPtr file = sf_open(path, ReadMode, ref info);
        if (file == IntPtr.Zero)
            throw new IOException(Marshal.PtrToStringUTF8(sf_strerror(IntPtr.Zero)) ?? path);
        try
        {
            int channels = Math.Max(1, info.Channels);
            var buffer = new float[info.Frames * channels];
            long frames = sf_readf_float(file, buffer, info.Frames);
            var samples = new float[frames * 2];
            for (long frame = 0; frame < frames; frame++)
            {
                samples[frame * 2] = buffer[frame * channels];
                samples[frame * 2 + 1] = buffer[frame * channels + (channels > 1 ? 1 : 0)];
            }
            return new AudioLoopData(samples, info.SampleRate);
        }
        finally
        {
            sf_close(file);
        }
    }

    /// <summary>
    /// The tempo of a file: the one its name gives ("funk 96bpm.wav", "loop_120.ogg"), else the tempo at which
    /// its <paramref name="seconds"/> make a whole number of bars of <paramref name="signature"/>, that number
    /// being the nearest at <paramref name="bpm"/>.
    /// </summary>
    public static double GuessBpm(string path, double seconds, double bpm, TimeSignature signature)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        Match match = TaggedTempo().Match(name);
        // An untagged number is taken only where tempos usually lie.
        if (!match.Success) match = BareTempo().Match(name);
        if (match.Success
            && double.TryParse(match.Groups["tempo"].Value.Replace(',', '.'), CultureInfo.InvariantCulture, out double named)
            && named is >= Timing.MinBpm and <= Timing.MaxBpm
            && (match.Groups["tagged"].Success || named is >= 60 and <= 200))
        {
            return Timing.ClampBpm(named);
        }
        if (!(seconds > 0)) return Timing.ClampBpm(bpm);
        double quarters = signature.TicksPerBar / (double)Timing.Ppq;
        double bars = Math.Max(1, Math.Round(seconds / (quarters * 60 / bpm)));
        return Timing.ClampBpm(bars * quarters * 60 / seconds);
    }

    [GeneratedRegex(@"(?<![\d.,])(?<tempo>\d{2,3}(?:[.,]\d+)?)\s*[-_ ]?(?<tagged>bpm)|(?<tagged>bpm)\s*[-_ ]?(?<tempo>\d{2,3}(?:[.,]\d+)?)(?!\d)",
        RegexOptions.IgnoreCase)]
    private static partial Regex TaggedTempo();

    [GeneratedRegex(@"(?<![\d.,])(?<tempo>\d{2,3})(?![\d.,])")]
    private static partial Regex BareTempo();
}
