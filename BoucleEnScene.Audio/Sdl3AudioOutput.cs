/*
 * Feeds an SDL audio device stream from a dedicated render thread that keeps a reserve of queued
 * stereo float frames, and also provides a silent output that paces the render callback from a
 * stopwatch. The constructor sets SDL hints, initialises audio, picks the device rate and opens
 * the stream, and Start launches the thread before resuming the device. Produce tops the queue up
 * one chunk at a time through Render, which calls the callback and tracks how recently sound was
 * heard, so only starvations after audible output count as underruns and enlarge the reserve.
 * Dispose stops the thread before destroying the stream.
 */
using System.Diagnostics;
using System.Text;

namespace BoucleEnScene.Audio;

public sealed class Sdl3AudioOutput : IAudioOutput
{
    /// <summary>
    /// Matches _buffer: 256 floats are 128 interleaved stereo frames, so each Render produces
    /// exactly one chunk.
    /// </summary>
    private const int ChunkFrames = 128;
    private const int MinReserveFrames = 512;
    private const int MaxReserveFrames = 8192;

    private unsafe SDL.SDL_AudioStream* _stream;
    private AudioRenderCallback? _render;
    private readonly int _deviceFrames;
    private readonly string _driver;
    private Thread? _thread;
    private volatile bool _running;
    /// <summary>
    /// Target number of queued frames; only Produce raises it, while Latency and Description read
    /// it from other threads.
    /// </summary>
    private volatile int _reserveFrames;
    private volatile bool _normalPriority;
    private int _underruns;
    private readonly float[] _buffer = new float[256];
    /// <summary>
    /// Starts huge so that running dry before any sound is not counted, and half of long.MaxValue
    /// leaves room for the per-chunk additions.
    /// </summary>
    private long _framesSinceSound = long.MaxValue / 2;

    public string Description
        => _driver + " · " + SampleRate + " Hz · réserve " + ReserveMilliseconds.ToString("0") + " ms"
            + (_normalPriority ? " · priorité normale" : "");
    public int SampleRate { get; }
    /// <summary>
    /// Example: a reserve of 512 plus a device buffer of 256 frames at 48000 Hz gives 16 ms.
    /// </summary>
    public TimeSpan Latency => TimeSpan.FromSeconds((double)(_reserveFrames + _deviceFrames) / SampleRate);
    public int Underruns => Volatile.Read(ref _underruns);
    private double ReserveMilliseconds => _reserveFrames * 1000.0 / SampleRate;

    public unsafe Sdl3AudioOutput(int bufferFrames)
    {
        // Clamped, then rounded down to whole chunks: 256 becomes 512, and 1000 becomes 896 (7 ×
        // 128).
        _reserveFrames = Math.Clamp(bufferFrames, MinReserveFrames, MaxReserveFrames) / ChunkFrames * ChunkFrames;
        fixed (byte* name = "SDL_AUDIO_DEVICE_STREAM_NAME"u8)
        fixed (byte* value = "Boucle en Scène\0"u8)
            SDL.SDL3.SDL_SetHint(name, value);
        // A driver the user chose in the environment is left alone; the hint values end in NUL
        // because SDL reads them as C strings.
        if (OperatingSystem.IsLinux() && Environment.GetEnvironmentVariable("SDL_AUDIO_DRIVER") is null)
            fixed (byte* name = "SDL_AUDIO_DRIVER"u8)
            fixed (byte* value = "pulseaudio,pipewire,alsa\0"u8)
                SDL.SDL3.SDL_SetHint(name, value);
        if (!SDL.SDL3.SDL_Init(SDL.SDL_InitFlags.SDL_INIT_AUDIO))
            throw new InvalidOperationException(SDL.SDL3.SDL_GetError());
        _driver = SDL.SDL3.SDL_GetCurrentAudioDriver() ?? "?";
        // On pulseaudio the device buffer is asked to match the reserve; elsewhere it is capped at
        // 256 frames.
        int deviceFrames = _driver == "pulseaudio" ? _reserveFrames : Math.Min(bufferFrames, 256);
        fixed (byte* name = "SDL_AUDIO_DEVICE_SAMPLE_FRAMES"u8)
        fixed (byte* value = NulTerminatedAscii(deviceFrames))
            SDL.SDL3.SDL_SetHint(name, value);
        SDL.SDL_AudioSpec actual;
        int actualFrames;
        int sampleRate = 48000;
        // The default playback device's own rate is used for the stream; if the query fails or
        // reports no rate, 48000 Hz and the requested frame count are assumed.
        if (SDL.SDL3.SDL_GetAudioDeviceFormat(unchecked((SDL.SDL_AudioDeviceID)(-1)), &actual, &actualFrames) && actual.freq > 0)
            sampleRate = actual.freq;
        else
            actualFrames = bufferFrames;
        SDL.SDL_AudioSpec spec = new()
        {
            format = SDL.SDL_AudioFormat.SDL_AUDIO_F32LE,
            channels = 2,
            freq = sampleRate
        };
        _stream = SDL.SDL3.SDL_OpenAudioDeviceStream(unchecked((SDL.SDL_AudioDeviceID)(-1)), &spec, null, IntPtr.Zero);
        if (_stream == null)
        {
            // No Dispose follows a failed constructor, so the audio subsystem is released here.
            var error = SDL.SDL3.SDL_GetError();
            SDL.SDL3.SDL_QuitSubSystem(SDL.SDL_InitFlags.SDL_INIT_AUDIO);
            throw new InvalidOperationException(error);
        }
        // Reads the opened device's real buffer size for Latency; on pulseaudio it is never taken
        // below the size that was requested.
        if (SDL.SDL3.SDL_GetAudioDeviceFormat(SDL.SDL3.SDL_GetAudioStreamDevice(_stream), &actual, &actualFrames)
            && actualFrames > 0)
            actualFrames = Math.Max(actualFrames, _driver == "pulseaudio" ? deviceFrames : 0);
        SampleRate = sampleRate;
        _deviceFrames = actualFrames;
    }

    private static byte[] NulTerminatedAscii(int value) => Encoding.ASCII.GetBytes(value + "\0");

    public unsafe void Start(AudioRenderCallback render)
    {
        _render = render;
        _running = true;
        _thread = new Thread(Produce) { IsBackground = true, Name = "Audio render", Priority = ThreadPriority.Highest };
        _thread.Start();
        // The render thread is already running when the device resumes.
        SDL.SDL3.SDL_ResumeAudioStreamDevice(_stream);
    }

    private unsafe void Produce()
    {
        // If SDL cannot raise the thread priority, Description reports normal priority.
        _normalPriority = !SDL.SDL3.SDL_SetCurrentThreadPriority(SDL.SDL_ThreadPriority.SDL_THREAD_PRIORITY_TIME_CRITICAL);
        bool primed = false;
        while (_running)
        {
            // SDL reports the queue in bytes, and a stereo float frame is 8 bytes.
            int framesQueued = SDL.SDL3.SDL_GetAudioStreamQueued(_stream) / 8;
            if (framesQueued >= _reserveFrames)
            {
                primed = true;
                Thread.Sleep(1);
                continue;
            }

            // An empty queue after it had been full means the device drained it faster than it was
            // refilled.
            if (framesQueued == 0 && primed)
            {
                // Counted only when sound was heard within the last two reserves, so running dry
                // during silence is ignored.
                if (_framesSinceSound < 2L * _reserveFrames)
                {
                    Interlocked.Increment(ref _underruns);
                    // Grows by half, rounded down to whole chunks: 512, then 768, then 1152, up to
                    // 8192.
                    _reserveFrames = Math.Min(MaxReserveFrames, _reserveFrames * 3 / 2 / ChunkFrames * ChunkFrames);
                }
                primed = false;
            }
            Render();
            // Pinned so SDL gets a fixed pointer; the byte count is 256 floats × 4 = 1024.
            fixed (float* pcm = _buffer)
                SDL.SDL3.SDL_PutAudioStreamData(_stream, (IntPtr)pcm, _buffer.Length * sizeof(float));
        }
    }

    private void Render()
    {
        Span<float> pcm = _buffer;
        try
        {
            if (_render is not null)
                _render(pcm, Stopwatch.GetTimestamp());
            else
                pcm.Clear();
        }
        catch
        {
            // A throwing callback yields a silent chunk instead of ending the thread.
            pcm.Clear();
        }
        bool heard = false;
        // A sample above 0.0001 in magnitude counts as sound; each silent chunk adds 128 frames to
        // the gap.
        foreach (float sample in pcm)
            heard |= Math.Abs(sample) > 0.0001f;
        _framesSinceSound = heard ? 0 : _framesSinceSound + ChunkFrames;
    }

    public unsafe void Dispose()
    {
        _running = false;
        // Waits up to 500 ms for the thread to leave its loop before the stream it uses is
        // destroyed.
        _thread?.Join(500);
        if (_stream != null)
        {
            SDL.SDL3.SDL_DestroyAudioStream(_stream);
            _stream = null;
        }
        // Balances the SDL_Init in the constructor.
        SDL.SDL3.SDL_QuitSubSystem(SDL.SDL_InitFlags.SDL_INIT_AUDIO);
    }
}

/// <summary>
/// Calls the render callback at the sample rate's pace from a stopwatch rather than a device, so
/// nothing is played.
/// </summary>
public sealed class SilentAudioOutput : IAudioOutput
{
    private Thread? _thread;
    private volatile bool _running;

    public string Description { get; }
    public int SampleRate { get; }
    public TimeSpan Latency => TimeSpan.FromMilliseconds(5);
    public int Underruns => 0;

    public SilentAudioOutput(int sampleRate, string description)
    {
        Description = description;
        SampleRate = sampleRate;
    }

    public void Start(AudioRenderCallback render)
    {
        _running = true;
        _thread = new Thread(() =>
        {
            float[] buffer = new float[2048];
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (_running)
            {
                // Frames due since the start minus those already rendered, capped at 1024 stereo
                // frames; for example, after 10 ms at 48000 Hz, 480 frames are due.
                int count = (int)Math.Min((long)(clock.Elapsed.TotalSeconds * SampleRate) - frames,
                    buffer.Length / 2);
                // Smaller backlogs wait for a later 2 ms pass, which avoids tiny callback calls.
                if (count >= 64)
                {
                    // Exceptions are ignored and the frames still count as rendered, so the clock
                    // keeps moving.
                    try { render(buffer.AsSpan(0, count * 2), Stopwatch.GetTimestamp()); }
                    catch { }
                    frames += count;
                }
                Thread.Sleep(2);
            }
        })
        { IsBackground = true, Name = "Silent audio clock", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    public void Dispose()
    {
        _running = false;
        _thread?.Join(200);
    }
}
