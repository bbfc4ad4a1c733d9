/*
 * Holds a short MIDI message as a status byte plus two data bytes and derives everything else from
 * them. Classification masks off the channel nibble, and Length gives the wire size for the
 * command. The factory methods mask the channel to 4 bits and values to 7 bits, so out-of-range
 * inputs wrap instead of throwing. TryParse builds a message from raw bytes, and CopyTo writes
 * back only Length bytes, which lets backends move messages to and from byte buffers.
 */
namespace BoucleEnScene.Midi;

/// <summary>
/// A short MIDI message: one to three bytes (real-time messages use one, most
/// channel messages three). SysEx does not go through here.
/// </summary>
public readonly record struct MidiMessage(byte Status, byte Data1 = 0, byte Data2 = 0)
{
    /// <summary>Status byte with the channel nibble cleared: the command.</summary>
    public int Command => Status is >= 0xF0 ? Status : Status & 0xF0;

    /// <summary>Channel, 0-15. Meaningless for system messages.</summary>
    public int Channel => Status & 0x0F;

    public bool IsChannelMessage => Status is >= 0x80 and < 0xF0;
    public bool IsRealtime => Status >= 0xF8;
    public bool IsNoteOn => (Status & 0xF0) == NoteOnCmd && Data2 > 0;
    /// <summary>
    /// A note-on with velocity 0 counts as a note-off, so 0x90 0x3C 0x00 reports IsNoteOff and not
    /// IsNoteOn.
    /// </summary>
    public bool IsNoteOff => (Status & 0xF0) == NoteOffCmd || ((Status & 0xF0) == NoteOnCmd && Data2 == 0);
    public bool IsNote => IsNoteOn || IsNoteOff;
    public bool IsControlChange => (Status & 0xF0) == ControlChangeCmd;
    public bool IsPitchBend => (Status & 0xF0) == PitchBendCmd;

    /// <summary>14 bits, 0-16383; 8192 is centre.</summary>
    public int PitchBendValue => Data1 | (Data2 << 7);

    /// <summary>
    /// For system messages Command is the whole status byte. Example: 0xC3 (program change) masks
    /// to 0xC0, takes the below-0xF0 arm and falls in 0xC0-0xDF, giving 2. Clock 0xF8 falls to the
    /// default and gives 1.
    /// </summary>
    public int Length => Command switch
    {
        0xF1 or 0xF3 => 2,        // time code quarter frame, song select
        SongPosition => 3,
        < 0xF0 => Status is >= 0xC0 and < 0xE0 ? 2 : 3,
        _ => 1,
    };

    public static MidiMessage NoteOn(int channel, int note, int velocity)
        => new((byte)(NoteOnCmd | (channel & 0x0F)), (byte)(note & 0x7F), (byte)(velocity & 0x7F));

    public static MidiMessage NoteOff(int channel, int note, int velocity = 0)
        => new((byte)(NoteOffCmd | (channel & 0x0F)), (byte)(note & 0x7F), (byte)(velocity & 0x7F));

    public static MidiMessage ControlChange(int channel, int controller, int value)
        => new((byte)(ControlChangeCmd | (channel & 0x0F)), (byte)(controller & 0x7F), (byte)(value & 0x7F));

    /// <summary>
    /// Splits the 14-bit value low 7 bits first: 8192 gives Data1 0 and Data2 64.
    /// </summary>
    public static MidiMessage PitchBend(int channel, int value)
        => new((byte)(PitchBendCmd | (channel & 0x0F)), (byte)(value & 0x7F), (byte)((value >> 7) & 0x7F));

    public static MidiMessage ProgramChange(int channel, int program)
        => new((byte)(ProgramChangeCmd | (channel & 0x0F)), (byte)(program & 0x7F));

    /// <summary>System common "song position pointer" - relocates the song in 16th notes.</summary>
    public static MidiMessage SongPositionPointer(int sixteenths)
        => new(SongPosition, (byte)(sixteenths & 0x7F), (byte)((sixteenths >> 7) & 0x7F));

    /// <summary>
    /// System messages come back unchanged, because their low nibble is part of the status and not
    /// a channel.
    /// </summary>
    public MidiMessage WithChannel(int channel)
        => IsChannelMessage ? this with { Status = (byte)((Status & 0xF0) | (channel & 0x0F)) } : this;

    /// <summary>Parses a complete message from raw bytes. Used by backends that hand over bytes.</summary>
    public static bool TryParse(ReadOnlySpan<byte> bytes, out MidiMessage message)
    {
        message = default;
        // Rejects empty input, a leading data byte (below 0x80) and a SysEx start.
        if (bytes.Length == 0 || bytes[0] < 0x80 || bytes[0] == 0xF0)
            return false;

        message = new MidiMessage(
            bytes[0],
            bytes.Length > 1 ? bytes[1] : (byte)0,
            bytes.Length > 2 ? bytes[2] : (byte)0);
        // The message is filled in even when this returns false. For example, [0x90, 0x3C] needs
        // Length 3, so it fails with Data2 left at 0.
        return bytes.Length >= message.Length;
    }

    /// <summary>
    /// The destination must hold at least Length bytes; data bytes beyond Length are left
    /// untouched.
    /// </summary>
    public void CopyTo(Span<byte> destination)
    {
        destination[0] = Status;
        if (Length > 1) destination[1] = Data1;
        if (Length > 2) destination[2] = Data2;
    }

    /// <summary>
    /// A note-on with velocity 0 skips the first arm and prints as Note Off. Pitch bend is shown
    /// relative to centre, so 8192 prints 0.
    /// </summary>
    public override string ToString() => Command switch
    {
        NoteOnCmd when Data2 > 0 => $"Note On  ch{Channel + 1} {NoteName(Data1)} ({Data1}) vel {Data2}",
        NoteOffCmd or NoteOnCmd => $"Note Off ch{Channel + 1} {NoteName(Data1)} ({Data1})",
        PolyPressureCmd => $"Aftertouch ch{Channel + 1} {Data1} = {Data2}",
        ControlChangeCmd => $"CC ch{Channel + 1} #{Data1} = {Data2}",
        ProgramChangeCmd => $"Program ch{Channel + 1} {Data1}",
        ChannelPressureCmd => $"Pressure ch{Channel + 1} {Data1}",
        PitchBendCmd => $"Pitch bend ch{Channel + 1} {PitchBendValue - 8192}",
        Clock => "Clock",
        Start => "Start",
        Continue => "Continue",
        Stop => "Stop",
        SongPosition => $"Song position {Data1 | (Data2 << 7)}",
        _ => $"0x{Status:X2} {Data1} {Data2}",
    };

    /// <summary>
    /// Indexed by note % 12. For note 60 this gives "C", and 60 / 12 - 1 gives octave 4.
    /// </summary>
    static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>MIDI note number to scientific pitch name; 60 is C4.</summary>
    public static string NoteName(int note) => $"{Names[note % 12]}{(note / 12) - 1}";

    // Status bytes of the channel commands and system messages.
    public const byte NoteOffCmd = 0x80;
    public const byte NoteOnCmd = 0x90;
    public const byte PolyPressureCmd = 0xA0;
    public const byte ControlChangeCmd = 0xB0;
    public const byte ProgramChangeCmd = 0xC0;
    public const byte ChannelPressureCmd = 0xD0;
    public const byte PitchBendCmd = 0xE0;
    public const byte SongPosition = 0xF2;
    public const byte Clock = 0xF8;
    public const byte Start = 0xFA;
    public const byte Continue = 0xFB;
    public const byte Stop = 0xFC;
    public const byte ActiveSensing = 0xFE;
}
