using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Control;

/// <summary>
/// What a control can do. Shared by surfaces, remote devices, OSC and the mapping engine.
/// </summary>
public enum ControlActionKind
{
    /// <summary>
    /// None is default(ControlActionKind), so an unset action does nothing.
    /// </summary>
    None,
    Shift,

    Launch,
    Select,
    Slot,
    LaunchSelectedSlot,

    Scene,
    LaunchSelectedScene,
    SelectNextScene,
    SelectPreviousScene,

    TrackStop,
    TrackMute,
    TrackSolo,
    TrackArm,
    TrackSelect,
    /// <summary>A small clip button in the track row.</summary>
    TrackButton,
    TrackVolume,
    TrackPan,
    StopSelectedTrack,
    SelectNextTrack,
    SelectPreviousTrack,

    PlayStop,
    Play,
    Stop,
    Record,
    Overdub,
    Metronome,
    StopAll,
    Panic,

    TapTempo,
    Tempo,
    TempoUp,
    TempoDown,
    TempoHalf,
    TempoDouble,

    MasterVolume,
    MasterPan,

    QuantizeOnRecord,
    QuantizeEnds,
    QuantizeStrength,
    Swing,
    OctaveUp,
    OctaveDown,

    AddScene,
    AddMidiTrack,
    AddAudioTrack,

    EditorQuantize,
    EditorUnquantize,
    EditorDouble,
    EditorClear,
    EditorUndo,
    EditorRedo,

    /// <summary>Page the visible tracks/scenes (arrow buttons).</summary>
    BankUp,
    BankDown,
    BankLeft,
    BankRight,

    /// <summary>Enter/leave a track mode where the grid selects tracks.</summary>
    TrackMode,
    /// <summary>Knob page selection.</summary>
    KnobPage,
    /// <summary>
    /// Knob is the action itself; KnobPage only selects its page.
    /// </summary>
    Knob,
    /// <summary>Any MIDI CC straight onto a DAW parameter.</summary>
    ControlChange,
}

/// <summary>A physical input a control or DAW action can be bound to.</summary>
public enum InputKind
{
    /// <summary>
    /// Note is default(InputKind).
    /// </summary>
    Note,
    ControlChange,
    Key,
    Osc,
}

/// <summary>How an endless (relative) encoder expresses its movement.</summary>
public enum KnobEncoding
{
    /// <summary>Absolute 0–127.</summary>
    Absolute,
    /// <summary>Two's complement: 1..63 increment, 65..127 decrement.</summary>
    Relative,
    /// <summary>64 + n clockwise / 64 − n counter-clockwise.</summary>
    RelativeOffset,
    /// <summary>Sign + magnitude.</summary>
    RelativeSignBit,
}

/// <summary>
/// A physical control surface (PC keyboard, MIDI controller, OSC device…) that receives raw inputs.
/// </summary>
public interface IControlSurface : IDisposable
{
    string Name { get; }

    /// <summary>True if this surface opened the given MIDI port (used to avoid feedback loops).</summary>
    bool OwnsInput(string port);

    /// <summary>
    /// Raw MIDI, key and OSC inputs each come in through their own method, and each returns a bool.
    /// </summary>
    bool Handle(MidiMessage message);
    bool HandleKey(string key, bool pressed);
    bool HandleOsc(string address, double value);

    /// <summary>Called every tick (e.g. to flush pending LED feedback).</summary>
    void Update();
}
