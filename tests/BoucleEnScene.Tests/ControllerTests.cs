/*
 * Tests controller definitions through LiveSession. JSON files are written into a temporary user
 * folder and loaded, then the tests check several things: how broken files are reported, how a
 * shipped preset is copied and restored, how grid pads launch loops and light up by slot state,
 * how a track mode falls back, how associations are written and learned from notes, knobs and
 * keys, and how they survive a project round trip. FakeMidiBackend, at the end, is a single
 * device: the test plays its input by hand, and its output records every message so the tests can
 * poll for the LED messages a surface sends.
 */
using System.Diagnostics;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

/// <summary>Fichiers contrôleurs, grille, apprentissage et associations, par la session.</summary>
public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// One folder per test instance; Dispose removes it with everything written under it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("controller-tests").FullName;
    private string User => Path.Combine(_dir, "utilisateur");

    /// <summary>
    /// The user folder must exist before the tests write controller files into it.
    /// </summary>
    public ControllerTests() => Directory.CreateDirectory(User);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A session on the given backend, reading the shipped controllers or none.</summary>
    private LiveSession Open(IMidiBackend backend, bool shipped = false)
    {
        var session = new LiveSession(new AppSettings(), backend, 48000, TimeSpan.Zero);
        // With shipped set, null is passed, and the shipped presets are read, which the preset
        // test relies on. Otherwise a folder that is never created is given in their place.
        session.ReloadControllers(shipped ? null : Path.Combine(_dir, "livres"), User, Path.Combine(_dir, "associations.json"));
        return session;
    }

    /// <summary>Runs the engine's queued commands, as the audio callback does.</summary>
    private static void Step(LiveSession session) => session.Engine.Process(new float[512], 0);

    /// <summary>
    /// A 2×2 grid whose notes start at 36, with one LED value for each slot state. The grid tests
    /// expect 5 for a stopped loop and 9 for a queued one.
    /// </summary>
    private const string Pads = """
        {
          "name": "Pads",
          "match": { "input": "^Pads$" },
          "grid": { "rows": 2, "columns": 2, "firstNote": 36,
                    "leds": { "empty": { "value": 0 }, "stopped": { "value": 5 }, "queued": { "value": 9 }, "playing": { "value": 21 } } }
        }
        """;

    [Fact]
    public void BadFiles_GiveInvalidControllersWithTheirErrors()
    {
        // Cut off mid-object, so the file cannot be parsed. With no name read, its status goes by
        // the file name, tronque.
        File.WriteAllText(Path.Combine(User, "tronque.json"), "{ \"name\": \"Tronqué\", ");
        // Parses, but breaks three rules: an unbalanced regex, a note number above 127 and an
        // unknown action. The count of 3 below depends on all three.
        File.WriteAllText(Path.Combine(User, "faux.json"),
            """{ "name": "Faux", "match": { "input": "(" }, "controls": [ { "type": "note", "number": 200, "action": "voler" } ] }""");
        // The example the user folder receives is valid and switched off.
        File.Copy(Path.Combine(ControllerLibrary.BuiltInDirectory, "_modele.json.txt"), Path.Combine(User, "exemple.json"));
        using var session = Open(new NullMidiBackend());

        var truncated = Assert.Single(session.ControllerStatuses, s => s.Controller.Name == "tronque");
        Assert.False(truncated.Controller.IsValid);
        Assert.StartsWith("Fichier invalide", truncated.Message);
        var wrong = Assert.Single(session.Controllers, c => c.Name == "Faux").Errors;
        Assert.Equal(3, wrong.Count);
        Assert.Contains(wrong, e => e.Contains("voler"));
        var example = Assert.Single(session.ControllerStatuses, s => s.Controller.Name.StartsWith("Exemple"));
        Assert.True(example.Controller.IsValid, string.Join(" · ", example.Controller.Errors));
        Assert.False(example.Enabled);
    }

    [Fact]
    public void ShippedPreset_IsCopiedForEditingThenRestored()
    {
        using var session = Open(new NullMidiBackend(), shipped: true);
        var preset = Assert.Single(session.Controllers, c => c.BuiltIn && c.Name == "APC mini");
        Assert.True(preset.IsValid, string.Join(" · ", preset.Errors));

        // EditableFile puts a copy in the user folder. After a reload, the entry under the
        // preset's name is that copy, no longer marked built in.
        ControllerLibrary.EditableFile(preset, User);
        session.ReloadControllers();
        var copy = Assert.Single(session.Controllers, c => c.Name == preset.Name);
        Assert.False(copy.BuiltIn);

        // After RestorePreset and a reload, the single entry under that name is the shipped preset
        // again.
        ControllerLibrary.RestorePreset(copy);
        session.ReloadControllers();
        Assert.True(Assert.Single(session.Controllers, c => c.Name == preset.Name).BuiltIn);
    }

    [Fact]
    public void GridPad_LaunchesItsLoopAndLightsBySlotState()
    {
        File.WriteAllText(Path.Combine(User, "pads.json"), Pads);
        var backend = new FakeMidiBackend("Pads");
        using var session = Open(backend);
        // An empty MIDI loop in track 0, scene 1 leaves that slot stopped, so its pad should light
        // with value 5.
        session.CreateMidiLoop(0, 0, 1);

        // Origin bottom left: the top row, scene 1, holds notes 38 and 39.
        Assert.True(SpinWait.SpinUntil(() => backend.Output.Sent(MidiMessage.NoteOn(0, 38, 5)), 3000));
        backend.Input.Play(MidiMessage.NoteOn(0, 38, 127));
        // Step runs the launch command that the pad press queued.
        Step(session);

        // PendingSlot 0 means the launch waits for its boundary, which the queued LED value 9 then
        // shows.
        Assert.Equal(0, session.Project.Tracks[0].Runtime.PendingSlot);
        Assert.True(SpinWait.SpinUntil(() => backend.Output.Sent(MidiMessage.NoteOn(0, 38, 9)), 3000));
    }

    [Fact]
    public void GridPadOnChannelTwo_LightsAgainAfterGoingDark()
    {
        // No "empty" light: an empty slot turns its pad off on the grid's channel.
        File.WriteAllText(Path.Combine(User, "pads.json"), """
            { "name": "Pads", "match": { "input": "^Pads$" },
              "grid": { "rows": 2, "columns": 2, "firstNote": 36, "channel": 2, "leds": { "stopped": { "value": 5 } } } }
            """);
        var backend = new FakeMidiBackend("Pads");
        using var session = Open(backend);
        // MidiMessage channels count from zero, so the grid's channel 2 appears as 1 in the dark
        // message.
        var (lit, dark) = (MidiMessage.NoteOn(0, 38, 5), MidiMessage.NoteOn(1, 38, 0));
        session.CreateMidiLoop(0, 0, 1);
        Assert.True(SpinWait.SpinUntil(() => backend.Output.Times(lit) == 1, 3000));
        // Counted first, since dark messages may already have gone out while the empty slots were
        // drawn.
        int darkBefore = backend.Output.Times(dark);
        session.DeleteLoop(0, 0);
        Assert.True(SpinWait.SpinUntil(() => backend.Output.Times(dark) > darkBefore, 3000));
        session.CreateMidiLoop(0, 0, 1);
        // A second lit message shows that the pad lights again after going dark, even though the
        // same value was sent before.
        Assert.True(SpinWait.SpinUntil(() => backend.Output.Times(lit) == 2, 3000));
    }

    [Fact]
    public void TrackMode_FallsBackToTheFirstWhenTheMapLosesIt()
    {
        // MODES is filled with the list each step needs; note 50 selects the mute mode.
        const string modes = """
            { "name": "Modes", "match": { "input": "^Pads$" }, "trackModes": [MODES],
              "controls": [ { "type": "note", "number": 50, "action": "trackMode:mute" } ] }
            """;
        File.WriteAllText(Path.Combine(User, "modes.json"), modes.Replace("MODES", "\"loopStop\", \"solo\", \"mute\""));
        var backend = new FakeMidiBackend("Pads");
        using var session = Open(backend);
        var surface = session.Surfaces.OfType<MappedSurface>().Single();
        // Play raises the message on this thread, and the mode is checked at once with no waiting.
        backend.Input.Play(MidiMessage.NoteOn(0, 50, 127));
        Assert.Equal("mute", surface.TrackMode);

        File.WriteAllText(Path.Combine(User, "modes.json"), modes.Replace("MODES", "\"loopStop\""));
        // The new definition's list lacks mute, so after Replace the current mode falls back to
        // the first one, loopStop.
        surface.Replace(CompiledController.Load(Path.Combine(User, "modes.json"), false));
        Assert.Equal("loopStop", surface.TrackMode);
    }

    [Fact]
    public void WrittenAssociations_KeepNumberListsAndRanges()
    {
        var path = Path.Combine(User, "liste.json");
        File.WriteAllText(path, """{ "name": "Liste", "match": { "input": "^Pads$" } }""");
        // The first association lists two CC numbers, one action each, with a value range. The
        // second gives note 36 with a count of four, covering notes 36 to 39.
        ControllerFileWriter.WriteAssociations(path,
        [
            new ControlDefinition { Type = "cc", Numbers = [20, 21], Action = new StringList(["trackVolume:1", "trackVolume:2"]), Min = 0.2, Max = 0.8, Step = 0.1 },
            new ControlDefinition { Type = "note", Number = 36, Count = 4, Action = new StringList(["trackStop:1", "trackStop:2", "trackStop:3", "trackStop:4"]) },
        ]);

        var written = CompiledController.Load(path, false);
        Assert.True(written.IsValid, string.Join(" · ", written.Errors));
        var (list, counted) = (written.Definition.Associations[0], written.Definition.Associations[1]);
        Assert.Equal([20, 21], list.Numbers);
        Assert.Equal((0.2, 0.8, 0.1), (list.Min, list.Max, list.Step));
        Assert.Equal(4, counted.Count);
        // 2 listed CCs plus 4 counted notes make 6 MIDI sources.
        Assert.Equal(6, written.AssociatedMidi.Count);
    }

    [Fact]
    public void LearnedNoteCcAndKey_TriggerTheirActions()
    {
        File.WriteAllText(Path.Combine(User, "pads.json"), Pads);
        var backend = new FakeMidiBackend("Pads");
        using var session = Open(backend);
        var learned = new List<LearnedAssociation>();
        session.AssociationLearned += learned.Add;
        session.LearnMode = true;

        session.LearnTarget = new LearnTarget(BindingAction.TempoUp);
        // This first note binds TempoUp.
        backend.Input.Play(MidiMessage.NoteOn(0, 60, 100));
        // A continuous setting waits for a knob: a note does not end the round.
        session.LearnTarget = new LearnTarget(BindingAction.MasterVolume);
        backend.Input.Play(MidiMessage.NoteOn(0, 61, 100));
        Assert.NotNull(session.LearnTarget);
        // The CC ends the round and binds the master volume.
        backend.Input.Play(MidiMessage.ControlChange(0, 7, 64));
        session.LearnTarget = new LearnTarget(BindingAction.Metronome);
        Assert.True(session.LearnKey("M"));
        // The two port messages are credited to the matching Pads controller, and the key to the
        // computer keyboard.
        Assert.Equal(new[] { "Pads", "Pads", LiveSession.ComputerKeyboard }, learned.Select(a => a.Controller));

        // With learn mode off, the same inputs act: the note raises the tempo, CC 7 at 0 sets
        // master volume to 0, and M turns the metronome on. Step runs the queued engine commands.
        session.LearnMode = false;
        double bpm = session.Engine.Bpm;
        backend.Input.Play(MidiMessage.NoteOn(0, 60, 100));
        backend.Input.Play(MidiMessage.ControlChange(0, 7, 0));
        Assert.True(session.HandleKey("M", true));
        Step(session);

        // The expected value shows that TempoUp rounds the tempo before adding one.
        Assert.Equal(Math.Round(bpm) + 1, session.Engine.Bpm);
        Assert.Equal(0f, session.Project.MasterVolume);
        Assert.True(session.Project.Metronome);
    }

    [Fact]
    public async Task Associations_ReadBackAsSavedInProjectAndDefaults()
    {
        // No controller file matches this port name, so what is learned is kept by port, with a
        // null controller.
        var backend = new FakeMidiBackend("Clavier MIDI");
        using var session = Open(backend);
        session.LearnMode = true;
        session.LearnTarget = new LearnTarget(BindingAction.TempoUp);
        backend.Input.Play(MidiMessage.NoteOn(0, 60, 100));
        session.LearnTarget = new LearnTarget(BindingAction.Metronome);
        session.LearnKey("M");
        session.LearnMode = false;
        var saved = Sources(session.Project);
        List<(string?, string?, string)> expected = [(null, "Clavier MIDI", "note 60 (C4)"), (LiveSession.ComputerKeyboard, null, "touche M")];
        Assert.Equal(expected, saved);

        var path = Path.Combine(_dir, "projet.bes");
        session.SaveProject(path);
        // Saved as defaults too, so the NewProject at the end starts with the same associations.
        session.SaveDefaultAssociations();
        await session.OpenProjectAsync(path);
        Assert.Equal(saved, Sources(session.Project));
        // The port's association still plays once read back.
        double bpm = session.Engine.Bpm;
        backend.Input.Play(MidiMessage.NoteOn(0, 60, 100));
        Step(session);
        Assert.Equal(Math.Round(bpm) + 1, session.Engine.Bpm);

        session.NewProject();
        Assert.Equal(saved, Sources(session.Project));
    }

    /// <summary>
    /// Flattens every association set into (controller, port, description) tuples, so saved and
    /// reloaded sets compare by value and in order.
    /// </summary>
    internal static List<(string?, string?, string)> Sources(Project project)
        => project.Associations!.SelectMany(s => s.Items.Select(i => (s.Controller, s.Port, AssociationFormat.Describe(i)))).ToList();
}

/// <summary>Un appareil MIDI de test : une entrée où l'on joue, une sortie qui garde ce qu'elle reçoit.</summary>
internal sealed class FakeMidiBackend(string name) : IMidiBackend
{
    /// <summary>
    /// Input and output share one port id and name, so the device shows up as a single controller
    /// on both sides.
    /// </summary>
    public readonly FakeMidiInput Input = new(new MidiPortInfo("20:0", name));
    public readonly FakeMidiOutput Output = new(new MidiPortInfo("20:0", name));
    public string Name => "Test";
    public IReadOnlyList<MidiPortInfo> GetInputPorts() => [Input.Port];
    public IReadOnlyList<MidiPortInfo> GetOutputPorts() => [Output.Port];
    /// <summary>
    /// Any port opens these same instances, so the test's Input and Output are the ones the session
    /// uses.
    /// </summary>
    public IMidiInput OpenInput(MidiPortInfo port) => Input;
    public IMidiOutput OpenOutput(MidiPortInfo port) => Output;
    /// <summary>
    /// Ports never change, so subscribing does nothing.
    /// </summary>
    public event Action<Func<MidiPortInfo, bool>>? PortsChanged { add { } remove { } }
    public void Dispose() { }
}

internal sealed class FakeMidiInput(MidiPortInfo port) : IMidiInput
{
    public MidiPortInfo Port => port;
    public event MidiMessageHandler? MessageReceived;
    /// <summary>
    /// Raises the message synchronously on the caller's thread, stamped with the current Stopwatch
    /// timestamp.
    /// </summary>
    public void Play(MidiMessage message) => MessageReceived?.Invoke(this, message, Stopwatch.GetTimestamp());
    public void Dispose() { }
}

internal sealed class FakeMidiOutput(MidiPortInfo port) : IMidiOutput
{
    private readonly List<MidiMessage> _sent = [];
    public MidiPortInfo Port => port;
    /// <summary>
    /// The lock guards the list in case messages are sent on a different thread from the one
    /// polling Sent or Times.
    /// </summary>
    public void Send(MidiMessage message) { lock (_sent) _sent.Add(message); }
    public void SendRaw(ReadOnlySpan<byte> bytes) { }
    public bool Sent(MidiMessage message) => Times(message) > 0;
    /// <summary>
    /// Counts equal messages, so a test can wait for the nth time an LED value was sent.
    /// </summary>
    public int Times(MidiMessage message) { lock (_sent) return _sent.Count(message.Equals); }
    public void Dispose() { }
}
