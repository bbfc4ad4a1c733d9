using System.Diagnostics;
using System.Runtime.InteropServices;
using static BoucleEnScene.Midi.Alsa.AlsaNative;

namespace BoucleEnScene.Midi.Alsa;

/// <summary>
/// MIDI through the ALSA sequencer. Ports are listed as "client:port" addresses; each opened port
/// gets a port of our own subscribed to it. One reader thread receives every input and the
/// system announce port, whose exit events raise <see cref="PortsChanged"/>.
/// </summary>
public sealed unsafe class AlsaSeqBackend : IMidiBackend
{
    private readonly nint _seq;
    private readonly int _client;
    /// <summary>
    /// Guards every call on the sequencer handle: the scheduler, the reader thread, the UI and
    /// surfaces all send.
    /// </summary>
    private readonly object _lock = new();
    private bool _closed;
    /// <summary>Open inputs by our own port number, under _lock.</summary>
    private readonly Dictionary<int, AlsaMidiInput> _inputs = new();
    /// <summary>Used by the reader thread only. no_status gives every message its status byte, as TryParse needs.</summary>
    private readonly nint _decoder;
    private readonly Thread _reader;
    private volatile bool _stopping;

    public AlsaSeqBackend(string clientName)
    {
        Check(snd_seq_open(out _seq, "default", SND_SEQ_OPEN_DUPLEX, SND_SEQ_NONBLOCK), nameof(snd_seq_open));
        Check(snd_seq_set_client_name(_seq, clientName), nameof(snd_seq_set_client_name));
        _client = Check(snd_seq_client_id(_seq), nameof(snd_seq_client_id));

        // A hidden port of our own hears the system announcements, so unplugged ports are noticed.
        int announce = Check(snd_seq_create_simple_port(_seq, "Annonces",
            SND_SEQ_PORT_CAP_WRITE | SND_SEQ_PORT_CAP_NO_EXPORT, SND_SEQ_PORT_TYPE_APPLICATION),
            nameof(snd_seq_create_simple_port));
        Check(snd_seq_connect_from(_seq, announce, SND_SEQ_CLIENT_SYSTEM, SND_SEQ_PORT_SYSTEM_ANNOUNCE),
            nameof(snd_seq_connect_from));

        Check(snd_midi_event_new(256, out _decoder), nameof(snd_midi_event_new));
        snd_midi_event_no_status(_decoder, 1);

        _reader = new Thread(Read) { IsBackground = true, Name = "ALSA MIDI" };
        _reader.Start();
    }

    public string Name => "ALSA";

    public event Action<Func<MidiPortInfo, bool>>? PortsChanged;

    /// <summary>Ports others can be read from: the sources of our inputs.</summary>
    public IReadOnlyList<MidiPortInfo> GetInputPorts()
        => Ports(SND_SEQ_PORT_CAP_READ | SND_SEQ_PORT_CAP_SUBS_READ);

    /// <summary>Ports others can be written to: the destinations of our outputs.</summary>
    public IReadOnlyList<MidiPortInfo> GetOutputPorts()
        => Ports(SND_SEQ_PORT_CAP_WRITE | SND_SEQ_PORT_CAP_SUBS_WRITE);

    private List<MidiPortInfo> Ports(uint caps)
    {
        var ports = new List<MidiPortInfo>();
        lock (_lock)
        {
            Check(snd_seq_client_info_malloc(out var clientInfo), nameof(snd_seq_client_info_malloc));
            Check(snd_seq_port_info_malloc(out var portInfo), nameof(snd_seq_port_info_malloc));
            try
            {
                snd_seq_client_info_set_client(clientInfo, -1);
                while (snd_seq_query_next_client(_seq, clientInfo) >= 0)
                {
                    // The system client and our own ports are never offered.
                    int client = snd_seq_client_info_get_client(clientInfo);
                    if (client == SND_SEQ_CLIENT_SYSTEM || client == _client) continue;

                    snd_seq_port_info_set_client(portInfo, client);
                    snd_seq_port_info_set_port(portInfo, -1);
                    while (snd_seq_query_next_port(_seq, portInfo) >= 0)
                    {
                        uint capability = snd_seq_port_info_get_capability(portInfo);
                        if ((capability & caps) != caps || (capability & SND_SEQ_PORT_CAP_NO_EXPORT) != 0) continue;
                        ports.Add(new MidiPortInfo($"{client}:{snd_seq_port_info_get_port(portInfo)}",
                            Marshal.PtrToStringUTF8(snd_seq_port_info_get_name(portInfo)) ?? ""));
                    }
                }
            }
            finally
            {
                snd_seq_port_info_free(portInfo);
                snd_seq_client_info_free(clientInfo);
            }
        }
        return ports;
    }

    public IMidiInput OpenInput(MidiPortInfo port)
    {
        var (client, source) = Address(port);
        lock (_lock)
        {
            int own = Check(snd_seq_create_simple_port(_seq, port.Name,
                SND_SEQ_PORT_CAP_WRITE | SND_SEQ_PORT_CAP_SUBS_WRITE,
                SND_SEQ_PORT_TYPE_MIDI_GENERIC | SND_SEQ_PORT_TYPE_APPLICATION), nameof(snd_seq_create_simple_port));
            try { Check(snd_seq_connect_from(_seq, own, client, source), nameof(snd_seq_connect_from)); }
            catch { snd_seq_delete_simple_port(_seq, own); throw; }

            var input = new AlsaMidiInput(this, port, own);
            _inputs[own] = input;
            return input;
        }
    }

    public IMidiOutput OpenOutput(MidiPortInfo port)
    {
        var (client, destination) = Address(port);
        int own;
        lock (_lock)
        {
            own = Check(snd_seq_create_simple_port(_seq, port.Name,
                SND_SEQ_PORT_CAP_READ | SND_SEQ_PORT_CAP_SUBS_READ,
                SND_SEQ_PORT_TYPE_MIDI_GENERIC | SND_SEQ_PORT_TYPE_APPLICATION), nameof(snd_seq_create_simple_port));
            try { Check(snd_seq_connect_to(_seq, own, client, destination), nameof(snd_seq_connect_to)); }
            catch { snd_seq_delete_simple_port(_seq, own); throw; }
        }
        // Events go to our port's subscribers, so no destination is given.
        return new AlsaMidiOutput(this, port, own, ownsPort: true, destination: null);
    }

    private static (int Client, int Port) Address(MidiPortInfo port)
    {
        var parts = port.Id.Split(':');
        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }

    internal void Send(int port, (int Client, int Port)? destination, MidiMessage message, nint encoder)
    {
        Span<byte> bytes = stackalloc byte[3];
        message.CopyTo(bytes);
        lock (_lock)
        {
            // A message is whole: nothing a previous one left in the encoder carries over.
            snd_midi_event_reset_encode(encoder);
            Output(port, destination, bytes[..message.Length], encoder);
        }
    }

    /// <summary>
    /// The encoder keeps its state between calls, so a sysex may come in several pieces.
    /// </summary>
    internal void SendRaw(int port, (int Client, int Port)? destination, ReadOnlySpan<byte> bytes, nint encoder)
    {
        lock (_lock) Output(port, destination, bytes, encoder);
    }

    /// <summary>Encodes byte by byte and sends each event as soon as it is complete. Called under _lock.</summary>
    private void Output(int port, (int Client, int Port)? destination, ReadOnlySpan<byte> bytes, nint encoder)
    {
        if (_closed) return;
        SndSeqEvent ev = default;
        foreach (var b in bytes)
        {
            if (snd_midi_event_encode_byte(encoder, b, &ev) != 1) continue;
            ev.Queue = SND_SEQ_QUEUE_DIRECT;
            ev.SourcePort = (byte)port;
            (ev.DestClient, ev.DestPort) = destination is { } d
                ? ((byte)d.Client, (byte)d.Port)
                : (SND_SEQ_ADDRESS_SUBSCRIBERS, SND_SEQ_ADDRESS_UNKNOWN);
            Check(snd_seq_event_output_direct(_seq, &ev), nameof(snd_seq_event_output_direct));
            ev = default;
        }
    }

    internal void DeletePort(int port)
    {
        lock (_lock)
        {
            _inputs.Remove(port);
            if (!_closed) snd_seq_delete_simple_port(_seq, port);
        }
    }

    /// <summary>
    /// The reader thread: waits on the sequencer's poll descriptors, drains the events under the
    /// lock, then raises them outside it. Handlers take their own locks, under which inputs are
    /// opened and closed, so none runs while the sequencer lock is held.
    /// </summary>
    private void Read()
    {
        int count;
        lock (_lock) count = snd_seq_poll_descriptors_count(_seq, POLLIN);
        var fds = stackalloc PollFd[count];
        lock (_lock) snd_seq_poll_descriptors(_seq, fds, (uint)count, POLLIN);

        var bytes = stackalloc byte[256];
        var received = new List<(AlsaMidiInput Input, MidiMessage Message, long Timestamp)>();
        var gone = new List<Func<MidiPortInfo, bool>>();
        while (!_stopping)
        {
            // The timeout lets Dispose stop the thread.
            if (poll(fds, (nuint)count, 100) <= 0) continue;
            lock (_lock)
            {
                while (true)
                {
                    int result = snd_seq_event_input(_seq, out var ev);
                    // Events were lost when the input buffer overran; the rest still come.
                    if (result == -ENOSPC) continue;
                    if (result < 0) break;
                    long timestamp = Stopwatch.GetTimestamp();

                    if (ev->SourceClient == SND_SEQ_CLIENT_SYSTEM && ev->SourcePort == SND_SEQ_PORT_SYSTEM_ANNOUNCE)
                    {
                        string client = $"{ev->DataClient}:";
                        string address = $"{ev->DataClient}:{ev->DataPort}";
                        if (ev->Type == SND_SEQ_EVENT_PORT_EXIT) gone.Add(p => p.Id == address);
                        else if (ev->Type == SND_SEQ_EVENT_CLIENT_EXIT) gone.Add(p => p.Id.StartsWith(client, StringComparison.Ordinal));
                        continue;
                    }

                    // Events still queued for a port just closed find no input and are dropped.
                    if (!_inputs.TryGetValue(ev->DestPort, out var input)) continue;
                    long length = snd_midi_event_decode(_decoder, bytes, 256, ev);
                    if (length > 0 && MidiMessage.TryParse(new ReadOnlySpan<byte>(bytes, (int)length), out var message))
                        received.Add((input, message, timestamp));
                }
            }

            foreach (var predicate in gone) PortsChanged?.Invoke(predicate);
            foreach (var (input, message, timestamp) in received) input.Raise(message, timestamp);
            gone.Clear();
            received.Clear();
        }
    }

    public void Dispose()
    {
        if (_stopping) return;
        _stopping = true;
        _reader.Join();
        lock (_lock)
        {
            // Ports still open are closed with the handle; their later Dispose does nothing here.
            _closed = true;
            _inputs.Clear();
            snd_midi_event_free(_decoder);
            snd_seq_close(_seq);
        }
    }
}
