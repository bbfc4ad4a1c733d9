using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BoucleEnScene.Core.Audio;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Engine;

/// <summary>
/// The realtime heart. <see cref="Process"/> fills the audio output every callback;
/// it must never block or allocate, and the only way another thread reaches in is the
/// <see cref="Post"/> queue.
///
/// Timing model: playback position is a single absolute float tick, advanced by a fractional
/// amount per frame. Loops wrap by modulo, so no per-bar resync or tempo-ratio drift is needed
/// regardless of quantization.
/// </summary>
public sealed class LiveEngine
{
    public const int MaxBlock = 1024;
    private const int FadeFrames = 256;
    private const int MaxLiveEventsPerBlock = 512;
    private const int MaxPreviewNotes = 128;
    internal const int DrumHit = 24;

    private readonly ConcurrentQueue<Action> _commands = new();
    private readonly ConcurrentQueue<LiveEvent> _liveQueue = new();
    private readonly LiveEvent[] _live = new LiveEvent[MaxLiveEventsPerBlock];
    private int _liveCount;
    private int _liveIndex;
    private readonly IEngineOutput _output;
    private readonly Metronome _metronome;
    private readonly BarClock _bars = new();
    private Project _project;
    private Track[] _tracks;
    private double _bpm;
    private double _position;
    private volatile bool _playing;
    private long _blockTimestamp;
    private long _previousBlockTimestamp;
    private long _sceneSignature;
    private float _masterPeak;
    private long _invalidSamples;
    private Track? _lastInvalidTrack;
    private long _firstBar;
    private long _countInEnd;
    private Scene? _pendingScene;
    private bool _sceneTempo;

    private readonly float[] _mixL = new float[MaxBlock];
    private readonly float[] _mixR = new float[MaxBlock];
    private readonly float[] _clickL = new float[MaxBlock];
    private readonly float[] _clickR = new float[MaxBlock];
    private readonly float[] _previewL = new float[MaxBlock];
    private readonly float[] _previewR = new float[MaxBlock];
    private readonly float[] _previewSynthL = new float[MaxBlock];
    private readonly float[] _previewSynthR = new float[MaxBlock];

    private AudioLoopData? _previewAudio;
    private double _previewFrame;
    private MidiLoop? _previewMidi;
    private IInstrument? _previewInstrument;
    private int _previewChannel;
    private double _previewTick;
    private int _previewNext;
    private bool _previewLoop;
    private int _previewNoteCount;
    private readonly (int Pitch, double Until)[] _previewNotes = new (int, double)[MaxPreviewNotes];

    public LiveEngine(Project project, int sampleRate, IEngineOutput? output = null)
    {
        SampleRate = sampleRate;
        _output = output ?? NullEngineOutput.Instance;
        _metronome = new Metronome(sampleRate);
        _project = project;
        _tracks = [.. project.Tracks];
        // The constructor clamps the tempo but copies the track list, so later edits to the
        // project's tracks reach the engine only through RefreshTracks or LoadProject.
        _bpm = Timing.ClampBpm(project.Bpm);
    }

    public int SampleRate { get; }
    public Project Project => Volatile.Read(ref _project);

    // Transport state lives here and changes only on the audio thread.
    public bool IsPlaying => _playing;
    public double Bpm => Volatile.Read(ref _bpm);
    public double Position => Volatile.Read(ref _position);
    public long BarStart => _bars.BarStart;
    public long BarIndex => _bars.BarIndex;
    /// <summary>The signature in force: the running bar's while playing, else the project's.</summary>
    public TimeSignature Signature => _playing ? _bars.Signature : _project.TimeSignature;

    /// <summary>The scene's <see cref="Scene.TimeSignature"/> in force, or the project's
    /// while none overrides it.</summary>
    public TimeSignature ChosenSignature
    {
        get
        {
            long signature = Volatile.Read(ref _sceneSignature);
            return signature == 0 ? Project.TimeSignature
                : new TimeSignature((int)(signature >> 32), (int)signature);
        }
    }

    // 0 means "inherit the project's"; packing keeps the read atomic.
    private static long Pack(TimeSignature? signature) => signature is { } s
        ? (long)s.Numerator << 32 | (uint)s.Denominator : 0;

    /// <summary>Readout clock for the transport.</summary>
    public string FormatPosition() => _playing
        ? Timing.FormatPosition(Position, BarStart, BarIndex - _firstBar, _bars.Signature)
        : Timing.FormatPosition(0, 0, 0, _project.TimeSignature);

    public float TakeMasterPeak()
    {
        float peak = _masterPeak;
        _masterPeak = 0;
        return peak;
    }

    /// <summary>A non-finite sample reaching here is a bug upstream: it leaves the audio
    /// thread as silence and nothing else. Totals the count and remembers, best-effort,
    /// where, so the culprit can be named in the readout.</summary>
    public long InvalidSamples => Volatile.Read(ref _invalidSamples);
    public Track? LastInvalidTrack => Volatile.Read(ref _lastInvalidTrack);

    // Raised on every beat with its index in the bar.
    public event Action<long>? Beat;

    /// <summary>Runs on the audio thread, between blocks, with exclusive access to <see cref="Project"/>.</summary>
    public void Post(Action command) => _commands.Enqueue(command);

    public void Play() => Post(StartTransport);

    /// <summary>Stops the transport and silences whatever it was playing.</summary>
    public void Stop() => Post(StopTransport);

    public void TogglePlay() => Post(() => { if (_playing) StopTransport(); else StartTransport(); });

    public void SetTempo(double bpm) => Post(() => ApplyTempo(bpm));

    public void SetSignature(TimeSignature signature) => Post(() =>
    {
        if (_sceneSignature != 0) Volatile.Write(ref _sceneSignature, Pack(signature));
        else _project.TimeSignature = signature;
    });

    /// <summary>The cursor is the grid position: tick 0 is a downbeat and everything fires on
    /// schedule.</summary>
    public void StartAt(double tick) => Post(() =>
    {
        _firstBar = 0;
        _countInEnd = 0;
        _bars.Next = ChosenSignature;
        _bars.Reset((long)tick);
        if (!_playing)
        {
            _playing = true;
            Volatile.Write(ref _position, tick);
            // Fire what is due at `tick` rather than one frame later. A tick that does not
            // divide evenly lands between frames, so the first frame that covers it fires it.
            if (tick % 1 == 0) ProcessTick((long)tick, 0);
        }
        else
        {
            // Playing already, so the next tick is crossed for real; the cursor only needs to
            // be where processing resumes.
            Volatile.Write(ref _position, tick);
        }
    });

    /// <param name="start">Starts a stopped transport on the way through.</param>
    public void LaunchLoop(Track track, int slot, bool record = false, bool start = true) => Post(() =>
    {
        TrackRuntime rt = track.Runtime;
        rt.PendingSlot = slot;
        rt.PendingStop = false;
        rt.PendingRecord = record;
        if (!_playing)
        {
            if (start) StartTransport();
        }
        else if (record && !AnyPlaying() && Position >= _countInEnd)
        {
            // Record-arm starts the count-in at once, so the bars land on a whole count
            // rather than on a boundary we happen not to be near. Once music is playing
            // there is nothing to count into, and a count-in already running is left to finish.
            StartCountIn((long)Math.Floor(Position) + 1);
        }
    });

    /// <summary>Points their grid references along, since stored references are to positions
    /// rather than to the loops themselves.</summary>
    public void SwapSlots(Track track, int a, int b) => Post(() =>
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PlayingSlot == a) rt.PlayingSlot = b;
        else if (rt.PlayingSlot == b) rt.PlayingSlot = a;
        if (rt.PendingSlot == a) rt.PendingSlot = b;
        else if (rt.PendingSlot == b) rt.PendingSlot = a;
    });

    /// <summary>
    /// Loops are <em>values</em>: every edit builds a new one rather than mutating the playing
    /// one, so slot references are followed here by finding each loop of
    /// <paramref name="before"/> again in <paramref name="after"/>. A playing loop that is
    /// gone is stopped.
    /// </summary>
    public void FollowLoops(Track track, Loop?[] before, Loop?[] after) => Post(() =>
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PendingSlot != -1)
        {
            rt.PendingSlot = IndexOf(after, SlotOf(before, rt.PendingSlot));
            if (rt.PendingSlot == -1) rt.PendingRecord = false;
        }
        if (rt.PlayingSlot == -1) return;
        Loop? playing = SlotOf(before, rt.PlayingSlot);
        int to = IndexOf(after, playing);
        if (to == -1) StopLoopNow(track, 0, false, playing);
        else rt.PlayingSlot = to;
    });

    private static Loop? SlotOf(Loop?[] slots, int slot) => (uint)slot < slots.Length ? slots[slot] : null;
    private static int IndexOf(Loop?[] slots, Loop? loop) => loop is null ? -1 : Array.IndexOf(slots, loop);

    /// <summary>Stops the playing loop immediately; <paramref name="playing"/> is the loop to stop
    /// when the runtime's slot points at a different one since the command was posted.</summary>
    public void StopTrackNow(Track track, Loop? playing) => Post(() =>
    {
        TrackRuntime rt = track.Runtime;
        rt.PendingSlot = -1;
        rt.PendingRecord = false;
        rt.PendingStop = false;
        StopLoopNow(track, 0, false, playing);
    });

    public void StopTrack(Track track) => Post(() =>
    {
        TrackRuntime rt = track.Runtime;
        rt.PendingSlot = -1;
        rt.PendingRecord = false;
        // Nothing sounding means nothing to quantize; leaving a stop pending here would
        // later cut a loop that had since been launched.
        rt.PendingStop = IsSounding(rt);
    });

    public void StopAllLoops() => Post(() =>
    {
        foreach (Track track in _tracks)
        {
            TrackRuntime rt = track.Runtime;
            rt.PendingSlot = -1;
            rt.PendingRecord = false;
            rt.PendingStop = IsSounding(rt);
        }
    });

    private static bool IsSounding(TrackRuntime rt) =>
        rt.PlayingSlot != -1 || rt.Final is not null || rt.HasHeldTail();

    public void LaunchScene(int scene, bool start = true) => Post(() =>
    {
        IReadOnlyList<Scene> scenes = _project.Scenes;
        // Applied at the next boundary rather than here, since the playing bar's length was
        // chosen when it began.
        if ((uint)scene < (uint)scenes.Count) _pendingScene = scenes[scene];
        foreach (Track track in _tracks)
        {
            TrackRuntime rt = track.Runtime;
            // An empty cell stops in step with the rest: otherwise it would only cut at its
            // own next loop point, somewhere in the middle of the bar.
            if (track.GetLoop(scene) is not null)
            {
                rt.PendingSlot = scene;
                rt.PendingStop = false;
                rt.PendingRecord = false;
            }
            else
            {
                rt.PendingSlot = -1;
                rt.PendingStop = IsSounding(rt);
            }
        }
        if (!_playing && start) StartTransport();
    });

    /// <summary>
    /// Counts a whole number of bars before the loops start, so that the first of them falls
    /// on a downbeat rather than wherever the player happened to touch launch. No pending
    /// launch takes effect before the count ends.
    /// </summary>
    private void StartCountIn(long tick)
    {
        int bars = _project.CountInBars;
        if (bars == 0) return;
        // The count starts a bar of its own at `tick`.
        if (tick != _bars.BarStart) _bars.RestartBar(tick, ChosenSignature);
        Volatile.Write(ref _firstBar, _bars.BarIndex + bars);
        _countInEnd = tick + bars * (long)_bars.Signature.TicksPerBar;
    }

    public void SendLive(Track track, MidiMessage message, long timestamp) =>
        _liveQueue.Enqueue(new LiveEvent(track, message, timestamp, 0));

    /// <summary>All notes off everywhere, plus all-notes-off and controller reset for the
    /// external instruments.</summary>
    public void Panic() => Post(() =>
    {
        foreach (Track track in _tracks)
        {
            ReleaseAll(track, 0); // also turns the sustain pedal back off
            // The pedal held by hand goes too, so nothing keeps sustaining.
            track.Runtime.PedalHeld = false;
            track.Runtime.ClearLiveKeys();
            UpdatePedal(track, 0);
            track.Runtime.Instrument?.AllNotesOff();
            if (track.Instrument == InstrumentKind.External)
            {
                _output.SendMidi(track, MidiMessage.ControlChange(track.Channel, 123, 0), TimestampAt(0));
                _output.SendMidi(track, MidiMessage.ControlChange(track.Channel, 121, 0), TimestampAt(0));
            }
        }
    });

    public void RefreshTracks()
    {
        Track[] tracks = [.. Project.Tracks];
        // Removed tracks are stopped so that nothing of theirs keeps sounding.
        Post(() =>
        {
            foreach (Track removed in _tracks.Except(tracks)) StopLoopNow(removed, 0);
            _tracks = tracks;
        });
    }

    /// <summary>A whole new set.</summary>
    public void LoadProject(Project project)
    {
        Track[] tracks = [.. project.Tracks];
        Post(() =>
        {
            StopTransport();
            _project = project;
            _tracks = tracks;
            ApplyTempo(project.Bpm);
        });
    }

    /// <summary>
    /// Called once per audio callback on the audio thread. Zero allocation and no synchronization
    /// with other threads, or the surface stalls.
    /// </summary>
    public void Process(Span<float> output, long timestamp)
    {
        int frames = output.Length / 2;
        _previousBlockTimestamp = _blockTimestamp == 0 ? timestamp : _blockTimestamp;
        _blockTimestamp = timestamp;

        while (_commands.TryDequeue(out Action? command)) command();
        SyncExternalMixers(_tracks);

        // Live events are placed within the first block; any beyond the table's room stay
        // queued for the next callback.
        CollectLiveEvents(Math.Min(frames, MaxBlock));

        int position = 0;
        while (position < frames)
        {
            int blockFrames = Math.Min(MaxBlock, frames - position);
            ProcessBlock(output.Slice(position * 2, blockFrames * 2), position);
            position += blockFrames;
        }
    }

    /// <summary>Sends each external MIDI track's volume (CC 7) and pan (CC 10) to its output
    /// whenever they change, so the gear follows the mixer. Mute and solo fold into the
    /// volume. A change of channel or port sends both again.</summary>
    private void SyncExternalMixers(Track[] tracks)
    {
        bool anySolo = false;
        foreach (Track track in tracks) anySolo |= track.Solo;
        foreach (Track track in tracks)
        {
            TrackRuntime rt = track.Runtime;
            string? port;
            if (track.Kind != TrackKind.Midi || track.Instrument != InstrumentKind.External
                || (port = track.OutputPort) is null)
            {
                rt.MixerVolumeSent = -1;
                continue;
            }
            int channel = track.Channel;
            if (rt.MixerChannel != channel || rt.MixerPort != port || Volatile.Read(ref rt.MixerVolumeSent) < 0)
                rt.MixerVolumeSent = rt.MixerPanSent = -1;
            rt.MixerChannel = channel;
            rt.MixerPort = port;
            int volume = !track.Mute && (!anySolo || track.Solo) ? (int)Math.Round(track.Volume * 127) : 0;
            int panValue = Math.Clamp((int)Math.Round(64 + track.Pan * 64), 0, 127);
            if (volume != rt.MixerVolumeSent)
            {
                _output.SendMidi(track, MidiMessage.ControlChange(channel, MidiControl.Volume, volume),
                    TimestampAt(0));
                rt.MixerVolumeSent = volume;
            }
            if (panValue != rt.MixerPanSent)
            {
                _output.SendMidi(track, MidiMessage.ControlChange(channel, MidiControl.Pan, panValue), TimestampAt(0));
                rt.MixerPanSent = panValue;
            }
        }
    }

    private readonly record struct LiveEvent(Track Track, MidiMessage Message, long Timestamp, int Offset);

    private sealed class LiveEventComparer : IComparer<LiveEvent>
    {
        public static readonly LiveEventComparer Instance = new();
        public int Compare(LiveEvent x, LiveEvent y) => x.Offset.CompareTo(y.Offset);
    }

    private void CollectLiveEvents(int frames)
    {
        _liveCount = 0;
        _liveIndex = 0;
        // No allocation or throw on overflow: the queue retains the rest for the next block.
        double ticksToFrames = SampleRate / (double)Stopwatch.Frequency;
        while (_liveCount < _live.Length && _liveQueue.TryDequeue(out LiveEvent e))
            _live[_liveCount++] = e with { Offset = Math.Clamp((int)((e.Timestamp - _previousBlockTimestamp) * ticksToFrames), 0, frames - 1) };
        // A stable order is not needed: events sharing an offset are all handled at the same
        // barrier in one pass.
        if (_liveCount > 1) Array.Sort(_live, 0, _liveCount, LiveEventComparer.Instance);
    }

    private void ProcessBlock(Span<float> output, int blockOffset)
    {
        int frames = output.Length / 2;
        Track[] tracks = _tracks;
        foreach (Track track in tracks)
        {
            Array.Clear(track.Runtime.Left, 0, frames);
            Array.Clear(track.Runtime.Right, 0, frames);
        }
        Array.Clear(_clickL, 0, frames);
        Array.Clear(_clickR, 0, frames);

        int barrier = 0;
        while (barrier < frames)
        {
            // Live events due by this point, in offset order.
            while (_liveIndex < _liveCount && _live[_liveIndex].Offset <= blockOffset + barrier)
            {
                HandleLive(_live[_liveIndex++], blockOffset + barrier);
            }

            int spanFrames = frames - barrier;
            double samplesPerTick = Timing.SamplesPerTick(SampleRate, EffectiveBpm);
            if (_playing)
            {
                double nextTick = Math.Floor(_position) + 1;
                double framesToTick = (nextTick - _position) * samplesPerTick;
                // The span ends on the frame that first reaches the next whole tick; the epsilon
                // keeps a tick that lands exactly on a frame boundary from adding a frame, and the
                // floor of 1 keeps the loop moving when the position already sits on a tick.
                spanFrames = Math.Min(spanFrames, Math.Max(1, (int)Math.Ceiling(framesToTick - 1e-6)));
            }
            // _live was sorted by offset at collection, so the next pending one is a peek
            // rather than a re-find.
            if (_liveIndex < _liveCount)
            {
                // Stops short of the next live event so that it is handled at its own offset
                // rather than at the end of the span; at least one frame is rendered so an event
                // already due cannot stall the loop.
                spanFrames = Math.Min(spanFrames, Math.Max(1, _live[_liveIndex].Offset - blockOffset - barrier));
            }

            RenderSources(tracks, barrier, spanFrames, samplesPerTick);

            if (_playing)
            {
                double from = _position;
                double to = from + spanFrames / samplesPerTick;
                Volatile.Write(ref _position, to);
                // Every whole tick crossed in this span is processed, at the frame where the span
                // ends, so a span never skips a tick even if it covers more than one.
                for (long tick = (long)Math.Floor(from) + 1; tick <= (long)Math.Floor(to); tick++)
                {
                    ProcessTick(tick, blockOffset + barrier + spanFrames);
                }
            }

            barrier += spanFrames;
        }
        RenderPreview(frames);
        Mix(tracks, output, frames);
    }

    private double EffectiveBpm => Math.Clamp(_bpm, Timing.MinBpm, Timing.MaxBpm);

    private void RenderSources(Track[] tracks, int offset, int frames, double samplesPerTick)
    {
        foreach (Track track in tracks)
        {
            TrackRuntime rt = track.Runtime;
            Span<float> left = rt.Left.AsSpan(offset, frames);
            Span<float> right = rt.Right.AsSpan(offset, frames);
            if (track.Kind == TrackKind.Midi)
            {
                // External MIDI: nothing to render.
                if (track.Instrument == InstrumentKind.Internal) rt.Instrument?.Render(left, right);
            }
            else
            {
                RenderAudioTrack(track, left, right, samplesPerTick);
            }
        }
        _metronome.Render(_clickL.AsSpan(offset, frames), _clickR.AsSpan(offset, frames));
    }

    private void RenderAudioTrack(Track track, Span<float> left, Span<float> right, double samplesPerTick)
    {
        TrackRuntime rt = track.Runtime;
        // The playing loop fades in, and a loop just stopped fades out alongside it.
        if (_playing && rt.PlayingSlot != -1 && track.GetLoop(rt.PlayingSlot) is AudioLoop current)
            RenderAudioLoop(current, rt.LoopStartTick, left, right, samplesPerTick, ref rt.FadeInRemaining, true);
        if (rt.FadeOutRemaining > 0 && rt.FadingLoop is AudioLoop outgoing)
        {
            RenderAudioLoop(outgoing, rt.FadingLoopStart, left, right, samplesPerTick, ref rt.FadeOutRemaining, false);
            // With the transport stopped the position stands still, so the fade moves on by itself.
            if (!_playing) rt.FadingLoopStart -= left.Length / samplesPerTick;
            if (rt.FadeOutRemaining == 0) rt.FadingLoop = null;
        }
    }

    // Reads the pre-stretched buffer in the stretching warp mode, falling back to the
    // recorded one until it arrives.
    private void RenderAudioLoop(AudioLoop loop, double loopStart, Span<float> left, Span<float> right,
        double samplesPerTick, ref int fade, bool fadeIn)
    {
        AudioLoopData? data = loop.Data;
        if (data is null) return;
        StretchedAudio? stretched = loop.Warp == WarpMode.Warp ? data.Stretched : null;
        float[] source = stretched?.Samples ?? data.Samples;
        int length = source.Length / 2;
        double sourceBpm = stretched?.Bpm ?? loop.OriginalBpm;
        int sampleRate = stretched?.SampleRate ?? data.SampleRate;
        // Source frames per tick at 96 ticks per beat.
        double sourceFramesPerTick = sampleRate * 60 / (sourceBpm * Timing.Ppq);
        int loopTicks = loop.LengthTicks;
        float gain = loop.Gain;
        for (int i = 0; i < left.Length; i++)
        {
            // Ticks since the loop began.
            double absolute = _position + i / samplesPerTick;
            double local = absolute - loopStart;
            if (local < 0) continue;
            // Worked numbers: at 48000 Hz and 120 bpm a tick is 250 source frames, so a 384-tick
            // loop reads 96000 frames; tick 400 after the loop start maps to local 16, frame 4000.
            double sourceFrame = (local % loopTicks) * sourceFramesPerTick;
            int frame = (int)sourceFrame;
            // A source shorter than the loop's ticks leaves silence for the rest of the pass
            // rather than reading past the end.
            if (frame >= length) continue;
            // The last frame interpolates towards the first so the wrap at the loop point stays
            // continuous.
            int next = frame + 1 < length ? frame + 1 : 0;
            float fraction = (float)(sourceFrame - frame);
            float l = source[frame * 2] + (source[next * 2] - source[frame * 2]) * fraction;
            float r = source[frame * 2 + 1] + (source[next * 2 + 1] - source[frame * 2 + 1]) * fraction;
            float ramp = 1;
            if (fade > 0)
            {
                // The fade out lasts as long as the fade in.
                ramp = fadeIn ? 1 - fade / (float)FadeFrames : fade / (float)FadeFrames;
                fade--;
            }
            else if (!fadeIn) break;
            left[i] += l * gain * ramp;
            right[i] += r * gain * ramp;
        }
    }

    // Called from ProcessBlock on the audio thread: sums the tracks, the preview and the
    // click into the output, with master volume and balance.
    private void Mix(Track[] tracks, Span<float> output, int frames)
    {
        Array.Clear(_mixL, 0, frames);
        Array.Clear(_mixR, 0, frames);
        // Settled per block rather than in the commands that set them.
        bool anySolo = false;
        foreach (Track track in tracks) anySolo |= track.Solo;

        foreach (Track track in tracks)
        {
            TrackRuntime rt = track.Runtime;
            // Volume is squared, so 0.5 on the fader gives a quarter of the amplitude.
            float gain = !track.Mute && (!anySolo || track.Solo) ? track.Volume * track.Volume : 0;
            // clamp(pan)+1 maps to an angle in [0, pi/2] with cos²+sin² = 1, so the pair
            // keeps constant power; `sqrt(2)` keeps the centre at unity gain.
            double angle = (Math.Clamp(track.Pan, -1f, 1f) + 1) * (Math.PI / 4);
            float leftGain = gain * (float)(Math.Cos(angle) * Math.Sqrt(2));
            float rightGain = gain * (float)(Math.Sin(angle) * Math.Sqrt(2));
            float peak = 0;
            int invalid = 0;
            float[] left = rt.Left;
            float[] right = rt.Right;
            for (int i = 0; i < frames; i++)
            {
                float l = left[i] * leftGain;
                float r = right[i] * rightGain;
                // Checking the sum catches a non-finite value on either side at once; both are
                // silenced together so the pair stays in step.
                if (!float.IsFinite(l + r)) { l = r = 0; invalid++; }
                _mixL[i] += l;
                _mixR[i] += r;
                peak = Math.Max(peak, Math.Abs(l));
                peak = Math.Max(peak, Math.Abs(r));
            }
            rt.AddPeak(peak);
            if (invalid > 0)
            {
                ReportInvalid(track, invalid);
                rt.Instrument?.AllNotesOff();
            }
        }

        float bus = _project.MasterVolume;
        // Balance keeps the centre at unity and only turns the far side down.
        float masterLeft = bus * Math.Min(1 - _project.MasterPan, 1);
        float masterRight = bus * Math.Min(1 + _project.MasterPan, 1);
        float meterL = 0;
        float meterR = 0;
        for (int i = 0; i < frames; i++)
        {
            // The click is added after master volume and balance, so the master controls never
            // mute it; the clamp keeps the output within full scale.
            float lOut = Math.Clamp((_mixL[i] + _previewL[i]) * masterLeft + _clickL[i], -1, 1);
            float rOut = Math.Clamp((_mixR[i] + _previewR[i]) * masterRight + _clickR[i], -1, 1);
            if (float.IsNaN(lOut + rOut)) { lOut = rOut = 0; ReportInvalid(null, 1); }
            output[i * 2] = lOut;
            output[i * 2 + 1] = rOut;
            meterL = Math.Max(meterL, Math.Abs(lOut));
            meterR = Math.Max(meterR, Math.Abs(rOut));
        }
        _masterPeak = Math.Max(_masterPeak, Math.Max(meterL, meterR));
    }

    private void ReportInvalid(Track? track, int samples)
    {
        Volatile.Write(ref _lastInvalidTrack, track);
        // This read-then-write is not atomic; it holds because only the audio thread writes the
        // count.
        Volatile.Write(ref _invalidSamples, _invalidSamples + samples);
    }

    public bool IsPreviewing => Volatile.Read(ref _previewAudio) is not null
        || Volatile.Read(ref _previewMidi) is not null;

    public void PreviewAudio(AudioLoopData data, bool loop) => Post(() =>
    {
        StopPreviewNow();
        _previewAudio = data;
        _previewFrame = 0;
        _previewLoop = loop;
    });

    public void PreviewMidi(MidiLoop loop, IInstrument? instrument, int channel, bool repeat) => Post(() =>
    {
        StopPreviewNow();
        _previewInstrument = instrument;
        _previewChannel = channel;
        _previewMidi = loop;
        _previewTick = 0;
        _previewNext = 0;
        _previewLoop = repeat;
    });

    public void StopPreview() => Post(StopPreviewNow);

    public void SetPreviewLoop(bool loop) => Post(() => _previewLoop = loop);

    private void StopPreviewNow()
    {
        for (int i = 0; i < _previewNoteCount; i++)
            _previewInstrument?.Send(MidiMessage.NoteOff(_previewChannel, _previewNotes[i].Pitch, 0));
        _previewNoteCount = 0;
        _previewAudio = null;
        _previewMidi = null;
    }

    // Their own buses, added once a sample: a preview of a track's output through
    // the track's own strip would be inaudible the moment its volume was down.
    private void RenderPreview(int frames)
    {
        Array.Clear(_previewL, 0, frames);
        Array.Clear(_previewR, 0, frames);
        if (Volatile.Read(ref _previewAudio) is { } data)
        {
            float[] samples = data.Samples;
            int length = samples.Length / 2;
            // Interpolation reads one frame past the current one, so the last frame usable as a
            // start is length - 1.
            int bound = length - 1;
            double ratio = (double)data.SampleRate / SampleRate;
            for (int i = 0; i < frames; i++)
            {
                int frame = (int)_previewFrame;
                if (frame >= bound)
                {
                    if (!_previewLoop || length <= 1) { _previewAudio = null; break; }
                    // Wrapping by the bound rather than the length keeps the fractional part and
                    // lets the interpolation land on the frame before the start again.
                    _previewFrame -= bound;
                    frame = (int)_previewFrame;
                    // A ratio larger than the whole sample still overshoots after one wrap; the
                    // preview ends instead of reading out of range.
                    if (frame >= bound) { _previewAudio = null; break; }
                }
                float fraction = (float)(_previewFrame - frame);
                _previewL[i] = samples[frame * 2] + (samples[frame * 2 + 2] - samples[frame * 2]) * fraction;
                _previewR[i] = samples[frame * 2 + 1] + (samples[frame * 2 + 3] - samples[frame * 2 + 1]) * fraction;
                _previewFrame += ratio;
            }
        }
        if (Volatile.Read(ref _previewMidi) is { } midi && _previewInstrument is { } instrument)
        {
            // Advances at the transport's tempo; a repeat releases what is held and starts over.
            double next = _previewTick + frames / Timing.SamplesPerTick(SampleRate, EffectiveBpm);
            SchedulePreview(midi, instrument, next);
            _previewTick = next;
            // A one-shot preview ends only once every held note has been released, so the last
            // notes sound out in full.
            if (_previewTick >= midi.LengthTicks)
            {
                if (_previewLoop)
                {
                    for (int i = 0; i < _previewNoteCount; i++)
                        instrument.Send(MidiMessage.NoteOff(_previewChannel, _previewNotes[i].Pitch, 0));
                    _previewNoteCount = 0;
                    _previewTick -= midi.LengthTicks;
                    _previewNext = 0;
                    SchedulePreview(midi, instrument, _previewTick);
                }
                else if (_previewNoteCount == 0)
                {
                    _previewMidi = null;
                }
            }
        }
        if (_previewInstrument is { } synth)
        {
            synth.Render(_previewSynthL.AsSpan(0, frames), _previewSynthR.AsSpan(0, frames));
            for (int i = 0; i < frames; i++)
            {
                _previewL[i] += _previewSynthL[i];
                _previewR[i] += _previewSynthR[i];
            }
        }
    }

    private void SchedulePreview(MidiLoop loop, IInstrument instrument, double horizon)
    {
        for (int i = _previewNoteCount - 1; i >= 0; i--)
        {
            if (_previewNotes[i].Until <= horizon)
            {
                instrument.Send(MidiMessage.NoteOff(_previewChannel, _previewNotes[i].Pitch, 0));
                // Removing by moving the last entry into the gap keeps the table dense; walking
                // backwards means the moved entry has already been checked.
                _previewNotes[i] = _previewNotes[--_previewNoteCount];
            }
        }
        MidiNote[] notes = loop.Notes;
        while (_previewNext < notes.Length && notes[_previewNext].Start < horizon)
        {
            MidiNote note = notes[_previewNext++];
            // Notes beyond the loop's length are skipped but still advance the index, so they are
            // never looked at again this pass.
            if (note.Start >= loop.LengthTicks) continue;
            // No note without room to remember its off.
            if (_previewNoteCount == MaxPreviewNotes) continue;
            instrument.Send(MidiMessage.NoteOn(_previewChannel, note.Pitch, note.Velocity));
            _previewNotes[_previewNoteCount++] = (note.Pitch, note.Start + note.Length);
        }
    }

    private void StartTransport()
    {
        if (_playing) return;
        // Every cell position in the project is an absolute count of ticks, so a start
        // always begins at tick 0.
        Volatile.Write(ref _position, 0);
        Scene? scene = _pendingScene;
        // The pending scene's tempo is applied on the first tick with the rest of its state;
        // its signature is set now, so the first bar counts with it.
        if (scene is not null) Volatile.Write(ref _sceneSignature, Pack(scene.TimeSignature));
        _bars.Next = ChosenSignature;
        _bars.Reset(0);
        _firstBar = 0;
        _countInEnd = 0;
        // A recording waiting on start counts in from the very first tick.
        if (HasPendingRecord()) StartCountIn(0);
        _playing = true;
        // MIDI Start ahead of the first tick's clock.
        _output.SendClock(new MidiMessage(MidiMessage.Start, 0, 0), TimestampAt(0));
        // Tick 0 is processed here, because ProcessBlock only processes ticks it crosses after the
        // current position.
        ProcessTick(0, 0);
    }

    private void StopTransport()
    {
        foreach (Track track in _tracks)
        {
            TrackRuntime rt = track.Runtime;
            StopLoopNow(track, 0);
            // The position goes back to 0 below: a fading loop goes on from where the stop found it.
            rt.FadingLoopStart -= _position;
            rt.PendingSlot = -1;
            rt.PendingStop = false;
            rt.PendingRecord = false;
        }
        // MIDI Stop only for a transport that was running.
        if (_playing) _output.SendClock(new MidiMessage(MidiMessage.Stop, 0, 0), TimestampAt(0));
        _playing = false;
        _pendingScene = null;
        // Only a scene tempo is dropped; a project tempo already in force is left alone.
        if (_sceneTempo) UseSceneTempo(null);
        Volatile.Write(ref _sceneSignature, 0);
        _firstBar = 0;
        _countInEnd = 0;
        Volatile.Write(ref _position, 0);
        _bars.Next = _project.TimeSignature;
        _bars.Reset(0);
    }

    private void ApplyTempo(double bpm)
    {
        // NaN has no tempo to clamp to. While a scene tempo plays, the project's own is kept.
        if (double.IsNaN(bpm)) return;
        bpm = Timing.ClampBpm(bpm);
        Volatile.Write(ref _bpm, bpm);
        if (!_sceneTempo) _project.Bpm = bpm;
    }

    /// <summary>The tempo of the playing scene, or null to play the project's own again.</summary>
    private void UseSceneTempo(double? bpm)
    {
        _sceneTempo = bpm is not null;
        Volatile.Write(ref _bpm, bpm ?? _project.Bpm);
    }

    /// <summary>The signature this bar and the ones after it count with: the scene's one, or
    /// the project's again. Without one of its own, the bar restarts only when the project's
    /// differs from the running one.</summary>
    private void UseSceneSignature(TimeSignature? signature, long tick)
    {
        Volatile.Write(ref _sceneSignature, Pack(signature));
        if (signature is null && _bars.Signature == _project.TimeSignature) return;
        _bars.RestartBar(tick, ChosenSignature);
    }

    private long TimestampAt(int frameOffset) =>
        _blockTimestamp + (long)(frameOffset * (double)Stopwatch.Frequency / SampleRate);

    private long NextBoundary(long tick) => tick < _countInEnd ? _countInEnd : _bars.NextBoundary(_project.LaunchQuantization, tick);

    internal void ProcessTick(long tick, int frameOffset)
    {
        Track[] tracks = _tracks;
        foreach (Track track in tracks) ReleaseDue(track, tick, frameOffset);
        // Rotated only here, on the grid's own tick, so nothing that plays in the meantime sees
        // the next bar's signature before every tick of the current one has been counted.
        _bars.Next = ChosenSignature;
        _bars.Advance(tick);

        // No new loop, scene or pending state takes effect until the count ends.
        bool counting = tick < _countInEnd;
        // The tick that ends the count-in applies pending launches even when it is not a
        // quantization boundary, so recording begins right where the count ends.
        if (!counting
            && (tick == _countInEnd || _bars.IsBoundary(_project.LaunchQuantization, tick)))
        {
            if (_pendingScene is { } scene)
            {
                UseSceneTempo(scene.Bpm);
                UseSceneSignature(scene.TimeSignature, tick);
                _pendingScene = null;
            }
            foreach (Track track in tracks) ApplyPending(track, tick, frameOffset);
        }

        foreach (Track track in tracks)
        {
            EndRestingTake(track, track.Runtime.BendTake, tick);
            EndRestingTake(track, track.Runtime.ModTake, tick);
            EndRecordingPass(track, tick);
            StopAfterLastPass(track, tick, frameOffset);
            PlayFinal(track, tick, frameOffset);
            TriggerNotes(track, tick, frameOffset);
        }

        TimeSignature signature = _bars.Signature;
        long bar = tick - _bars.BarStart;
        // Beats are counted from the bar's own start, so a bar restarted mid-way by a scene or a
        // count-in clicks its downbeat there.
        if (bar % signature.TicksPerBeat == 0)
        {
            long beat = bar / signature.TicksPerBeat;
            // The count-in clicks whether or not the metronome runs. The downbeat gets the
            // accented click.
            if (counting || _project.Metronome && (!_project.MetronomeWhileRecording || AnyRecording()))
            {
                _metronome.Volume = _project.MetronomeVolume;
                // Trigger levels: 2 on the downbeat, 1 at the start of each beat group, 0 on the
                // other beats.
                _metronome.Trigger(beat == 0 ? 2 : beat % signature.BeatGroup == 0 ? 1 : 0);
            }
            Beat?.Invoke(beat);
        }
        if (tick % Timing.TicksPerClockPulse == 0)
            _output.SendClock(new MidiMessage(MidiMessage.Clock, 0, 0), TimestampAt(frameOffset));
    }

    /// <summary>Applies a track's pending stop or launch at a boundary.</summary>
    private void ApplyPending(Track track, long tick, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PendingStop)
        {
            rt.PendingStop = false;
            // A pass that ends on this tick hands over to its final beat.
            MidiLoop? ending = LoopWithFinalAt(track, tick);
            // The final beat is set after the stop, since StopLoopNow clears it through
            // ReleaseAll.
            StopLoopNow(track, frameOffset, false, null, ending is not null);
            rt.FinalDue = ending;
            return;
        }
        if (rt.PendingSlot == -1) return;
        int slot = rt.PendingSlot;
        bool record = rt.PendingRecord;
        rt.PendingSlot = -1;
        rt.PendingRecord = false;
        MidiLoop? outgoing = LoopWithFinalAt(track, tick);
        // When recording, notes already held stay in Held so that a note struck just before the
        // boundary carries into the new take.
        StopLoopNow(track, frameOffset, record, null, outgoing is not null);
        rt.FinalDue = outgoing;
        Loop? loop = track.GetLoop(slot);
        if (loop is null) return;
        rt.LoopStartTick = tick;
        rt.PlayingSlot = slot;
        // A fade-in count of 0 means an audio loop launched here starts at full level.
        rt.FadeInRemaining = 0;
        rt.Recording = record && loop is MidiLoop;
        rt.RecordingNewLoop = rt.Recording;
        // The pedal was pressed before this very loop began, which is as much a part of its
        // recording as anything played after.
        if (rt.Recording && rt.PedalHeld) StartPedalTake(track, (MidiLoop)loop, tick);
    }

    /// <summary>The playing MIDI loop when this tick closes one of its passes.</summary>
    private static MidiLoop? LoopWithFinalAt(Track track, long tick)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PlayingSlot == -1 || track.GetLoop(rt.PlayingSlot) is not MidiLoop playing) return null;
        long local = tick - rt.LoopStartTick;
        // Tick 0 of a pass is not an end; only a whole number of lengths after the start is.
        return local > 0 && local % playing.LengthTicks == 0 ? playing : null;
    }

    /// <summary>Stops the playing loop now: commits what is being recorded into it, fades an
    /// audio loop out and releases the track's notes.</summary>
    private void StopLoopNow(Track track, int frameOffset, bool keepPendingHeld = false,
        Loop? playing = null, bool keepTails = false)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PlayingSlot != -1)
        {
            Loop? loop = playing ?? track.GetLoop(rt.PlayingSlot);
            if (loop is MidiLoop midi && IsRecording(track, midi)) CommitHeldNotes(track, midi, _position);
            // An audio loop fades out rather than cutting off.
            if (loop is AudioLoop)
            {
                rt.FadingLoop = loop;
                rt.FadingLoopStart = rt.LoopStartTick;
                rt.FadeOutRemaining = FadeFrames;
            }
        }
        if (!keepPendingHeld)
        {
            Array.Clear(rt.Held);
            rt.SkipCount = 0;
        }
        // A pedal pressed without being released is closed here, and belongs to the loop
        // being left.
        CommitPedal(track, _position);
        CommitCurve(track, rt.BendTake);
        CommitCurve(track, rt.ModTake);
        rt.LoopBend = rt.LoopMod = null;
        ReleaseAll(track, frameOffset, keepTails);
        rt.PlayingSlot = -1;
        rt.Recording = false;
        rt.RecordingNewLoop = false;
    }

    /// <summary>Ends a new recording once its first full pass has played, committing what is
    /// still held at the pass's end.</summary>
    private void EndRecordingPass(Track track, long tick)
    {
        TrackRuntime rt = track.Runtime;
        if (!rt.RecordingNewLoop || track.GetLoop(rt.PlayingSlot) is not MidiLoop loop) return;
        if (tick - rt.LoopStartTick < loop.LengthTicks) return;
        CommitHeldNotes(track, loop, rt.LoopStartTick + loop.LengthTicks);
        if (ReferenceEquals(rt.PedalLoop, loop)) CommitPedal(track, rt.LoopStartTick + loop.LengthTicks);
        CommitCurve(track, rt.BendTake);
        CommitCurve(track, rt.ModTake);
        rt.RecordingNewLoop = false;
        rt.Recording = false;
    }

    /// <summary>Stops the playing loop once it has played out its pass count, and lets its
    /// final beat follow. A loop being recorded into is left alone, since its notes are still
    /// arriving.</summary>
    private void StopAfterLastPass(Track track, long tick, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PlayingSlot == -1 || track.GetLoop(rt.PlayingSlot) is not { Passes: { } passes } loop) return;
        long elapsed = tick - rt.LoopStartTick;
        int length = loop.LengthTicks;
        // Stops only on a pass boundary at or after the last counted pass.
        if (elapsed < (long)passes * length || elapsed % length != 0) return;
        if (loop is MidiLoop midi && IsRecording(track, midi)) return;
        rt.PendingStop = false;
        StopLoopNow(track, frameOffset, keepTails: true);
        // After the stop, which clears the final beat.
        rt.FinalDue = loop as MidiLoop;
    }

    /// <summary>Plays a finished loop's own ending until what ended it takes sound itself.</summary>
    private void PlayFinal(Track track, long tick, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.FinalDue is { } after)
        {
            // The final beat starts on this tick, from the centre of the wheel and without modulation.
            rt.FinalDue = null;
            if (after.Final is { } chosen)
            {
                rt.Final = chosen;
                rt.FinalLoop = after;
                rt.FinalStartTick = tick;
                rt.FinalTranspose = TransposeOf(track, after);
                // 8192 is the pitch wheel's centre; a final beat without wheel or CC1 points
                // leaves the loop's values in force.
                rt.FinalBend = MidiControl.Has(chosen.Controls, MidiControl.PitchBend) ? MidiControl.BendCenter : null;
                rt.FinalMod = MidiControl.Has(chosen.Controls, MidiControl.Modulation) ? 0 : null;
            }
        }
        if (rt.Final is not { } final || rt.FinalLoop is not { } master) return;
        long elapsed = tick - rt.FinalStartTick;
        // The final beat is cut at the shorter of its own length and the loop's MaxFinalTicks.
        int limit = Math.Min(final.Length, master.MaxFinalTicks);
        if (elapsed >= limit)
        {
            // The final beat is over: its pedal and curves go with it.
            rt.Final = null;
            rt.FinalLoop = null;
            rt.FinalPedalDown = false;
            rt.FinalBend = rt.FinalMod = null;
            UpdatePedal(track, frameOffset);
            UpdateCurves(track, frameOffset);
            return;
        }
        int pos = (int)elapsed;
        bool? pedal = null;
        MidiControl[] controls = final.Controls;
        for (int i = MidiLoop.LowerBound(controls, pos); i < controls.Length && controls[i].Tick == pos; i++)
        {
            MidiControl control = controls[i];
            switch (control.Number)
            {
                case MidiControl.Sustain: pedal = control.IsDown; break;
                case MidiControl.PitchBend: rt.FinalBend = control.Value; break;
                case MidiControl.Modulation: rt.FinalMod = control.Value; break;
            }
        }
        if (pedal is { } down)
        {
            rt.FinalPedalDown = down;
            UpdatePedal(track, frameOffset);
        }
        UpdateCurves(track, frameOffset);
        TriggerFinalNotes(track, final, pos, master.MaxFinalTicks, tick, frameOffset);
    }

    // Its notes together, so that transposing them onto one pitch remains a chord, and the
    // same capture applies as for the loops they stand in for.
    private void TriggerFinalNotes(Track track, FinalBeat final, int pos, int limit, long tick, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        MidiNote[] notes = final.Notes;
        int at = MidiLoop.LowerBound(notes, pos);
        // Returns at once when no note starts exactly on this tick.
        if (at >= notes.Length || notes[at].Start != pos) return;
        int channel = track.EffectiveChannel;
        MidiLoop? from = rt is { PlayingSlot: not -1 } && tick >= rt.LoopStartTick
            ? track.GetLoop(rt.PlayingSlot) as MidiLoop : null;
        MidiNote[] loopNotes = from?.Notes ?? [];
        // The playing loop's position on this tick, used to find its notes that start together
        // with the final's.
        int loopPosition = from is null ? 0 : (int)((tick - rt.LoopStartTick) % from.LengthTicks);
        int transpose = from is null ? 0 : TransposeOf(track, from);
        // Notes at one pitch and start merge into one, as loud and as long as the longest,
        // and no longer than the final beat may last.
        for (; at < notes.Length && notes[at].Start == pos; at++)
        {
            int raw = notes[at].Pitch;
            int velocity = notes[at].Velocity;
            int played = notes[at].Length;
            for (; at + 1 < notes.Length && notes[at + 1].Start == pos && notes[at + 1].Pitch == raw; at++)
            {
                velocity = Math.Max(velocity, notes[at + 1].Velocity);
                played = Math.Max(played, notes[at + 1].Length);
            }
            played = Math.Min(played, limit - pos);
            int pitch = raw + rt.FinalTranspose;
            // A pitch transposed outside 0 to 127 cannot be sent and is dropped.
            if ((uint)pitch > 127) continue;
            // A note of the playing loop starting here at the same pitch merges into this one
            // and is skipped by the loop.
            for (int i = MidiLoop.LowerBound(loopNotes, loopPosition); i < loopNotes.Length && loopNotes[i].Start == loopPosition; i++)
            {
                if (loopNotes[i].Pitch + transpose != pitch) continue;
                velocity = Math.Max(velocity, loopNotes[i].Velocity);
                played = Math.Max(played, Math.Min(loopNotes[i].Length, from!.LengthTicks - loopPosition));
                rt.AddSkip(loopNotes[i].Pitch, loopPosition);
            }
            // A note already sounding at this pitch is released first, so a retrigger never stacks
            // two of the same key on one channel.
            Release(track, pitch, frameOffset);
            SendToInstrument(track, MidiMessage.NoteOn(channel, pitch, velocity), frameOffset);
            // Once the active table is full, the note is sent but not tracked, so nothing releases
            // it on time.
            if (rt.ActiveCount < rt.Active.Length)
                rt.Active[rt.ActiveCount++] = new TrackRuntime.ActiveNote { Pitch = pitch, Channel = channel, OffTick = tick + played };
        }
    }

    private void TriggerNotes(Track track, long tick, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.PlayingSlot == -1 || track.GetLoop(rt.PlayingSlot) is not MidiLoop loop) return;
        long elapsed = tick - rt.LoopStartTick;
        if (elapsed < 0) return;
        int length = loop.LengthTicks;
        int position = (int)(elapsed % length);
        // Controls at position 0 are the loop's opening settings, including a lack of them.
        PlayControls(track, loop, position, frameOffset);
        MidiNote[] notes = loop.Notes;
        int channel = track.EffectiveChannel;
        int transpose = TransposeOf(track, loop);
        for (int at = MidiLoop.LowerBound(notes, position); at < notes.Length && notes[at].Start == position; at++)
        {
            // A note recorded on this pass has sounded already.
            if (rt.ConsumeSkip(notes[at].Pitch, position)) continue;
            int pitch = notes[at].Pitch + transpose;
            if ((uint)pitch > 127) continue;
            Release(track, pitch, frameOffset);
            SendToInstrument(track, MidiMessage.NoteOn(channel, pitch, notes[at].Velocity), frameOffset);
            // A note running past the end of the pass may ring on for as long as the loop's
            // final beat may last; the pass end is kept so a stop can keep it as a tail.
            int played = Math.Clamp(notes[at].Length, 1, length + loop.MaxFinalTicks - position);
            // PassEnd stays 0 for notes that end inside the pass, which marks them as cut at a
            // stop rather than kept as tails.
            long passEnd = notes[at].End > length ? tick + length - position : 0;
            if (rt.ActiveCount < rt.Active.Length)
                rt.Active[rt.ActiveCount++] = new TrackRuntime.ActiveNote
                {
                    Pitch = pitch, Channel = channel, OffTick = tick + played, PassEnd = passEnd,
                };
        }
    }

    /// <summary>Beats, not notes: a drum's hits never move with the track, and following its
    /// transpose knob up would step past the drumkit's fixed map.</summary>
    private static int TransposeOf(Track track, MidiLoop loop) => track.PlaysDrums ? 0 : loop.Transpose;

    /// <summary>What <paramref name="loop"/>'s controls ask for at <paramref name="pos"/>,
    /// which is the loop's opening settings at 0 — including a loop with none at all, whose
    /// choices would otherwise last over from a longer one just played.</summary>
    private void PlayControls(Track track, MidiLoop loop, int pos, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        // At a pass start the pedal defaults to up, so a loop without pedal points releases a
        // pedal a previous loop left down.
        bool? pedal = pos == 0 ? false : null;
        MidiControl[] controls = loop.Controls;
        if (pos == 0)
        {
            // A fresh pass starts from the centre, rather than wherever a longer loop's last
            // pass happened to leave the wheel.
            rt.LoopBend = MidiControl.Has(controls, MidiControl.PitchBend) ? MidiControl.BendCenter : null;
            rt.LoopMod = MidiControl.Has(controls, MidiControl.Modulation) ? 0 : null;
        }
        for (int i = MidiLoop.LowerBound(controls, pos); i < controls.Length && controls[i].Tick == pos; i++)
        {
            MidiControl control = controls[i];
            switch (control.Number)
            {
                case MidiControl.Sustain: pedal = control.IsDown; break;
                case MidiControl.PitchBend: rt.LoopBend = control.Value; break;
                case MidiControl.Modulation: rt.LoopMod = control.Value; break;
            }
        }
        // Only what the loop's controls ask for moves the pedal.
        if (pedal is { } down) SetPedal(track, down, frameOffset);
        UpdateCurves(track, frameOffset);
    }

    /// <summary>Wheel and CC1: the final beat's curves win over the loop's, and both start
    /// from the centre and zero. Nothing is sent while a live take is being recorded.</summary>
    private void UpdateCurves(Track track, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        int channel = track.EffectiveChannel;
        int bend = rt.FinalBend ?? rt.LoopBend ?? MidiControl.BendCenter;
        // While a take is open the live wheel or CC1 is already reaching the instrument, so the
        // loop's value must not override it.
        if (rt.BendTake.Count == 0 && bend != rt.BendSent)
        {
            rt.BendSent = bend;
            SendToInstrument(track, MidiMessage.PitchBend(channel, bend), frameOffset);
        }
        int mod = rt.FinalMod ?? rt.LoopMod ?? 0;
        if (rt.ModTake.Count == 0 && mod != rt.ModSent)
        {
            rt.ModSent = mod;
            SendToInstrument(track, MidiMessage.ControlChange(channel, MidiControl.Modulation, mod), frameOffset);
        }
    }

    /// <summary>The loop's own pedal state.</summary>
    private void SetPedal(Track track, bool down, int frameOffset)
    {
        track.Runtime.PedalDown = down;
        UpdatePedal(track, frameOffset);
    }

    private void UpdatePedal(Track track, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        // The pedal sent is down while any of the hand, the loop or the final beat holds it, and a
        // change goes out only when that total changes.
        bool down = rt.PedalHeld || rt.PedalDown || rt.FinalPedalDown;
        if (down == rt.PedalSent) return;
        rt.PedalSent = down;
        SendToInstrument(track, MidiMessage.ControlChange(track.EffectiveChannel, MidiControl.Sustain, down ? 127 : 0),
            frameOffset);
    }

    private void SendToInstrument(Track track, MidiMessage message, int frameOffset)
    {
        // Audio tracks take no MIDI, so every note and controller aimed at them is dropped here.
        if (track.Kind != TrackKind.Midi) return;
        if (track.Instrument == InstrumentKind.Internal) track.Runtime.Instrument?.Send(message);
        else _output.SendMidi(track, message, TimestampAt(frameOffset));
    }

    private void ReleaseDue(Track track, long tick, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        for (int i = rt.ActiveCount - 1; i >= 0; i--)
        {
            if (rt.Active[i].OffTick <= tick)
            {
                SendToInstrument(track, MidiMessage.NoteOff(rt.Active[i].Channel, rt.Active[i].Pitch, 0), frameOffset);
                rt.Active[i] = rt.Active[--rt.ActiveCount];
            }
        }
    }

    private void Release(Track track, int pitch, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        for (int i = rt.ActiveCount - 1; i >= 0; i--)
        {
            if (rt.Active[i].Pitch == pitch)
            {
                SendToInstrument(track, MidiMessage.NoteOff(rt.Active[i].Channel, pitch, 0), frameOffset);
                rt.Active[i] = rt.Active[--rt.ActiveCount];
            }
        }
    }

    private void ReleaseAll(Track track, int frameOffset, bool keepTails = false)
    {
        TrackRuntime rt = track.Runtime;
        int kept = 0;
        for (int i = 0; i < rt.ActiveCount; i++)
        {
            var note = rt.Active[i];
            // A note running past its pass end may be kept as a tail, marked as such.
            if (keepTails && note.PassEnd > 0)
            {
                // A PassEnd of -1 marks a note already kept as a tail, so a later stop with
                // keepTails releases it.
                note.PassEnd = TrackRuntime.HeldTail;
                rt.Active[kept++] = note;
            }
            else
            {
                SendToInstrument(track, MidiMessage.NoteOff(note.Channel, note.Pitch, 0), frameOffset);
            }
        }
        rt.ActiveCount = kept;
        // A loop's own ending does not outlive the loop either.
        rt.Final = null;
        rt.FinalLoop = null;
        rt.FinalPedalDown = false;
        rt.FinalBend = rt.FinalMod = null;
        // Clears the loop's own pedal; UpdatePedal still keeps it down if the hand holds it.
        SetPedal(track, false, frameOffset);
        UpdateCurves(track, frameOffset);
    }

    /// <summary>Whether any track is recording.</summary>
    private bool AnyRecording()
        => _tracks.Any(track => IsRecording(track));

    /// <summary>Whether any track is playing a loop.</summary>
    private bool AnyPlaying()
        => _tracks.Any(track => track.Runtime.PlayingSlot != -1);

    /// <summary>Whether any track waits to launch a recording.</summary>
    private bool HasPendingRecord()
        => _tracks.Any(track => track.Runtime.PendingRecord);

    /// <summary>Recording a new loop, or overdubbing an armed track's playing MIDI loop.
    /// Takes the current loop explicitly when the caller has it.</summary>
    private bool IsRecording(Track track, MidiLoop? playing = null)
    {
        TrackRuntime rt = track.Runtime;
        if (rt.Recording) return true;
        if (!_project.Overdub || !track.Armed || rt.PlayingSlot == -1) return false;
        return (playing ?? track.GetLoop(rt.PlayingSlot)) is MidiLoop;
    }

    private void HandleLive(in LiveEvent e, int frameOffset)
    {
        Track track = e.Track;
        TrackRuntime rt = track.Runtime;
        MidiMessage message = e.Message;

        if (message.IsNote) rt.SetLiveKey(message.Data1, message.IsNoteOn);

        // Kept whether or not anything else hears it: a loop started mid-hold has to find the
        // pedal already down, rather than wait for the player to lift it and put it down again.
        if (message.IsControlChange && message.Data1 == MidiControl.Sustain)
        {
            // Values of 64 and above count as down, as on a sustain pedal.
            PlayLivePedal(track, message.Data2 >= 64, frameOffset);
            return;
        }
        if (track.Kind == TrackKind.Midi && track.Instrument == InstrumentKind.Internal)
        {
            rt.Instrument?.Send(message.WithChannel(track.EffectiveChannel));
        }

        // Wheel and CC1 are recorded while the transport runs.
        if (_playing && message.IsPitchBend) RecordCurve(track, rt.BendTake, message.PitchBendValue);
        else if (_playing && message.IsControlChange && message.Data1 == MidiControl.Modulation)
            RecordCurve(track, rt.ModTake, message.Data2);

        if (!_playing || !message.IsNote) return;
        int pitch = message.Data1;
        double at = _position;
        if (message.IsNoteOn)
        {
            long loopStart;
            if (IsRecording(track)) loopStart = rt.LoopStartTick;
            else if (rt.PendingRecord && rt.PendingSlot != -1)
            {
                // A note struck just before a recording launches belongs to it.
                loopStart = NextBoundary((long)Math.Floor(at));
                // A note up to 24 ticks ahead of the boundary is kept; earlier ones go unrecorded.
                if (loopStart - at > 24) return;
            }
            else return;
            rt.Held[pitch] = new TrackRuntime.HeldNote
            {
                Active = true, StartAbs = at, RelStart = at - loopStart, Velocity = message.Data2,
                LoopStart = loopStart,
            };
        }
        else if (rt.Held[pitch].Active)
        {
            // The loop being written to is the one playing, or the one pending when nothing
            // plays yet.
            int slot = rt.PlayingSlot != -1 ? rt.PlayingSlot : rt.PendingSlot;
            if (track.GetLoop(slot) is MidiLoop recording) CommitNote(track, recording, pitch, at);
            rt.Held[pitch].Active = false;
        }
    }

    private void PlayLivePedal(Track track, bool down, int frameOffset)
    {
        TrackRuntime rt = track.Runtime;
        if (down == rt.PedalHeld) return;
        rt.PedalHeld = down;
        UpdatePedal(track, frameOffset);
        if (!down)
        {
            CommitPedal(track, _position);
            return;
        }
        // Nothing to record into until some loop runs.
        if (!_playing || !IsRecording(track)
            || track.GetLoop(rt.PlayingSlot) is not MidiLoop loop) return;
        StartPedalTake(track, loop, _position);
    }

    // Changes in a row fold into one take, committed when the loop or its pass changes or
    // the take is full.
    private void RecordCurve(Track track, CurveTake take, int value)
    {
        TrackRuntime rt = track.Runtime;
        if (!IsRecording(track) || track.GetLoop(rt.PlayingSlot) is not MidiLoop loop) return;
        // A full take is committed and a new one starts at the current point.
        if (take.Count > 0 && (!ReferenceEquals(take.Loop, loop) || take.LoopStart != rt.LoopStartTick || take.Count == CurveTake.Capacity))
        {
            CommitCurve(track, take);
        }
        if (take.Count == 0) { take.Loop = loop; take.LoopStart = rt.LoopStartTick; }
        take.Ticks[take.Count] = _position;
        take.Values[take.Count++] = value;
    }

    /// <summary>A sweep that stops producing points commits where it stopped, so a hand that
    /// rests before moving on records a rest rather than a line across the gap.</summary>
    private static void EndRestingTake(Track track, CurveTake take, long tick)
    {
        // 96 ticks without a new point, one beat at 96 ticks per beat, closes the take.
        if (take.Count > 0 && tick - take.Ticks[take.Count - 1] > Timing.Ppq)
            CommitCurve(track, take);
    }

    /// <summary>One number's take becomes that number's points, replacing whatever the
    /// loop had there before over the span the take covers.</summary>
    private static void CommitCurve(Track track, CurveTake take)
    {
        int count = take.Count;
        take.Count = 0;
        if (count == 0 || take.Loop is not { } loop) return;
        int length = loop.LengthTicks;
        int number = take.Number;
        int start = 0;
        // A take longer than the loop keeps only its last pass's worth of points.
        while (take.Ticks[count - 1] - take.Ticks[start] > length - 1) start++;
        int Rel(int i) => Quantizer.Mod((long)Math.Round(take.Ticks[i] - take.LoopStart), length);
        int from = Rel(start), to = Rel(count - 1);
        // The covered span wraps at the loop boundary, also when it ends where it began.
        bool wraps = to < from || to == from && count - start > 1 && take.Ticks[count - 1] - take.Ticks[start] >= 1;
        bool Covered(int tick) => wraps ? tick >= from || tick <= to : tick >= from && tick <= to;
        var points = new List<MidiControl>(count - start + 1);
        for (int i = start; i < count; i++)
        {
            int tick = Rel(i);
            int value = take.Values[i];
            // Wrapping past the loop start carries the last value over to tick 0; several
            // values at one tick collapse to their last one.
            if (points.Count > 0 && tick < points[^1].Tick && tick > 0)
                points.Add(new MidiControl(0, number, points[^1].Value));
            if (points.Count > 0 && points[^1].Tick == tick)
            {
                points[^1] = points[^1] with { Value = value };
            }
            // Only a changed value is a new point.
            else if (points.Count == 0 || points[^1].Value != value)
                points.Add(new MidiControl(tick, number, value));
        }
        loop.UpdateControls(controls => controls
            .Where(c => c.Number != number || !Covered(c.Tick)).Concat(points));
        // The last value is what was sent; a loop still playing keeps it as its own.
        TrackRuntime rt = track.Runtime;
        int lastValue = take.Values[count - 1];
        bool playing = ReferenceEquals(track.GetLoop(rt.PlayingSlot), loop);
        if (number == MidiControl.PitchBend)
        {
            rt.BendSent = lastValue;
            if (playing) rt.LoopBend = lastValue;
        }
        else
        {
            rt.ModSent = lastValue;
            if (playing) rt.LoopMod = lastValue;
        }
    }

    /// <summary>A take records against the loop it was pressed on and the pass it began in,
    /// so that a pedal held across the boundary still lands where it was pressed.</summary>
    private static void StartPedalTake(Track track, MidiLoop loop, double at)
    {
        TrackRuntime rt = track.Runtime;
        rt.PedalLoop = loop;
        rt.PedalLoopStart = rt.LoopStartTick;
        rt.PedalPressedAt = at;
    }

    /// <summary>A press still open at a loop switch is closed at the moment of the switch:
    /// left running, the next switch back would commit it a second time.</summary>
    private static void CommitPedal(Track track, double endTick)
    {
        TrackRuntime rt = track.Runtime;
        MidiLoop? loop = rt.PedalLoop;
        if (loop is null) return;
        rt.PedalLoop = null;
        int position = Quantizer.Mod((long)Math.Round(rt.PedalPressedAt - rt.PedalLoopStart), loop.LengthTicks);
        // A release at or before the press adds no pedal.
        int length = (int)Math.Round(endTick - rt.PedalPressedAt);
        if (length > 0) loop.AddPedal(position, length);
    }

    private void CommitHeldNotes(Track track, MidiLoop loop, double endTick)
    {
        for (int i = 0; i < 128; i++)
        {
            if (track.Runtime.Held[i].Active)
            {
                CommitNote(track, loop, i, endTick);
                track.Runtime.Held[i].Active = false;
            }
        }
    }

    private void CommitNote(Track track, MidiLoop loop, int pitch, double endTick)
    {
        TrackRuntime rt = track.Runtime;
        TrackRuntime.HeldNote note = rt.Held[pitch];
        // Recorded untransposed, so the loop's transpose applies to it like the rest.
        int raw = pitch - TransposeOf(track, loop);
        if ((uint)raw > 127) return;
        int length = loop.LengthTicks;
        int start = Quantizer.Mod((long)Math.Round(note.RelStart), length);
        // A note is at least 1 tick and at most one loop length, however long it was held.
        int played = Math.Clamp((int)Math.Round(endTick - note.StartAbs), 1, length);
        bool percussion = track.PlaysDrums;
        // A drum hit's length does not follow how long it was held.
        if (percussion) played = DrumHitLength(loop, raw, start, played);
        var recorded = MidiNote.Create(start, played, raw, note.Velocity);
        if (_project.QuantizeOnRecord) recorded = Quantizer.Apply(recorded, _project.RecordQuantize, length);
        if (percussion) AddDrumHit(loop, recorded);
        else loop.AddNote(recorded);

        // A note whose next occurrence is close to when it was played has sounded already,
        // so that occurrence is skipped.
        long trackTick = (long)Math.Floor(_position);
        // If the next time the loop would play this note is less than half a loop after the key
        // was struck, the player has just heard it live, so that playback is skipped once.
        if (NextOccurrence(note.LoopStart, recorded.Start, length, trackTick) - note.StartAbs < length / 2d)
            rt.AddSkip(recorded.Pitch, recorded.Start);
    }

    /// <summary>A drum hit lasts at least <see cref="DrumHit"/> ticks, or as long as it was
    /// held, but no longer than the next hit of the same pitch allows, unless it was held
    /// longer than that.</summary>
    internal static int DrumHitLength(MidiLoop loop, int pitch, int start, int played)
    {
        int length = loop.LengthTicks;
        int nearest = Math.Max(played, DrumHit);
        foreach (MidiNote other in loop.Notes)
        {
            if (other.Pitch != pitch) continue;
            // The distance forward to the other hit, wrapping around the loop; a hit at the same
            // start gives 0 and is ignored.
            int after = Quantizer.Mod(other.Start - start, length);
            if (after > 0) nearest = Math.Min(nearest, after);
        }
        // Held longer than the gap to the next hit, the held length is kept.
        return Math.Max(played, nearest);
    }

    /// <summary>
    /// Adds a drum hit, shortening short hits of the same pitch that would otherwise run into it.
    /// </summary>
    private static void AddDrumHit(MidiLoop loop, MidiNote note)
    {
        int length = loop.LengthTicks;
        loop.Update(notes => notes
            .Select(other => other.Pitch != note.Pitch || other.Length > DrumHit ? other
                : Quantizer.Mod(note.Start - other.Start, length) is var apart && apart > 0 && other.Length > apart
                    ? other with { Length = apart } : other)
            .Append(note));
    }

    /// <summary>
    /// Of the occurrences of a pass running from <paramref name="loopStart"/> at
    /// <paramref name="pos"/>, the first after <paramref name="current"/>.
    /// </summary>
    private static long NextOccurrence(long loopStart, int pos, int length, long current)
    {
        long first = loopStart + pos;
        if (first > current) return first;
        // Worked numbers: first at 100, current 500, length 384 gives passes 2 and 868, the first
        // occurrence after 500.
        long passes = (current - first) / length + 1;
        return first + passes * length;
    }
}
