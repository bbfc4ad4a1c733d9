namespace BoucleEnScene.Midi;

/// <summary>
/// Backend for a host with no MIDI access: UI-only operation, previews, tests.
/// </summary>
public sealed class NullMidiBackend : IMidiBackend
{
    public string Name => "Aucun";

    /// <summary>
    /// Empty lists mean a picker never offers a port, so the open methods below should not be
    /// reachable from the UI.
    /// </summary>
    public IReadOnlyList<MidiPortInfo> GetInputPorts() => [];
    public IReadOnlyList<MidiPortInfo> GetOutputPorts() => [];

    public IMidiInput OpenInput(MidiPortInfo port) => throw new NotSupportedException();
    public IMidiOutput OpenOutput(MidiPortInfo port) => throw new NotSupportedException();

    /// <summary>
    /// Handlers are dropped without being stored: the port list never changes, so nothing is ever
    /// raised.
    /// </summary>
    public event Action<Func<MidiPortInfo, bool>>? PortsChanged
    {
        add { }
        remove { }
    }

    public void Dispose() { }
}
