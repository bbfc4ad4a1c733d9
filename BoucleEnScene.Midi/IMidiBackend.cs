namespace BoucleEnScene.Midi;

public interface IMidiBackend : System.IDisposable
{
    string Name { get; }

    IReadOnlyList<MidiPortInfo> GetInputPorts();
    IReadOnlyList<MidiPortInfo> GetOutputPorts();

    IMidiInput OpenInput(MidiPortInfo port);
    IMidiOutput OpenOutput(MidiPortInfo port);

    /// <summary>
    /// Signalé quand la configuration des ports change (branchement/débranchement).
    /// Le filtre indique quels ports ont disparu.
    /// </summary>
    event System.Action<System.Func<MidiPortInfo, bool>> PortsChanged;
}

/// <summary>
/// The timestamp unit is set by the backend that raises the event.
/// </summary>
public delegate void MidiMessageHandler(IMidiInput source, MidiMessage message, long timestamp);

/// <summary>
/// Port MIDI d'entrée ouvert. Les messages sont livrés par le thread
/// de lecture du backend.
/// </summary>
public interface IMidiInput : System.IDisposable
{
    MidiPortInfo Port { get; }
    /// <summary>
    /// Handlers run on the backend's reader thread, not on the thread that opened the port.
    /// </summary>
    event MidiMessageHandler MessageReceived;
}

/// <summary>
/// Port MIDI de sortie ouvert.
/// </summary>
public interface IMidiOutput : System.IDisposable
{
    MidiPortInfo Port { get; }
    void Send(MidiMessage message);

    /// <summary>
    /// Envoie des octets MIDI bruts tels quels (sysex SMPTE, messages
    /// micro-temporels 0xF9)… sans aucune modification.
    /// </summary>
    void SendRaw(System.ReadOnlySpan<byte> bytes);
}
