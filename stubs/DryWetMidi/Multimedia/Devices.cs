// Stands in for InputDevice, OutputDevice and MidiEventReceivedEventArgs of
// Melanchall.DryWetMidi.Multimedia (DryWetMIDI package, which no registry here serves). Devices
// come from the host's MIDI service (winmm, CoreMIDI), which this stand-in does not reach: it
// lists no device, so GetByName always throws.
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class InputDevice : IDisposable
{
    InputDevice(string name) => Name = name;

    public string Name { get; }

    /// <summary>Handlers are not kept: no device exists here to raise it.</summary>
    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived
    {
        add { }
        remove { }
    }

    public static ICollection<InputDevice> GetAll() => [];

    public static InputDevice GetByName(string name)
        => GetAll().FirstOrDefault(d => d.Name == name)
           ?? throw new ArgumentException($"There is no MIDI input device named '{name}'.", nameof(name));

    public void StartEventsListening() { }

    public void StopEventsListening() { }

    public void Dispose() { }
}

public sealed class OutputDevice : IDisposable
{
    OutputDevice(string name) => Name = name;

    public string Name { get; }

    public static ICollection<OutputDevice> GetAll() => [];

    public static OutputDevice GetByName(string name)
        => GetAll().FirstOrDefault(d => d.Name == name)
           ?? throw new ArgumentException($"There is no MIDI output device named '{name}'.", nameof(name));

    public void PrepareForEventsSending() { }

    public void SendEvent(MidiEvent midiEvent) { }

    public void Dispose() { }
}
