namespace BoucleEnScene.Midi.Alsa;

/// <summary>
/// One ALSA sequencer port of ours subscribed to a source; the backend's reader thread raises its
/// messages.
/// </summary>
internal sealed class AlsaMidiInput : IMidiInput
{
    private readonly AlsaSeqBackend _backend;
    private readonly int _port;
    private bool _disposed;

    public AlsaMidiInput(AlsaSeqBackend backend, MidiPortInfo port, int alsaPort)
    {
        _backend = backend;
        _port = alsaPort;
        Port = port;
    }

    public MidiPortInfo Port { get; }

    public event MidiMessageHandler? MessageReceived;

    internal void Raise(MidiMessage message, long timestamp) => MessageReceived?.Invoke(this, message, timestamp);

    /// <summary>
    /// Does not wait for the reader thread: its handlers may be waiting for a lock the caller
    /// holds. A message the thread has already read can still be raised once after this.
    /// </summary>
    public void Dispose()
    {
        lock (this)
        {
            if (_disposed) return;
            _disposed = true;
            _backend.DeletePort(_port);
        }
    }
}
