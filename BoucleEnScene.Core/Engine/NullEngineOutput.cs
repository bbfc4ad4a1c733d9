using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Engine;

/// <summary>The output of an engine given none: its MIDI goes nowhere.</summary>
public sealed class NullEngineOutput : IEngineOutput
{
    public static readonly NullEngineOutput Instance = new();

    private NullEngineOutput()
    {
    }

    public void SendMidi(Track track, MidiMessage message, long timestamp)
    {
    }

    public void SendClock(MidiMessage message, long timestamp)
    {
    }
}
