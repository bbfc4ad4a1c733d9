/*
 * Routes incoming MIDI notes and controllers, computer keys and OSC addresses through a compiled
 * controller map to actions on a live session, and paints the resulting state back onto the
 * hardware's lights. Input arrives through Handle, HandleKey or HandleOsc and is matched first
 * against fixed associations, then against the layout. Run then picks the shift or normal action
 * and passes it to Continuous for knob values or to Trigger for presses. Grid pads go through
 * PressPad, offset by the bank window held in TrackOffset and SceneOffset. Update, at the end of
 * each tick, recomputes the lights from session state and sends only those whose value changed,
 * using the _leds cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Control;

/// <summary>
/// A control surface driven by a compiled controller definition. It turns MIDI, keyboard and OSC
/// input into actions on the <see cref="LiveSession" />. At the end of every tick it shows its
/// state on the hardware over MIDI.
/// </summary>
public sealed class MappedSurface : IControlSurface
{
    /// <summary>
    /// Relative notches needed per unit on a control without an explicit step.
    /// </summary>
    private const int NotchesPerUnit = 5;

    private readonly LiveSession _session;
    /// <summary>
    /// Swapped as a whole by Replace. Input handling and Update read it while holding _lock.
    /// </summary>
    private CompiledController _controller;
    private readonly string _inputPort;
    private readonly IMidiOutput _output;
    /// <summary>
    /// True while a control whose action is Shift is held: its press sets the flag and its release
    /// clears it.
    /// </summary>
    private bool _shift;
    /// <summary>
    /// Index into the map's TrackModes, kept in range by Replace and by the TrackMode action.
    /// </summary>
    private int _trackMode;
    private string _knobPage;
    /// <summary>
    /// Handle, HandleKey, HandleOsc, Replace, Update and ClearLeds all take this lock before
    /// touching the map or the surface state.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Last value sent per light, packing channel and value together (see Set), so a light that has
    /// not changed is not sent again.
    /// </summary>
    private readonly Dictionary<MidiKey, int> _leds = [];
    /// <summary>
    /// Unrounded value of each MIDI controller number per track. It is the starting point for
    /// relative turns in SendControlChange.
    /// </summary>
    private readonly Dictionary<(Track Track, int Number), double> _ccValues = [];

    // The last raw value seen per associated absolute controller. A jump across nearly its whole
    // range shows that the controller is really an endless encoder.
    private readonly Dictionary<MidiKey, int> _lastKnobValues = [];
    // Once a knob is found to be endless, it is read as relative from then on.
    private readonly HashSet<MidiKey> _endlessKnobs = [];
    // Movement smaller than one step, kept per entry, action and track.
    private readonly Dictionary<(ControlEntry Entry, ControlActionKind Kind, int Track), int> _pendingNotches = [];

    /// <summary>
    /// Sends the map's init messages first, then turns every known light off so the hardware starts
    /// blank. With no output, nothing is sent at all.
    /// </summary>
    public MappedSurface(LiveSession session, CompiledController controller, string inputPort, IMidiOutput? output)
    {
        _session = session;
        _controller = controller;
        _inputPort = inputPort;
        _output = output;
        // A map without knob pages gets the name volume, for which knob lookups in Run find no
        // actions.
        _knobPage = controller.KnobPages.Keys.FirstOrDefault() ?? "volume";
        if (_output != null)
        {
            foreach (var message in controller.InitMessages)
            {
                _output.SendRaw(message);
            }

            // The lights are cleared after the init messages, so the cache starts empty for the
            // first Update.
            ClearLeds();
        }
    }

    public string Name => _controller.Name;
    public CompiledController Controller => _controller;
    public string InputPort => _inputPort;
    public string? OutputPort => _output?.Port.Name;
    public int TrackOffset { get; private set; }
    public int SceneOffset { get; private set; }
    /// <summary>
    /// With no modes defined, track buttons act as loop stop buttons in TrackModeAction and
    /// TrackState.
    /// </summary>
    public string TrackMode => _controller.TrackModes.Length == 0 ? "loopStop" : _controller.TrackModes[_trackMode];
    public string KnobPage => _knobPage;

    public bool OwnsInput(string port) => port == _inputPort;

    /// <summary>
    /// Replaces the running controller definition with a freshly compiled one. The surface and
    /// its ports stay as they are.
    /// </summary>
    public void Replace(CompiledController controller)
    {
        lock (_lock)
        {
            // Turn off the lights of associations that the new map no longer has.
            if (_output != null)
            {
                // The loop walks the old map's association entries, so it must run before
                // _controller is swapped. A light whose key the new map still associates is left
                // for the new map to repaint.
                foreach (var entry in _controller.AssociationEntries)
                {
                    if (entry.Led != null && !controller.AssociatedMidi.ContainsKey(MidiKeyOf(entry)))
                    {
                        SetLed(entry, entry.Led.Off);
                    }
                }
            }

            _controller = controller;
            // A map with fewer track modes than the selected one starts again from its first mode.
            if (_trackMode >= controller.TrackModes.Length) _trackMode = 0;
            // Forgetting the cache makes the next Update resend every light under the new map.
            _leds.Clear();
        }
    }

    /// <summary>
    /// Note entries map to false and controller entries to true, matching the keys that Handle
    /// builds from incoming messages.
    /// </summary>
    private static MidiKey MidiKeyOf(ControlEntry entry) =>
        new(entry.Kind == InputKind.ControlChange, entry.Channel, entry.Number);

    /// <summary>
    /// The result is true when the message matched an association, a layout control or a grid pad.
    /// For an unmatched note or controller, the result is the same as for a non-note message: the
    /// negation of the layout's PassThrough flag.
    /// </summary>
    public bool Handle(MidiMessage message)
    {
        // A message that is neither a note nor a controller (SysEx, for example) is never part
        // of a layout. It goes on to the DAW unless the layout opts out.
        if (!message.IsNote && !message.IsControlChange)
        {
            return !_controller.Definition.PassThrough;
        }

        var isControlChange = message.IsControlChange;
        // Data1 is the note or controller number, so a note-off reaches the same entry as its
        // note-on.
        var key = new MidiKey(isControlChange, message.Channel, message.Data1);
        // A controller counts as pressed for any value above zero, so a button sending 127 and
        // then 0 gives a press and then a release.
        var pressed = isControlChange ? message.Data2 > 0 : message.IsNoteOn;
        // In the test below, && binds tighter than ||. An association matches first, and a layout
        // control matches only when its key is not also a grid pad.
        lock (_lock)
        {
            // A fixed channel + number association wins over the layout's grid pads. This lets a
            // pad be taken out of the grid on purpose and given an action of its own.
            if (_controller.AssociatedMidi.TryGetValue(key, out var entry)
                || !_controller.GridPads.ContainsKey(key) && _controller.Midi.TryGetValue(key, out entry))
            {
                // Controllers pass their value both as a fraction of 127 and raw; for example, 64
                // gives about 0.504. Notes pass no fraction, so a note bound to a continuous
                // action goes to Trigger instead.
                Run(entry, pressed, isControlChange ? message.Data2 / 127d : null, isControlChange ? message.Data2 : 0);
                return true;
            }

            if (_controller.GridPads.TryGetValue(key, out var pad))
            {
                // Only presses act on pads. Releases are consumed and ignored.
                if (pressed)
                {
                    PressPad(pad.Column, pad.Row);
                }
                return true;
            }
        }

        return !_controller.Definition.PassThrough;
    }

    public bool HandleKey(string key, bool pressed)
    {
        lock (_lock)
        {
            // Associated keys take precedence over the layout's keys. Keys carry no value, so only
            // the press and release matter.
            if (!_controller.AssociatedKeys.TryGetValue(key, out var entry) && !_controller.Keys.TryGetValue(key, out entry))
            {
                return false;
            }

            Run(entry, pressed, null, 0);
            return true;
        }
    }

    public bool HandleOsc(string address, double value)
    {
        lock (_lock)
        {
            // Associated addresses take precedence over the layout's OSC addresses.
            if (!_controller.AssociatedOsc.TryGetValue(address, out var entry) && !_controller.Osc.TryGetValue(address, out entry))
            {
                return false;
            }

            // Out-of-range values are clamped, so 1.5 acts as 1 (raw 127) and -0.2 as 0 (raw 0).
            // The press test below still uses the unclamped value.
            var fraction = Math.Clamp(value, 0, 1);
            // Any value above 0 counts as a press. The fraction is also scaled to a MIDI value.
            Run(entry, value > 0, fraction, (int)Math.Round(fraction * 127));
            return true;
        }
    }

    /// <summary>A grid pad press, taking the shift layer into account.</summary>
    private void PressPad(int column, int row)
    {
        // The grid's shift action applies only when the map defines one. Otherwise, shift has no
        // effect on pads.
        var action = _shift && _controller.GridShiftPress.Kind != ControlActionKind.None
            ? _controller.GridShiftPress : _controller.GridPress;
        // Pad coordinates are relative to the bank window: with TrackOffset 8, column 2 addresses
        // track 10.
        var track = TrackOffset + column;
        var scene = SceneOffset + row;
        switch (action.Kind)
        {
            case ControlActionKind.Launch:
            case ControlActionKind.Slot:
                _session.TriggerSlot(track, scene);
                break;
            case ControlActionKind.Select:
                _session.SelectedTrack = track;
                _session.SelectedScene = scene;
                break;
            case ControlActionKind.TrackStop:
                _session.StopTrack(track);
                break;
            case ControlActionKind.Scene:
                _session.LaunchScene(scene);
                break;
            default:
                // Other kinds go to Trigger with the column as index, so per-track actions resolve
                // to TrackOffset plus column.
                Trigger(action, column);
                break;
        }
    }

    /// <summary>
    /// Shared by all three input paths. fraction is set only for controllers and OSC, and raw is
    /// the 0 to 127 value that relative encodings decode.
    /// </summary>
    private void Run(ControlEntry entry, bool pressed, double? fraction, int raw)
    {
        // While shift is held, the shift action is used if the entry has one.
        var action = _shift && entry.ShiftAction.Kind != ControlActionKind.None ? entry.ShiftAction : entry.Action;
        if (action.Kind == ControlActionKind.Shift)
        {
            _shift = pressed;
            return;
        }

        if (action.IsContinuous && fraction is { } value)
        {
            if (action.Kind == ControlActionKind.Knob)
            {
                // When the current page is not in the map, the knob gets an empty action list and
                // does nothing.
                var pageActions = _controller.KnobPages.GetValueOrDefault(_knobPage) ?? [];
                // A page with a single action applies it to every knob. Otherwise, the knob's
                // index picks the action, and an index outside the page gives None.
                var pageAction = pageActions.Length == 1 ? pageActions[0]
                    : entry.Index >= 0 && entry.Index < pageActions.Length ? pageActions[entry.Index]
                    : ControlAction.None;
                if (pageAction.IsContinuous)
                {
                    Continuous(pageAction, entry, value, raw);
                }
                else if (pressed)
                {
                    // A discrete action on a knob page fires only when the value is above zero.
                    Trigger(pageAction, entry.Index);
                }
            }
            else
            {
                Continuous(action, entry, value, raw);
            }
        }
        else if (pressed)
        {
            Trigger(action, entry.Index);
        }
    }

    /// <summary>The track an action refers to. This is its fixed <c>track</c> if it has one,
    /// otherwise the track shown at that index, or the selected track when there is no index.</summary>
    private int Track(ControlAction action, int index) => action.Track ?? (index < 0 ? _session.SelectedTrack : TrackOffset + index);
    /// <summary>
    /// The same rule as Track, applied to scenes with SceneOffset and the selected scene.
    /// </summary>
    private int Scene(ControlAction action, int index) => action.Scene ?? (index < 0 ? _session.SelectedScene : SceneOffset + index);

    /// <summary>
    /// Absolute controls map the fraction across the range. Relative controls add a signed step
    /// count decoded from raw. The result is written to a track, the project, the tempo or a MIDI
    /// controller.
    /// </summary>
    private void Continuous(ControlAction action, ControlEntry entry, double fraction, int raw)
    {
        var def = entry.Definition;
        var encoding = entry.Encoding;
        // An associated absolute controller may jump across almost its whole range between two
        // values. Such a controller is an endless encoder sending relative steps, and it is read
        // as relative from then on.
        if (entry.Associated && entry.Kind == InputKind.ControlChange && encoding == KnobEncoding.Absolute)
        {
            var key = MidiKeyOf(entry);
            // Example: a previous value of 2 followed by 126 differs by 124, so the knob is marked
            // endless. Add returns true only the first time, so the session hears of each knob
            // once.
            if (_lastKnobValues.TryGetValue(key, out var previous) && Math.Abs(raw - previous) >= 120
                && _endlessKnobs.Add(key))
            {
                _session.OnEndlessKnobFound(_controller, entry);
            }
            // The raw value is recorded even after detection, and the very value that revealed the
            // knob is already decoded as relative below.
            _lastKnobValues[key] = raw;
            if (_endlessKnobs.Contains(key))
            {
                encoding = KnobEncoding.Relative;
            }
        }
        // Decoding examples: Relative reads 1 as +1 and 127 as -1; RelativeOffset reads 65 as +1
        // and 63 as -1; RelativeSignBit reads 3 as +3 and 65 as -1. Absolute gives 0, since Amount
        // does not use delta then.
        double delta = encoding switch
        {
            KnobEncoding.Relative => raw < 64 ? raw : raw - 128,
            KnobEncoding.RelativeOffset => raw - 64,
            KnobEncoding.RelativeSignBit => (raw & 64) != 0 ? -(raw & 63) : raw & 63,
            _ => 0,
        };

        // min, max and unit are the action's defaults. The definition's Min, Max and Step override
        // them.
        double Amount(double current, double min, double max, double unit)
        {
            min = def.Min ?? min;
            max = def.Max ?? max;
            if (encoding == KnobEncoding.Absolute)
            {
                // Example: fraction 0.5 on a pan range of -1 to 1 gives 0. Absolute values get no
                // step rounding.
                return min + (fraction * (max - min));
            }

            var step = def.Step ?? unit;
            // A control without an explicit step collects several notches per step. A stepped
            // control moves one step per notch.
            var notches = def.Step is null ? Notch(NotchesPerUnit) : (int)delta;
            // Example of the rounding below: volume 0.503 with step 0.01 and 2 notches gives
            // 0.523, which rounds to 52 steps, so 0.52. Math.Min and Math.Max keep the clamp valid
            // when a definition gives Min above Max.
            if (notches == 0)
            {
                return current;
            }

            // The result is rounded to a whole step and clamped to the bounds, so a value can
            // reach either end exactly.
            return Math.Clamp(min + (Math.Round((current + (notches * step) - min) / step) * step),
                Math.Min(min, max), Math.Max(min, max));
        }

        // Returns the whole units released from the pending total and keeps the remainder for the
        // next message. Integer division truncates toward zero, so negative totals release the
        // same way.
        int Notch(int notchesPerUnit)
        {
            // Movement smaller than one step accumulates. A turn in the opposite direction
            // discards what was pending.
            var key = (entry, action.Kind, Track(action, entry.Index));
            var total = _pendingNotches.GetValueOrDefault(key);
            // Example: with 3 notches pending, a delta of -1 resets the total to 0 before adding,
            // leaving -1 pending and releasing nothing. With 3 pending and +4, the total of 7
            // releases 1 and leaves 2.
            if (Math.Sign(total) == -Math.Sign(delta))
            {
                total = 0;
            }
            total += (int)delta;
            var released = total / notchesPerUnit;
            _pendingNotches[key] = total - (released * notchesPerUnit);
            return released;
        }

        var project = _session.Project;
        // TrackAt can return null. The track cases below are guarded by it, and with no track no
        // case matches, so nothing changes.
        var track = _session.TrackAt(Track(action, entry.Index));
        switch (action.Kind)
        {
            case ControlActionKind.TrackVolume when track != null:
                track.Volume = (float)Amount(track.Volume, 0, 1, 0.01);
                break;
            case ControlActionKind.TrackPan when track != null:
                track.Pan = (float)Amount(track.Pan, -1, 1, 0.01);
                break;
            case ControlActionKind.Tempo:
                // Tempo defaults to a 60 to 187 range with a step of 1 unless the definition
                // overrides it.
                _session.SetTempo(Amount(_session.Engine.Bpm, 60, 187, 1));
                break;
            case ControlActionKind.MasterVolume:
                project.MasterVolume = (float)Amount(project.MasterVolume, 0, 1, 0.01);
                break;
            case ControlActionKind.MasterPan:
                project.MasterPan = (float)Amount(project.MasterPan, -1, 1, 0.01);
                break;
            case ControlActionKind.QuantizeStrength:
                project.RecordQuantize.Strength = Amount(project.RecordQuantize.Strength, 0, 1, 0.01);
                break;
            case ControlActionKind.Swing:
                project.RecordQuantize.Swing = Amount(project.RecordQuantize.Swing, 0, 1, 0.01);
                break;
            case ControlActionKind.ControlChange:
                // The target track and its stored value are chosen in SendControlChange, which
                // calls back into Amount with that value.
                SendControlChange(action.Number, current => Amount(current, 0, 127, 1));
                break;
        }
    }

    /// <summary>
    /// turn maps the current value to the new one. The new value is stored unrounded and sent
    /// rounded on MIDI channel 0.
    /// </summary>
    private void SendControlChange(int number, Func<double, double> turn)
    {
        var track = _session.LiveTarget;
        // With no target track, nothing is stored or sent; only a notification appears.
        if (track == null)
        {
            _session.Notify($"{ControlChangeName(number)} : aucune piste MIDI armée ni sélectionnée.");
            return;
        }

        // Each track remembers its own value for each controller. A controller that has not
        // been touched yet starts from its usual default.
        var known = _ccValues.TryGetValue((track, number), out var current);
        if (!known)
        {
            // Starting values by name: Modulation and Chorus at 0, Volume at 100, Expression at
            // 127, Reverberation at 40, and every other number, pan included, at 64.
            current = number is 1 or 93 ? 0
                : number == 7 ? 100
                : number == 11 ? 127
                : number == 91 ? 40
                : 64;
        }

        var value = turn(current);
        _ccValues[(track, number)] = value;
        var rounded = (int)Math.Round(value);
        // A value is sent the first time a controller is touched, or whenever it changes. A turn
        // held at an end sends nothing new but still refreshes the banner.
        if (!known || value != current)
        {
            _session.PlayLive(MidiMessage.ControlChange(0, number, rounded), Stopwatch.GetTimestamp(), null);
        }

        // Only the listed controller numbers count as having an effect on the internal synth.
        // Other numbers get an extra remark in the banner on such a track.
        var inaudible = track.Instrument == InstrumentKind.Internal && number is not (1 or 7 or 10 or 11 or 64 or 91 or 93);
        var name = ControlChangeName(number);
        // Unnamed numbers already read CC n, so the number is not repeated: CC 20 stays as it is,
        // while 7 becomes Volume (CC 7).
        var label = name.StartsWith("CC ") ? name : $"{name} (CC {number})";
        _session.Notify($"{label} : {rounded} — {track.Name}{(inaudible ? " (sans effet sur le synthé intégré)" : "")}");
    }

    /// <summary>A readable name for the common MIDI controllers, used in the notification banner.</summary>
    private static string ControlChangeName(int number) => number switch
    {
        1 => "Modulation",
        7 => "Volume",
        10 => "Panoramique",
        11 => "Expression",
        71 => "Résonance",
        72 => "Relâchement",
        73 => "Attaque",
        74 => "Brillance",
        91 => "Réverbération",
        93 => "Chorus",
        _ => $"CC {number}",
    };

    /// <summary>
    /// Runs a discrete action once per press. index is the control's position for Track and Scene,
    /// or the pad column for grid presses.
    /// </summary>
    private void Trigger(ControlAction action, int index)
    {
        var project = _session.Project;
        switch (action.Kind)
        {
            case ControlActionKind.Slot:
                // Missing fixed coordinates fall back to the selection, separately for the track
                // and the scene.
                _session.TriggerSlot(action.Track ?? _session.SelectedTrack, action.Scene ?? _session.SelectedScene);
                break;
            case ControlActionKind.Launch:
            case ControlActionKind.LaunchSelectedSlot:
                _session.TriggerSlot(_session.SelectedTrack, _session.SelectedScene);
                break;
            case ControlActionKind.Scene:
                _session.LaunchScene(Scene(action, index));
                break;
            case ControlActionKind.LaunchSelectedScene:
                _session.LaunchScene(_session.SelectedScene);
                break;
            case ControlActionKind.SelectNextScene:
                // Selection moves are clamped to the existing scenes and tracks, and then the bank
                // window follows.
                _session.SelectedScene = Math.Min(project.Scenes.Count - 1, _session.SelectedScene + 1);
                FollowSelection();
                break;
            case ControlActionKind.SelectPreviousScene:
                _session.SelectedScene = Math.Max(0, _session.SelectedScene - 1);
                FollowSelection();
                break;
            case ControlActionKind.SelectNextTrack:
                _session.SelectedTrack = Math.Min(project.Tracks.Count - 1, _session.SelectedTrack + 1);
                FollowSelection();
                break;
            case ControlActionKind.SelectPreviousTrack:
                _session.SelectedTrack = Math.Max(0, _session.SelectedTrack - 1);
                FollowSelection();
                break;
            case ControlActionKind.StopSelectedTrack:
                _session.StopTrack(_session.SelectedTrack);
                break;
            case ControlActionKind.TrackButton:
                TrackModeAction(Track(action, index));
                break;
            case ControlActionKind.TrackStop:
                _session.StopTrack(Track(action, index));
                break;
            // Mute, solo and arm toggle only when the resolved track exists. Otherwise no case
            // matches and nothing happens.
            case ControlActionKind.TrackMute when _session.TrackAt(Track(action, index)) is { } muted:
                muted.Mute = !muted.Mute;
                break;
            case ControlActionKind.TrackSolo when _session.TrackAt(Track(action, index)) is { } soloed:
                soloed.Solo = !soloed.Solo;
                break;
            case ControlActionKind.TrackArm when _session.TrackAt(Track(action, index)) is { } armed:
                armed.Armed = !armed.Armed;
                break;
            case ControlActionKind.TrackSelect:
                _session.SelectedTrack = Track(action, index);
                break;
            case ControlActionKind.PlayStop:
                _session.TogglePlay();
                break;
            case ControlActionKind.Play:
                // Play only starts the transport; a press while playing changes nothing.
                if (!_session.Engine.IsPlaying)
                {
                    _session.TogglePlay();
                }
                break;
            case ControlActionKind.Stop:
                _session.Stop();
                break;
            case ControlActionKind.Record:
                _session.ToggleRecord();
                break;
            case ControlActionKind.Overdub:
                _session.ToggleOverdub();
                break;
            case ControlActionKind.Metronome:
                _session.ToggleMetronome();
                break;
            case ControlActionKind.StopAll:
                _session.StopAll();
                break;
            case ControlActionKind.Panic:
                _session.Engine.Panic();
                break;
            case ControlActionKind.TapTempo:
                _session.TapTempo();
                break;
            case ControlActionKind.TempoUp:
                // Tempo steps start from the rounded tempo, so 120.4 goes to 121 or to 119.
                _session.SetTempo(Math.Round(_session.Engine.Bpm) + 1);
                break;
            case ControlActionKind.TempoDown:
                _session.SetTempo(Math.Round(_session.Engine.Bpm) - 1);
                break;
            case ControlActionKind.TempoHalf:
                _session.SetTempo(_session.Engine.Bpm / 2);
                break;
            case ControlActionKind.TempoDouble:
                _session.SetTempo(_session.Engine.Bpm * 2);
                break;
            case ControlActionKind.QuantizeOnRecord:
                project.QuantizeOnRecord = !project.QuantizeOnRecord;
                break;
            case ControlActionKind.QuantizeEnds:
                project.RecordQuantize.QuantizeEnds = !project.RecordQuantize.QuantizeEnds;
                break;
            case ControlActionKind.AddScene:
                _session.AddScene();
                break;
            case ControlActionKind.AddMidiTrack:
                _session.AddTrack(TrackKind.Midi);
                break;
            case ControlActionKind.AddAudioTrack:
                _session.AddTrack(TrackKind.Audio);
                break;
            case ControlActionKind.Select:
                // Only meaningful on a grid pad.
                break;
            // Cases are tried in order, so this catches every editor kind not listed above. The
            // kinds below it run only when IsEditor is false for them.
            case var kind when action.IsEditor:
                _session.RequestAction(kind);
                break;
            case ControlActionKind.OctaveUp:
                // The octave stays between -4 and 4.
                _session.Octave = Math.Min(4, _session.Octave + 1);
                break;
            case ControlActionKind.OctaveDown:
                _session.Octave = Math.Max(-4, _session.Octave - 1);
                break;
            case ControlActionKind.BankUp:
                // BankUp moves the window toward scene 0 and never below it.
                SceneOffset = Math.Max(0, SceneOffset - 1);
                break;
            case ControlActionKind.BankDown:
                // Example: 10 scenes on an 8-row grid allow offsets 0 to 2. A map with no rows is
                // treated as having one.
                SceneOffset = Math.Clamp(SceneOffset + 1, 0,
                    Math.Max(0, project.Scenes.Count - Math.Max(1, _controller.GridRows)));
                break;
            case ControlActionKind.BankLeft:
                TrackOffset = Math.Max(0, TrackOffset - 1);
                break;
            case ControlActionKind.BankRight:
                // The same bound as BankDown, computed over tracks and grid columns.
                TrackOffset = Math.Clamp(TrackOffset + 1, 0,
                    Math.Max(0, project.Tracks.Count - Math.Max(1, _controller.GridColumns)));
                break;
            case ControlActionKind.TrackMode:
                // FindIndex gives -1 for an unknown mode name, and Math.Max turns that into the
                // first mode. Names compare without regard to case.
                _trackMode = Math.Max(0, Array.FindIndex(_controller.TrackModes,
                    m => m.Equals(action.Argument, StringComparison.OrdinalIgnoreCase)));
                break;
            case ControlActionKind.KnobPage:
                // Unknown page names are ignored, and the current page stays.
                if (_controller.KnobPages.ContainsKey(action.Argument!))
                {
                    _knobPage = action.Argument!;
                }
                break;
        }
    }

    /// <summary>Moves the visible window just far enough to keep the selection inside it.</summary>
    private void FollowSelection()
    {
        // A map without grid rows has no window to follow.
        if (_controller.GridRows == 0)
        {
            return;
        }

        var scene = _session.SelectedScene;
        var track = _session.SelectedTrack;
        if (scene < SceneOffset)
        {
            SceneOffset = scene;
        }
        else if (scene >= SceneOffset + _controller.GridRows)
        {
            // Example: with 8 rows, offset 0 and scene 9 selected, the offset becomes 2, which
            // puts scene 9 on the bottom row.
            SceneOffset = scene - _controller.GridRows + 1;
        }

        if (track < TrackOffset)
        {
            TrackOffset = track;
        }
        else if (track >= TrackOffset + _controller.GridColumns)
        {
            TrackOffset = track - _controller.GridColumns + 1;
        }
    }

    /// <summary>
    /// Applies the current track mode to one track. A missing track or an unknown mode name does
    /// nothing.
    /// </summary>
    private void TrackModeAction(int trackIndex)
    {
        var track = _session.TrackAt(trackIndex);
        if (track == null)
        {
            return;
        }

        switch (TrackMode)
        {
            case "loopStop":
                _session.StopTrack(trackIndex);
                break;
            case "solo":
                track.Solo = !track.Solo;
                break;
            case "mute":
                track.Mute = !track.Mute;
                break;
            case "arm":
                track.Armed = !track.Armed;
                break;
            case "select":
                _session.SelectedTrack = trackIndex;
                break;
        }
    }

    /// <summary>The current state of what an action controls: 0 off, 1 on, 2 blinking.</summary>
    private int State(ControlAction action, int index)
    {
        var project = _session.Project;
        var engine = _session.Engine;
        // Record is lit while any track records, and blinks while overdub is on and nothing
        // records. Kinds not listed show off.
        return action.Kind switch
        {
            ControlActionKind.Shift => _shift ? 1 : 0,
            ControlActionKind.Scene or ControlActionKind.LaunchSelectedScene
                => SceneState(action.Kind == ControlActionKind.Scene ? Scene(action, index) : _session.SelectedScene),
            ControlActionKind.TrackButton => TrackState(TrackMode, Track(action, index)),
            ControlActionKind.TrackStop => TrackState("loopStop", Track(action, index)),
            ControlActionKind.TrackMute => TrackState("mute", Track(action, index)),
            ControlActionKind.TrackSolo => TrackState("solo", Track(action, index)),
            ControlActionKind.TrackArm => TrackState("arm", Track(action, index)),
            ControlActionKind.TrackSelect => TrackState("select", Track(action, index)),
            ControlActionKind.PlayStop or ControlActionKind.Play => engine.IsPlaying ? 1 : 0,
            ControlActionKind.Record => project.Tracks.Any(t => t.Runtime.Recording) ? 1 : project.Overdub ? 2 : 0,
            ControlActionKind.Overdub => project.Overdub ? 1 : 0,
            ControlActionKind.Metronome => project.Metronome ? 1 : 0,
            ControlActionKind.QuantizeOnRecord => project.QuantizeOnRecord ? 1 : 0,
            ControlActionKind.QuantizeEnds => project.RecordQuantize.QuantizeEnds ? 1 : 0,
            ControlActionKind.TrackMode => TrackMode.Equals(action.Argument, StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            ControlActionKind.KnobPage => _knobPage.Equals(action.Argument, StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            _ => 0,
        };

        // A scene blinks while any track is queued to launch it. It is lit while any track is
        // playing it.
        int SceneState(int scene) => _session.Project.Tracks.Any(t => t.Runtime.PendingSlot == scene) ? 2
            : _session.Project.Tracks.Any(t => t.Runtime.PlayingSlot == scene) ? 1 : 0;
    }

    /// <summary>
    /// Uses the same 0, 1, 2 scale as State. loopStop blinks while a stop is pending and is lit
    /// while a slot plays, and a missing track is off.
    /// </summary>
    private int TrackState(string mode, int trackIndex)
    {
        var track = _session.TrackAt(trackIndex);
        if (track == null)
        {
            return 0;
        }

        return mode switch
        {
            "loopStop" => track.Runtime.PendingStop ? 2 : track.Runtime.PlayingSlot != TrackRuntime.None ? 1 : 0,
            "solo" => track.Solo ? 1 : 0,
            "mute" => track.Mute ? 1 : 0,
            "arm" => track.Armed ? 1 : 0,
            "select" => _session.SelectedTrack == trackIndex ? 1 : 0,
            _ => 0,
        };
    }

    /// <summary>Shows the control surface's status on the hardware; called at the end of every tick.</summary>
    public void Update()
    {
        // Without an output there is nothing to light, and the cache is left untouched.
        if (_output == null)
        {
            return;
        }

        lock (_lock)
        {
            // The grid is painted first and shares the send cache with the other lights.
            UpdateGrid();
            // Blinking alternates four times a second, off the monotonic clock.
            var blink = Stopwatch.GetTimestamp() * 4 / Stopwatch.Frequency % 2 == 0;
            foreach (var entry in _controller.Entries.Concat(_controller.AssociationEntries))
            {
                // Keys and OSC addresses have no MIDI light to drive.
                if (entry.Led is not { } led || entry.Kind is InputKind.Key or InputKind.Osc)
                {
                    continue;
                }

                // A fixed channel + number association owns its control's light. Otherwise the
                // association and the layout would fight over it.
                if (!entry.Associated && _controller.AssociatedMidi.ContainsKey(MidiKeyOf(entry)))
                {
                    continue;
                }

                // The light follows the action the control would run now, so holding shift shows
                // the shift layer's state.
                var action = _shift && entry.ShiftAction.Kind != ControlActionKind.None ? entry.ShiftAction : entry.Action;
                var state = State(action, entry.Index);
                // A light with its own blink value sends that value. Without one, the code
                // alternates between the on and off values.
                SetLed(entry, state == 0 ? led.Off : state == 1 ? led.On : led.Blink ?? (blink ? led.On : led.Off));
            }
        }
    }

    /// <summary>
    /// Paints each pad in the visible window from its slot state and the loop or track colour
    /// through LedValue. Pads beyond the project's tracks or scenes get the empty light.
    /// </summary>
    private void UpdateGrid()
    {
        var leds = _controller.Definition.Grid?.Leds;
        if (leds == null)
        {
            return;
        }

        var project = _session.Project;
        for (var row = 0; row < _controller.GridRows; row++)
        {
            for (var column = 0; column < _controller.GridColumns; column++)
            {
                var track = _session.TrackAt(TrackOffset + column);
                var sceneIndex = SceneOffset + row;
                // state starts as the layout's empty light and may be null, which sends 0 to the
                // pad.
                Led? state = leds.Empty;
                var baseColor = 0;
                if (track != null && sceneIndex < project.Scenes.Count)
                {
                    var loop = track.GetLoop(sceneIndex);
                    baseColor = loop?.Color ?? track.Color;
                    // A missing light value falls back to a related one; for example, Recording
                    // uses Playing when the layout lacks it. An empty slot on an armed MIDI track
                    // uses EmptyArmed when it is defined.
                    state = track.Runtime.GetSlotState(sceneIndex, loop != null) switch
                    {
                        SlotState.Playing => leds.Playing ?? leds.Stopped,
                        SlotState.Recording => leds.Recording ?? leds.Playing,
                        SlotState.Queued => leds.Queued ?? leds.Playing,
                        SlotState.QueuedStop => leds.QueuedStop ?? leds.Queued ?? leds.Playing,
                        SlotState.QueuedRecord => leds.QueuedRecord ?? leds.Recording ?? leds.Queued,
                        SlotState.Stopped => leds.Stopped,
                        _ => track.Armed && track.Kind is TrackKind.Midi ? leds.EmptyArmed ?? leds.Empty : leds.Empty,
                    };
                }

                // GridNumbers is indexed by row and then by column.
                var number = _controller.GridNumbers[row, column];
                // A fixed channel + number association owns its pad's light, just as it owns the
                // pad itself.
                if (_controller.AssociatedMidi.ContainsKey(new MidiKey(_controller.GridIsControlChange, _controller.GridChannel, number)))
                {
                    continue;
                }

                switch (state)
                {
                    // With no light defined for the state, the pad gets 0 on the grid's own
                    // channel and message type.
                    case null:
                        Set(new MidiKey(_controller.GridIsControlChange, _controller.GridChannel, number), 0,
                            padKey: new MidiKey(_controller.GridIsControlChange, 0, number));
                        break;
                    case Led led:
                        {
                            // The light's type picks note or controller messages, falling back to
                            // the grid's own type. The light's channel is read as 1-based.
                            var isControlChange = led.Type?.Equals("cc", StringComparison.OrdinalIgnoreCase)
                                ?? _controller.GridIsControlChange;
                            // Both branches cache under the pad number on channel 0, so a pad
                            // whose light moves between channels keeps a single cache entry.
                            Set(new MidiKey(isControlChange, led.Channel - 1, number),
                                _controller.LedValue(led, baseColor),
                                padKey: new MidiKey(isControlChange, 0, number));
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Sends a note-on or controller message for one light, unless the cache already holds the same
    /// channel and value for it.
    /// </summary>
    private void Set(MidiKey key, int value, MidiKey? padKey = null)
    {
        // The cache is keyed by the pad, and the stored value includes the channel. An unchanged
        // light is not sent again.
        var cacheKey = padKey ?? key;
        // Example: channel 2 and value 5 pack to 2 << 8 | 5 = 517, so the same value on another
        // channel still counts as a change.
        var cached = key.Channel << 8 | value;
        if (_leds.TryGetValue(cacheKey, out var previous) && previous == cached)
        {
            return;
        }

        _leds[cacheKey] = cached;
        // Every path that reaches Set has already returned when _output is null.
        _output!.Send(key.IsControlChange ? MidiMessage.ControlChange(key.Channel, key.Number, value) : MidiMessage.NoteOn(key.Channel, key.Number, value));
    }

    /// <summary>
    /// Turns off every grid pad and every note or controller light, then empties the cache so the
    /// next Update sends everything again.
    /// </summary>
    private void ClearLeds()
    {
        if (_output == null)
        {
            return;
        }

        lock (_lock)
        {
            foreach (var key in _controller.GridPads.Keys)
            {
                Set(key, 0);
            }

            foreach (var entry in _controller.Entries.Concat(_controller.AssociationEntries).Where(e => e.Led != null && e.Kind is InputKind.Note or InputKind.ControlChange))
            {
                SetLed(entry, entry.Led!.Off);
            }

            _leds.Clear();
        }
    }

    private void SetLed(ControlEntry entry, int value)
    {
        var led = entry.Led!;
        // A light's type can switch a note control to controller messages or back. Without a type,
        // the control's own kind decides.
        var isControlChange = led.Type?.Equals("cc", StringComparison.OrdinalIgnoreCase) ?? entry.Kind == InputKind.ControlChange;
        // Without an explicit channel, the light uses the control's own channel, since the +1 and
        // -1 cancel out.
        Set(new MidiKey(isControlChange, (led.Channel ?? entry.Channel + 1) - 1, entry.Number), value);
    }

    public void Dispose()
    {
        if (_output == null)
        {
            return;
        }

        // Lights are cleared before the exit messages, so those messages are the last this surface
        // sends to the device.
        ClearLeds();
        foreach (var message in _controller.ExitMessages)
        {
            _output.SendRaw(message);
        }
    }
}
