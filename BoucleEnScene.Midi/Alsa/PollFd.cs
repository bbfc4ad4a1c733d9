/*
 * Defines blittable layouts for native calls: PollFd matches the POSIX pollfd record, and
 * SndSeqEvent maps only the header and address bytes of an ALSA sequencer event.
 */
using System.Runtime.InteropServices;

namespace BoucleEnScene.Midi.Alsa;

[StructLayout(LayoutKind.Sequential)]
internal struct PollFd
{
    public int Fd;
    public short Events;
    public short Revents;
}

// snd_seq_event_t : 28 octets sur les ABI Linux 32 et 64 bits.
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct SndSeqEvent
{
    [FieldOffset(0)] public byte Type;
    [FieldOffset(1)] public byte Flags;
    [FieldOffset(2)] public byte Tag;
    [FieldOffset(3)] public byte Queue;

    /// <summary>
    /// Bytes 4 to 11 are left unmapped. Offsets 12 to 15 hold the source and destination
    /// client/port pairs.
    /// </summary>
    [FieldOffset(12)] public byte SourceClient;
    [FieldOffset(13)] public byte SourcePort;
    [FieldOffset(14)] public byte DestClient;
    [FieldOffset(15)] public byte DestPort;

    /// <summary>
    /// Reads the first four bytes of the event's data area as two client/port pairs.
    /// </summary>
    [FieldOffset(16)] public byte DataClient;
    [FieldOffset(17)] public byte DataPort;
    [FieldOffset(18)] public byte DataDestClient;
    [FieldOffset(19)] public byte DataDestPort;
}
