using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Engine;

/// <summary>
/// Receives MIDI produced by the engine: per-track output (to the track's port) and the global
/// clock/MTC stream. The application implements this with the real MIDI output.
/// </summary>
public interface IEngineOutput
{
    void SendMidi(Track track, MidiMessage message, long timestamp);
    void SendClock(MidiMessage message, long timestamp);
}

/// <summary>Playback state of a slot.</summary>
public enum SlotState
{
    /// <summary>
    /// Empty is default(SlotState).
    /// </summary>
    Empty,
    Stopped,
    Queued,
    Playing,
    QueuedStop,
    QueuedRecord,
    Recording,
    /// <summary>Recording layered onto the take already there (overdub).</summary>
    OverdubRecording,
}
