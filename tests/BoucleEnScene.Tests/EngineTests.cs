/*
 * Tests the live engine's timing with no audio device. Each test builds a project, drives
 * LiveEngine by calling Process block after block through RunTo, and checks slot state, tempo,
 * recorded notes, clock output or loudness at chosen ticks. Rate, RunTo and Step are shared with
 * AudioTests, which imports them statically. Instrument and Output record what the engine sends to
 * a track's instrument and to the clock output, so the order and count of messages can be
 * asserted.
 */
using System.Diagnostics;
using BoucleEnScene.Core.Audio;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Core.Sync;
using BoucleEnScene.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

public class EngineTests
{
    /// <summary>At 48000 Hz and 120 BPM a tick is 250 frames, so each block below is one tick.</summary>
    internal const int Rate = 48000;

    /// <summary>Runs the engine block by block until it has processed <paramref name="tick"/>; returns the
    /// loudest sample it played meanwhile.</summary>
    internal static float RunTo(LiveEngine engine, double tick)
    {
        // 500 floats are 250 stereo frames: one tick at 120 BPM, but more or less than a tick at
        // other tempos.
        var buffer = new float[500];
        float peak = 0;
        // The guard stops after 100000 blocks, so a transport that never reaches the tick ends the
        // loop instead of hanging the test.
        for (int guard = 0; engine.Position < tick && guard < 100_000; guard++)
        {
            engine.Process(buffer, 0);
            foreach (float sample in buffer) peak = Math.Max(peak, Math.Abs(sample));
        }
        return peak;
    }

    internal static void Step(LiveEngine engine) => engine.Process(new float[500], 0);

    private static (LiveEngine Engine, Project Project, Track[] Tracks) Setup(int trackCount, IEngineOutput? output = null)
    {
        // Two empty slots per track and two scenes, matching the indexes the tests use.
        Track[] tracks = [.. Enumerable.Range(0, trackCount).Select(_ => new Track { Slots = new Loop?[2] })];
        var project = new Project { Tracks = tracks, Scenes = [new Scene(), new Scene()] };
        return (new LiveEngine(project, Rate, output), project, tracks);
    }

    /// <summary>
    /// 384 ticks is one 4/4 bar at 96 ticks a beat.
    /// </summary>
    private static MidiLoop Loop(params MidiNote[] notes) => new() { LengthTicks = 384, Notes = notes };

    private static void Strike(LiveEngine engine, Track track, int pitch, double from, double to)
    {
        // Holds a live note from tick from to tick to; the final Step lets the note-off be
        // processed before the caller checks.
        RunTo(engine, from);
        engine.SendLive(track, MidiMessage.NoteOn(0, pitch, 100), 0);
        RunTo(engine, to);
        engine.SendLive(track, MidiMessage.NoteOff(0, pitch), 0);
        Step(engine);
    }

    private sealed class Instrument : IInstrument
    {
        public readonly List<int> NoteOns = [];
        /// <summary>
        /// Keeps only note-on pitches, in the order received.
        /// </summary>
        public void Send(MidiMessage message) { if (message.IsNoteOn) NoteOns.Add(message.Data1); }
        public void Render(Span<float> left, Span<float> right) { }
        public void AllNotesOff() { }
    }

    private sealed class Output : IEngineOutput
    {
        public readonly List<byte> Clock = [];
        public void SendMidi(Track track, MidiMessage message, long timestamp) { }
        /// <summary>
        /// Keeps the status byte of each clock message, so start, pulses and stop can be counted.
        /// </summary>
        public void SendClock(MidiMessage message, long timestamp) => Clock.Add(message.Status);
    }

    [Theory]
    [InlineData(LaunchQuantization.None, 101)]
    [InlineData(LaunchQuantization.Beat, 192)]
    [InlineData(LaunchQuantization.Bar, 384)]
    [InlineData(LaunchQuantization.TwoBars, 768)]
    public void LaunchStartsOnTheNextBoundary(LaunchQuantization quantization, long expected)
    {
        // Track 0 starts the transport, and track 1 is launched at tick 100. With no quantization
        // it starts on the next tick, 101; otherwise on the next multiple of 96, 384 or 768.
        var (engine, project, tracks) = Setup(2);
        project.LaunchQuantization = quantization;
        tracks[0].SetLoop(0, Loop());
        tracks[1].SetLoop(0, Loop());
        engine.LaunchLoop(tracks[0], 0);
        RunTo(engine, 100);
        engine.LaunchLoop(tracks[1], 0);
        RunTo(engine, expected - 1);
        Assert.Equal(-1, tracks[1].Runtime.PlayingSlot);
        RunTo(engine, expected);
        Assert.Equal(0, tracks[1].Runtime.PlayingSlot);
        Assert.Equal(expected, tracks[1].Runtime.LoopStartTick);
    }

    [Fact]
    public void SceneSetsItsTempoAndSignatureOnTheBoundaryUntilStop()
    {
        var (engine, project, tracks) = Setup(1);
        // Scene 1 sets 90 BPM and 3/4. Launched at tick 100, it takes effect on the bar at 384.
        project.Scenes = [new Scene(), new Scene { Bpm = 90, TimeSignature = new TimeSignature(3, 4) }];
        tracks[0].SetLoop(0, Loop());
        tracks[0].SetLoop(1, Loop());
        engine.LaunchScene(0);
        RunTo(engine, 100);
        engine.LaunchScene(1);
        RunTo(engine, 383);
        Assert.Equal(120, engine.Bpm);
        RunTo(engine, 384);
        Assert.Equal(90, engine.Bpm);
        Assert.Equal(new TimeSignature(3, 4), engine.Signature);
        // A 3/4 bar is 288 ticks, so the next bar starts at 672.
        RunTo(engine, 384 + 288);
        Assert.Equal(384 + 288, engine.BarStart);
        engine.Stop();
        Step(engine);
        // After Stop the tempo is the project's 120 BPM again.
        Assert.Equal(120, engine.Bpm);
    }

    [Fact]
    public void CountInClicksWholeBarsFromTheArmThenRecordingStarts()
    {
        var (engine, project, tracks) = Setup(1);
        project.CountInBars = 1;
        project.LaunchQuantization = LaunchQuantization.None;
        tracks[0].Armed = true;
        var loop = Loop();
        tracks[0].SetLoop(0, loop);
        engine.Play();
        Assert.Equal(0, RunTo(engine, 100));
        // Armed and launched at tick 100 with no quantization, the count-in bar runs from 101 to
        // 485 and is shown as bar -1.
        engine.LaunchLoop(tracks[0], 0, true);
        RunTo(engine, 101);
        Assert.Equal("-1.1.1", engine.FormatPosition());
        // The count clicks with the metronome off, and what is played during it is not recorded.
        Strike(engine, tracks[0], 50, 200, 220);
        Assert.True(RunTo(engine, 484) > 0);
        Assert.Equal(-1, tracks[0].Runtime.PlayingSlot);
        RunTo(engine, 485);
        Assert.True(tracks[0].Runtime.Recording);
        Assert.Equal(485, tracks[0].Runtime.LoopStartTick);
        Assert.Equal("1.1.1", engine.FormatPosition());
        RunTo(engine, 485 + 384);
        // A whole loop later, the note struck during the count-in is still not in the loop.
        Assert.Empty(loop.Notes);
    }

    [Fact]
    public void KeyboardRecordingIntoAnArmedTrackAfterTheCountIn()
    {
        using var session = new LiveSession(new AppSettings(), new NullMidiBackend(), Rate, TimeSpan.Zero);
        session.Project.CountInBars = 1;
        var track = session.Project.Tracks[1];
        track.Armed = true;
        session.TriggerSlot(1, 0);
        session.TogglePlay();
        RunTo(session.Engine, 500);
        // Played at tick 500, which is 116 ticks after the take's start at 384; the nearest step
        // on the 24-tick grid is 120.
        session.PlayLive(MidiMessage.NoteOn(0, 60, 100), 0);
        RunTo(session.Engine, 530);
        session.PlayLive(MidiMessage.NoteOff(0, 60), 0);
        // By tick 1152 the take has ended and slot 0 plays what was recorded.
        RunTo(session.Engine, 384 + 768);
        var note = Assert.Single(((MidiLoop)track.GetLoop(0)!).Notes);
        // 116 ticks into the take, snapped to the 24-tick grid.
        Assert.Equal((60, 120), (note.Pitch, note.Start));
        Assert.False(track.Runtime.Recording);
        Assert.Equal(0, track.Runtime.PlayingSlot);
    }

    [Fact]
    public void OverdubLayersOntoThePlayingLoopOfAnArmedTrack()
    {
        var (engine, project, tracks) = Setup(1);
        tracks[0].Armed = true;
        // Note 48 at tick 0, 96 ticks long.
        var loop = Loop(MidiNote.Create(0, 96, 48, 100));
        tracks[0].SetLoop(0, loop);
        engine.LaunchLoop(tracks[0], 0);
        // The track is armed but overdub is off, so this note at tick 100 is not added.
        Strike(engine, tracks[0], 62, 100, 120);
        project.Overdub = true;
        Strike(engine, tracks[0], 64, 200, 220);
        // The note struck at 200 lands at 192, the nearest 24-tick step.
        Assert.Equal(new[] { (48, 0), (64, 192) }, loop.Notes.Select(n => (n.Pitch, n.Start)));
    }

    [Fact]
    public void LoopStopsAfterItsPassesAndPlaysItsFinal()
    {
        var (engine, _, tracks) = Setup(1);
        var instrument = new Instrument();
        tracks[0].Runtime.Instrument = instrument;
        var loop = Loop(MidiNote.Create(0, 96, 60, 100));
        // Two passes of 384 ticks end the loop at tick 768, after which the final beat plays its
        // note 72.
        loop.Passes = 2;
        loop.Final = new FinalBeat { Notes = [MidiNote.Create(0, 96, 72, 100)] };
        tracks[0].SetLoop(0, loop);
        engine.LaunchLoop(tracks[0], 0);
        RunTo(engine, 767);
        Assert.Equal(0, tracks[0].Runtime.PlayingSlot);
        RunTo(engine, 800);
        Assert.Equal(-1, tracks[0].Runtime.PlayingSlot);
        // Note 60 once per pass, then the final's 72.
        Assert.Equal(new[] { 60, 60, 72 }, instrument.NoteOns);
    }

    [Fact]
    public void ClockOutSendsStartPulsesAndStop()
    {
        var output = new Output();
        // The transport runs from tick 0 to 384, then Stop; the Step after it lets the stop
        // message go out.
        var (engine, _, _) = Setup(1, output);
        engine.Play();
        RunTo(engine, 384);
        engine.Stop();
        Step(engine);
        Assert.Equal(0xFA, output.Clock[0]);
        // 24 pulses a quarter note: ticks 0 to 384 inclusive, every 4.
        Assert.Equal(97, output.Clock.Count(status => status == 0xF8));
        Assert.Equal(0xFC, output.Clock[^1]);
    }

    [Fact]
    public void ExternalClockStartsSetsTempoAndStopsTheTransport()
    {
        var (engine, _, _) = Setup(1);
        var clock = new MidiClockReceiver(engine);
        clock.Handle(new MidiMessage(0xFA), 0);
        // At 100 BPM a beat lasts 0.6 s, so the 24 pulses of a quarter note come every 25 ms,
        // given here in Stopwatch ticks.
        long pulse = Stopwatch.Frequency * 60 / (100 * 24);
        for (int i = 0; i < 24; i++) clock.Handle(new MidiMessage(0xF8), i * pulse);
        Step(engine);
        Assert.True(engine.IsPlaying);
        // Compared to one decimal place.
        Assert.Equal(100, engine.Bpm, 1);
        clock.Handle(new MidiMessage(0xFC), 0);
        Step(engine);
        Assert.False(engine.IsPlaying);
    }

    [Fact]
    public async Task DemoSceneSoundsThroughTheSoundFont()
    {
        using var session = new LiveSession(new AppSettings(), new NullMidiBackend(), Rate, TimeSpan.Zero);
        session.NewProject(DemoStyle.PopRock);
        await session.LoadSoundFontAsync(SoundFontBank.FindDefault()!);
        var before = session.Project.Tracks[0].Runtime.Instrument;
        // A bank loaded again reaches the tracks that already have an instrument.
        await session.LoadSoundFontAsync(SoundFontBank.FindDefault()!);
        Assert.NotSame(before, session.Project.Tracks[0].Runtime.Instrument);
        session.LaunchScene(0);
        // Scene 0 must reach a peak above 0.01 within its first bar.
        Assert.True(RunTo(session.Engine, 384) > 0.01f);
    }
}
