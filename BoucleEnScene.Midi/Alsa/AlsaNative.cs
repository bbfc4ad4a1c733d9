/*
 * Binds the parts of libasound.so.2 a MIDI backend needs, plus libc poll. A caller opens a
 * sequencer handle, names its client, creates simple ports and connects them to other clients'
 * ports, then waits on the handle's poll descriptors and reads or writes sequencer events. The
 * MIDI event codec converts those events to and from raw MIDI bytes. Check turns ALSA's negative
 * error results into exceptions.
 */
using System.Runtime.InteropServices;

namespace BoucleEnScene.Midi.Alsa;

/// <summary>
/// The parts of libasound.so.2 (the ALSA sequencer and its MIDI byte codec) the backend calls.
/// </summary>
internal static unsafe class AlsaNative
{
    /// <summary>
    /// The library is loaded by name on the first call into it, so a missing ALSA shows up as a
    /// DllNotFoundException at that call, not when the class loads.
    /// </summary>
    private const string Lib = "libasound.so.2";

    public const int SND_SEQ_OPEN_DUPLEX = 3;
    public const int SND_SEQ_NONBLOCK = 1;

    /// <summary>
    /// Capability bits are combined with | when a port is created; the SUBS_ variants let other
    /// clients subscribe to the port.
    /// </summary>
    public const uint SND_SEQ_PORT_CAP_READ = 1 << 0;
    public const uint SND_SEQ_PORT_CAP_WRITE = 1 << 1;
    public const uint SND_SEQ_PORT_CAP_SUBS_READ = 1 << 5;
    public const uint SND_SEQ_PORT_CAP_SUBS_WRITE = 1 << 6;
    public const uint SND_SEQ_PORT_CAP_NO_EXPORT = 1 << 7;
    public const uint SND_SEQ_PORT_TYPE_MIDI_GENERIC = 1 << 1;
    public const uint SND_SEQ_PORT_TYPE_APPLICATION = 1 << 20;

    /// <summary>
    /// Client 0, port 1 is the system announce port, which reports clients and ports leaving with
    /// the two EXIT event types below.
    /// </summary>
    public const int SND_SEQ_CLIENT_SYSTEM = 0;
    public const int SND_SEQ_PORT_SYSTEM_ANNOUNCE = 1;
    public const byte SND_SEQ_QUEUE_DIRECT = 253;
    public const byte SND_SEQ_ADDRESS_UNKNOWN = 253;
    public const byte SND_SEQ_ADDRESS_SUBSCRIBERS = 254;
    public const byte SND_SEQ_EVENT_CLIENT_EXIT = 61;
    public const byte SND_SEQ_EVENT_PORT_EXIT = 64;

    public const short POLLIN = 1;
    /// <summary>
    /// ALSA returns these negated: -EAGAIN when a nonblocking read finds nothing, -ENOSPC when the
    /// input buffer overflowed.
    /// </summary>
    public const int EAGAIN = 11;
    public const int ENOSPC = 28;

    [DllImport(Lib)] public static extern int snd_seq_open(out nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int streams, int mode);
    [DllImport(Lib)] public static extern int snd_seq_close(nint handle);
    [DllImport(Lib)] public static extern int snd_seq_set_client_name(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib)] public static extern int snd_seq_client_id(nint handle);

    [DllImport(Lib)] public static extern int snd_seq_create_simple_port(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, uint caps, uint type);
    [DllImport(Lib)] public static extern int snd_seq_delete_simple_port(nint handle, int port);
    [DllImport(Lib)] public static extern int snd_seq_connect_from(nint handle, int myPort, int srcClient, int srcPort);
    [DllImport(Lib)] public static extern int snd_seq_connect_to(nint handle, int myPort, int destClient, int destPort);

    /// <summary>
    /// Call the count first, then give poll_descriptors a buffer of that many PollFd entries.
    /// </summary>
    [DllImport(Lib)] public static extern int snd_seq_poll_descriptors_count(nint handle, short events);
    [DllImport(Lib)] public static extern int snd_seq_poll_descriptors(nint handle, PollFd* pfds, uint space, short events);
    /// <summary>
    /// The returned event points into the library's own input buffer, so read it before the next
    /// input call.
    /// </summary>
    [DllImport(Lib)] public static extern int snd_seq_event_input(nint handle, out SndSeqEvent* ev);
    [DllImport(Lib)] public static extern int snd_seq_event_output_direct(nint handle, SndSeqEvent* ev);

    [DllImport(Lib)] public static extern int snd_seq_client_info_malloc(out nint info);
    [DllImport(Lib)] public static extern void snd_seq_client_info_free(nint info);
    [DllImport(Lib)] public static extern void snd_seq_client_info_set_client(nint info, int client);
    [DllImport(Lib)] public static extern int snd_seq_client_info_get_client(nint info);
    /// <summary>
    /// The query_next calls walk on from the client or port already set in the info, and return a
    /// negative result once there are no more.
    /// </summary>
    [DllImport(Lib)] public static extern int snd_seq_query_next_client(nint handle, nint info);

    [DllImport(Lib)] public static extern int snd_seq_port_info_malloc(out nint info);
    [DllImport(Lib)] public static extern void snd_seq_port_info_free(nint info);
    [DllImport(Lib)] public static extern void snd_seq_port_info_set_client(nint info, int client);
    [DllImport(Lib)] public static extern void snd_seq_port_info_set_port(nint info, int port);
    [DllImport(Lib)] public static extern int snd_seq_port_info_get_port(nint info);
    [DllImport(Lib)] public static extern uint snd_seq_port_info_get_capability(nint info);
    /// <summary>
    /// The name points into the info object, so copy it out before the info is freed.
    /// </summary>
    [DllImport(Lib)] public static extern nint snd_seq_port_info_get_name(nint info);
    [DllImport(Lib)] public static extern int snd_seq_query_next_port(nint handle, nint info);

    [DllImport(Lib)] public static extern int snd_midi_event_new(nuint bufsize, out nint dev);
    [DllImport(Lib)] public static extern void snd_midi_event_free(nint dev);
    [DllImport(Lib)] public static extern void snd_midi_event_no_status(nint dev, int on);
    [DllImport(Lib)] public static extern void snd_midi_event_reset_encode(nint dev);
    /// <summary>
    /// Feeds one byte at a time; it returns nonzero only once a whole event has been built.
    /// </summary>
    [DllImport(Lib)] public static extern int snd_midi_event_encode_byte(nint dev, int c, SndSeqEvent* ev);
    [DllImport(Lib)] public static extern nint snd_midi_event_decode(nint dev, byte* buf, nint count, SndSeqEvent* ev);

    /// <summary>
    /// Returns a static string that must not be freed.
    /// </summary>
    [DllImport(Lib)] public static extern nint snd_strerror(int errnum);

    /// <summary>
    /// SetLastError keeps errno for Marshal.GetLastPInvokeError after a failed poll.
    /// </summary>
    [DllImport("libc", SetLastError = true)] public static extern int poll(PollFd* fds, nuint nfds, int timeout);

    /// <summary>
    /// ALSA calls return a negative errno on failure; this turns one into an exception carrying
    /// snd_strerror's text, and passes a success value through.
    /// </summary>
    public static int Check(int result, string function)
    {
        // A result the caller expects, such as -EAGAIN from a nonblocking read, must be tested
        // before it reaches here, or it throws.
        if (result < 0)
            throw new InvalidOperationException($"{function} : {Marshal.PtrToStringUTF8(snd_strerror(result))}");
        // Zero and positive results pass unchanged, such as a new port number or an event count.
        return result;
    }
}
