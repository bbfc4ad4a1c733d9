// Stands in for the MIDI event classes of Melanchall.DryWetMidi.Core (DryWetMIDI package, which
// no registry here serves). Only the events and members Boucle en Scène calls.
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core;

public abstract class MidiEvent
{
    /// <summary>Ticks since the previous event of the same track.</summary>
    public long DeltaTime { get; set; }
}

/// <summary>An event carried on a MIDI channel.</summary>
public abstract class ChannelEvent : MidiEvent
{
    /// <summary>Zero-based channel, 0-15.</summary>
    public FourBitNumber Channel { get; set; }
}

public sealed class NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; set; } = noteNumber;
    public SevenBitNumber Velocity { get; set; } = velocity;
}

public sealed class NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; set; } = noteNumber;
    public SevenBitNumber Velocity { get; set; } = velocity;
}

public sealed class ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : ChannelEvent
{
    public SevenBitNumber ControlNumber { get; set; } = controlNumber;
    public SevenBitNumber ControlValue { get; set; } = controlValue;
}

public sealed class PitchBendEvent(ushort pitchValue) : ChannelEvent
{
    /// <summary>14 bits, 0-16383; 8192 is centre.</summary>
    public ushort PitchValue { get; set; } = pitchValue;
}

public sealed class SetTempoEvent(long microsecondsPerQuarterNote) : MidiEvent
{
    public long MicrosecondsPerQuarterNote { get; set; } = microsecondsPerQuarterNote;
}

/// <summary>The denominator is the real one (8 for 7/8), not the file's power-of-two exponent.</summary>
public sealed class TimeSignatureEvent(byte numerator, byte denominator) : MidiEvent
{
    public byte Numerator { get; set; } = numerator;
    public byte Denominator { get; set; } = denominator;
}

public sealed class SequenceTrackNameEvent(string text) : MidiEvent
{
    public string Text { get; set; } = text;
}

public sealed class MarkerEvent(string text) : MidiEvent
{
    public string Text { get; set; } = text;
}

/// <summary>
/// Any wire message the events above do not name (program change, clock, SysEx…), kept as its
/// bytes so that the converters give back exactly what they were handed.
/// </summary>
sealed class RawMidiEvent(byte[] bytes) : MidiEvent
{
    public byte[] Bytes { get; } = bytes;
}
