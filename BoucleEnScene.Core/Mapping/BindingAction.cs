/*
 * Lists every action a mapping binding can trigger, from transport and launching through track and
 * tempo settings to editor commands.
 */
using System.Text.Json.Serialization;

namespace BoucleEnScene.Core.Mapping;

/// <summary>
/// What a binding does when its input triggers.
/// </summary>
public enum BindingAction
{
    LaunchSlot,
    LaunchScene,
    StopTrack,
    StopAll,
    PlayStop,
    Record,
    Overdub,
    Metronome,

    TapTempo,
    Tempo,

    TrackVolume,
    TrackPan,
    TrackArm,
    TrackMute,
    TrackSolo,
    SelectTrack,
    /// <summary>
    /// Members take implicit values in declaration order, so Stop is 16. Inserting a member shifts
    /// every later value.
    /// </summary>
    Stop,

    TempoUp,
    TempoDown,
    TempoHalf,
    TempoDouble,
    QuantizeOnRecord,
    QuantizeEnds,
    QuantizeStrength,
    Swing,
    OctaveDown,
    OctaveUp,
    MasterVolume,
    MasterPan,
    AddScene,
    AddMidiTrack,
    AddAudioTrack,
    Panic,
    EditorQuantize,
    EditorUnquantize,
    EditorDouble,
    EditorClear,
    EditorUndo,
    EditorRedo,
}
