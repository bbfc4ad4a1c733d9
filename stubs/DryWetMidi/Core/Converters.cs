// Stands in for MidiEventToBytesConverter and BytesToMidiEventConverter of
// Melanchall.DryWetMidi.Core (DryWetMIDI package, which no registry here serves): conversion
// between wire bytes and events, as Boucle en Scène calls it (device format only).
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core;

/// <summary>Device format: the bytes a MIDI port sends or receives, without delta-times.</summary>
public enum BytesFormat
{
    Device,
}

/// <summary>How a note-on of velocity 0 is read.</summary>
public enum SilentNoteOnPolicy
{
    NoteOff,
    NoteOn,
}

public sealed class MidiEventToBytesConverter : IDisposable
{
    public BytesFormat BytesFormat { get; set; } = BytesFormat.Device;

    public byte[] Convert(MidiEvent midiEvent) => midiEvent switch
    {
        NoteOffEvent n => [(byte)(0x80 | n.Channel), n.NoteNumber, n.Velocity],
        NoteOnEvent n => [(byte)(0x90 | n.Channel), n.NoteNumber, n.Velocity],
        ControlChangeEvent c => [(byte)(0xB0 | c.Channel), c.ControlNumber, c.ControlValue],
        PitchBendEvent p => [(byte)(0xE0 | p.Channel), (byte)(p.PitchValue & 0x7F), (byte)((p.PitchValue >> 7) & 0x7F)],
        RawMidiEvent r => (byte[])r.Bytes.Clone(),
        // Meta events (tempo, signature, names) live in files only and have no wire form.
        _ => throw new NotSupportedException($"{midiEvent.GetType().Name} has no device bytes."),
    };

    public void Dispose() { }
}

public sealed class BytesToMidiEventConverter : IDisposable
{
    public BytesFormat BytesFormat { get; set; } = BytesFormat.Device;
    public SilentNoteOnPolicy SilentNoteOnPolicy { get; set; } = SilentNoteOnPolicy.NoteOff;

    /// <summary>Reads the one message that starts at <paramref name="offset"/>.</summary>
    public MidiEvent Convert(byte[] bytes, int offset, int length)
    {
        var span = bytes.AsSpan(offset, length);
        if (span.Length == 0 || span[0] < 0x80)
            throw new ArgumentException("A message must start with a status byte.", nameof(bytes));
        return ToEvent(span[..MessageLength(span, span[0], 0)]);
    }

    /// <summary>Reads every message in <paramref name="bytes"/>, running status included.</summary>
    public IEnumerable<MidiEvent> ConvertMultiple(byte[] bytes)
    {
        var events = new List<MidiEvent>();
        byte running = 0;
        int i = 0;
        while (i < bytes.Length)
        {
            var rest = bytes.AsSpan(i);
            if (rest[0] >= 0x80)
            {
                int length = MessageLength(rest, rest[0], 0);
                events.Add(ToEvent(rest[..length]));
                // Channel messages set the running status; system common messages clear it and
                // real-time ones leave it alone.
                if (rest[0] < 0xF0) running = rest[0];
                else if (rest[0] < 0xF8) running = 0;
                i += length;
            }
            else
            {
                if (running == 0)
                    throw new ArgumentException($"Data byte at {i} with no status before it.", nameof(bytes));
                int length = MessageLength(rest, running, 1);
                events.Add(ToEvent([running, .. rest[..length]]));
                i += length;
            }
        }
        return events;
    }

    /// <summary>
    /// Bytes taken from <paramref name="bytes"/> by a message of <paramref name="status"/>;
    /// <paramref name="implied"/> is 1 when the status byte is not in the buffer (running status).
    /// </summary>
    static int MessageLength(ReadOnlySpan<byte> bytes, byte status, int implied)
    {
        if (status == 0xF0)
        {
            // SysEx runs to its 0xF7.
            int end = bytes.IndexOf((byte)0xF7);
            if (end < 0) throw new ArgumentException("SysEx without its closing 0xF7.", nameof(bytes));
            return end + 1;
        }
        int length = (status switch
        {
            < 0xC0 or (>= 0xE0 and < 0xF0) or 0xF2 => 3,
            < 0xE0 or 0xF1 or 0xF3 => 2,
            _ => 1,
        }) - implied;
        if (bytes.Length < length) throw new ArgumentException("Message cut short.", nameof(bytes));
        return length;
    }

    MidiEvent ToEvent(ReadOnlySpan<byte> message)
    {
        byte status = message[0];
        var channel = (FourBitNumber)(byte)(status & 0x0F);
        return (status & 0xF0) switch
        {
            0x80 => new NoteOffEvent((SevenBitNumber)message[1], (SevenBitNumber)message[2]) { Channel = channel },
            0x90 when message[2] == 0 && SilentNoteOnPolicy == SilentNoteOnPolicy.NoteOff
                => new NoteOffEvent((SevenBitNumber)message[1], (SevenBitNumber)0) { Channel = channel },
            0x90 => new NoteOnEvent((SevenBitNumber)message[1], (SevenBitNumber)message[2]) { Channel = channel },
            0xB0 => new ControlChangeEvent((SevenBitNumber)message[1], (SevenBitNumber)message[2]) { Channel = channel },
            0xE0 => new PitchBendEvent((ushort)(message[1] | (message[2] << 7))) { Channel = channel },
            _ => new RawMidiEvent(message.ToArray()),
        };
    }

    public void Dispose() { }
}
