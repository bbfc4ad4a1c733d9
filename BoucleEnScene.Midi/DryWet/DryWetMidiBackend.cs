using System.Diagnostics;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace BoucleEnScene.Midi.DryWet;

/// <summary>
/// MIDI through DryWetMIDI's multimedia API (winmm on Windows, CoreMIDI on
/// macOS). These platforms have no per-port subscription.
/// </summary>
public sealed class DryWetMidiBackend : IMidiBackend
{
    public string Name => OperatingSystem.IsWindows() ? "Windows MIDI" : "CoreMIDI";

    public IReadOnlyList<MidiPortInfo> GetInputPorts()
        => InputDevice.GetAll().Select(d => new MidiPortInfo(d.Name, d.Name)).ToList();

    public IReadOnlyList<MidiPortInfo> GetOutputPorts()
        => OutputDevice.GetAll().Select(d => new MidiPortInfo(d.Name, d.Name)).ToList();

    public IMidiInput OpenInput(MidiPortInfo port)
        => new DryWetMidiInput(port, InputDevice.GetByName(port.Id));

    public IMidiOutput OpenOutput(MidiPortInfo port)
        => new DryWetMidiOutput(port, OutputDevice.GetByName(port.Id));

    // The multimedia API has no subscription events.
    public event Action<Func<MidiPortInfo, bool>>? PortsChanged
    {
        add { }
        remove { }
    }

    public void Dispose() { }
}

sealed class DryWetMidiInput : IMidiInput
{
    readonly InputDevice _device;
    bool _disposed;

    /// <summary>
    /// Device format gives raw wire bytes that TryParse can read.
    /// </summary>
    readonly MidiEventToBytesConverter _converter = new()
    { BytesFormat = BytesFormat.Device };

    public DryWetMidiInput(MidiPortInfo port, InputDevice device)
    {
        Port = port;
        _device = device;
        // Subscribes before listening starts, so the first event is not lost.
        _device.EventReceived += OnEventReceived;
        _device.StartEventsListening();
    }

    public MidiPortInfo Port { get; }
    public event MidiMessageHandler? MessageReceived;

    void OnEventReceived(object? sender, MidiEventReceivedEventArgs e)
    {
        // Taken first, before conversion and locking, so the timestamp reflects arrival rather
        // than processing delay.
        long timestamp = Stopwatch.GetTimestamp();

        byte[] bytes;
        // One converter is shared by device callbacks, so conversion is serialised; a callback
        // still running when Dispose comes converts nothing.
        lock (_converter)
        {
            if (_disposed) return;
            bytes = _converter.Convert(e.Event);
        }

        // Messages TryParse rejects, such as SysEx, are dropped silently.
        if (MidiMessage.TryParse(bytes, out var message))
            MessageReceived?.Invoke(this, message, timestamp);
    }

    public void Dispose()
    {
        // Unsubscribes before stopping; a handler already under way sees _disposed, set under the
        // converter's lock, and never reaches a disposed converter.
        _device.EventReceived -= OnEventReceived;
        _device.StopEventsListening();
        _device.Dispose();
        lock (_converter)
        {
            _disposed = true;
            _converter.Dispose();
        }
    }
}

sealed class DryWetMidiOutput : IMidiOutput
{
    readonly OutputDevice _device;
    bool _disposed;
    readonly BytesToMidiEventConverter _converter = NewConverter();
    /// <summary>
    /// Three bytes is the longest short message; the buffer is reused under the lock for each send.
    /// </summary>
    readonly byte[] _buffer = new byte[3];

    // A note-on with velocity 0 is kept as the note-on it was sent as,
    // not turned into a note-off.
    internal static BytesToMidiEventConverter NewConverter()
        => new() { BytesFormat = BytesFormat.Device, SilentNoteOnPolicy = SilentNoteOnPolicy.NoteOn };

    public DryWetMidiOutput(MidiPortInfo port, OutputDevice device)
    {
        Port = port;
        _device = device;
        // Opens the device up front rather than on the first event.
        _device.PrepareForEventsSending();
    }

    public MidiPortInfo Port { get; }

    public void Send(MidiMessage message)
    {
        // The lock also guards the shared buffer and orders sends against Dispose; a send after
        // Dispose is ignored.
        lock (_converter)
        {
            if (_disposed) return;
            message.CopyTo(_buffer);
            _device.SendEvent(_converter.Convert(_buffer, 0, message.Length));
        }
    }

    public void SendRaw(ReadOnlySpan<byte> bytes)
    {
        lock (_converter)
        {
            if (_disposed) return;
            // The span is copied because the converter takes an array; one call may yield several
            // events.
            foreach (var e in _converter.ConvertMultiple(bytes.ToArray()))
                _device.SendEvent(e);
        }
    }

    public void Dispose()
    {
        lock (_converter)
        {
            if (_disposed) return;
            // Set under the same lock as sending, so a Send racing Dispose never reaches a
            // disposed device.
            _disposed = true;
            _device.Dispose();
            _converter.Dispose();
        }
    }
}
