/*
 * Wraps one ALSA sequencer port as an IMidiOutput and hands every send to the shared backend,
 * along with the port number, the optional fixed destination and this output's own encoder.
 * Structured messages and raw bytes use separate encoders. A lock on the instance orders sends
 * against Dispose, so sends after disposal are silently dropped.
 */
using static BoucleEnScene.Midi.Alsa.AlsaNative;

namespace BoucleEnScene.Midi.Alsa;

internal sealed class AlsaMidiOutput : IMidiOutput
{
    private readonly AlsaSeqBackend _backend;
    private readonly int _port;
    /// <summary>
    /// Only when true does Dispose delete the ALSA port.
    /// </summary>
    private readonly bool _ownsPort;
    private readonly (int Client, int Port)? _destination;
    private readonly nint _encoder;
    private bool _disposed;
    private readonly nint _rawEncoder;

    public AlsaMidiOutput(AlsaSeqBackend backend,
                          MidiPortInfo port,
                          int alsaPort,
                          bool ownsPort,
                          (int Client, int Port)? destination)
    {
        _backend = backend;
        _port = alsaPort;
        _ownsPort = ownsPort;
        _destination = destination;

        Port = port;

        Check(snd_midi_event_new(16, out _encoder), nameof(snd_midi_event_new));
        // Turns off running status on this encoder.
        snd_midi_event_no_status(_encoder, 1);
        // The larger buffer lets raw input such as sysex be encoded in one piece.
        Check(snd_midi_event_new(4096, out _rawEncoder), nameof(snd_midi_event_new));
    }

    public void SendRaw(ReadOnlySpan<byte> bytes)
    {
        lock (this)
            if (!_disposed)
                _backend.SendRaw(_port, _destination, bytes, _rawEncoder);
    }

    public MidiPortInfo Port { get; }

    public void Send(MidiMessage message)
    {
        lock (this)
            if (!_disposed)
                _backend.Send(_port, _destination, message, _encoder);
    }

    public void Dispose()
    {
        lock (this)
        {
            // Makes repeated Dispose calls harmless, so the port and encoders are released once.
            if (_disposed) return;
            _disposed = true;

            if (_ownsPort)
                _backend.DeletePort(_port);

            snd_midi_event_free(_encoder);
            snd_midi_event_free(_rawEncoder);
        }
    }
}
