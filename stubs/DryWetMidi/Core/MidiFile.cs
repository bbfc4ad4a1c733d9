// Stands in for MidiFile, TrackChunk and the time divisions of Melanchall.DryWetMidi.Core
// (DryWetMIDI package, which no registry here serves). Reading and writing Standard MIDI Files is
// handed on to NAudio.Midi; only the events of Events.cs are kept (others are skipped on reading),
// and only ticks-per-quarter-note division is supported (NAudio has no SMPTE).
using Melanchall.DryWetMidi.Common;
using NA = NAudio.Midi;

namespace Melanchall.DryWetMidi.Core;

public abstract class TimeDivision;

public sealed class TicksPerQuarterNoteTimeDivision(short ticksPerQuarterNote) : TimeDivision
{
    public short TicksPerQuarterNote { get; } = ticksPerQuarterNote;
}

public abstract class MidiChunk;

public sealed class TrackChunk(params MidiEvent[] events) : MidiChunk
{
    public List<MidiEvent> Events { get; } = [.. events];
}

public sealed class MidiFile
{
    public TimeDivision TimeDivision { get; set; } = new TicksPerQuarterNoteTimeDivision(96);

    public List<MidiChunk> Chunks { get; } = [];

    public static MidiFile Read(string filePath)
    {
        // Not strict: a note-on left without its note-off is kept rather than refused.
        var source = new NA.MidiFile(filePath, false);
        var file = new MidiFile
        {
            TimeDivision = new TicksPerQuarterNoteTimeDivision((short)source.DeltaTicksPerQuarterNote),
        };
        for (int i = 0; i < source.Tracks; i++)
        {
            var track = new TrackChunk();
            long last = 0;
            foreach (var e in source.Events[i])
            {
                if (FromNAudio(e) is not { } converted) continue;
                converted.DeltaTime = e.AbsoluteTime - last;
                last = e.AbsoluteTime;
                track.Events.Add(converted);
            }
            file.Chunks.Add(track);
        }
        return file;
    }

    public void Write(string filePath, bool overwriteFile = false)
    {
        if (TimeDivision is not TicksPerQuarterNoteTimeDivision division)
            throw new NotSupportedException("Only ticks per quarter note time division is supported.");
        var target = new NA.MidiEventCollection(1, division.TicksPerQuarterNote);
        foreach (var track in this.GetTrackChunks())
        {
            var list = target.AddTrack();
            long time = 0;
            foreach (var e in track.Events)
            {
                time += e.DeltaTime;
                if (ToNAudio(e, time) is { } converted)
                    list.Add(converted);
            }
            list.Add(new NA.MetaEvent(NA.MetaEventType.EndTrack, 0, time));
        }
        using var stream = new FileStream(filePath, overwriteFile ? FileMode.Create : FileMode.CreateNew);
        NA.MidiFile.Export(stream, target);
    }

    // NAudio numbers channels 1-16; these events number them 0-15.
    static MidiEvent? FromNAudio(NA.MidiEvent e) => e switch
    {
        // A note-on of velocity 0 is read as the note-off it stands for.
        NA.NoteEvent n when n.CommandCode == NA.MidiCommandCode.NoteOn && n.Velocity > 0
            => new NoteOnEvent((SevenBitNumber)(byte)n.NoteNumber, (SevenBitNumber)(byte)n.Velocity) { Channel = Channel(e) },
        NA.NoteEvent n when n.CommandCode is NA.MidiCommandCode.NoteOn or NA.MidiCommandCode.NoteOff
            => new NoteOffEvent((SevenBitNumber)(byte)n.NoteNumber, (SevenBitNumber)(byte)n.Velocity) { Channel = Channel(e) },
        NA.ControlChangeEvent c
            => new ControlChangeEvent((SevenBitNumber)(byte)c.Controller, (SevenBitNumber)(byte)c.ControllerValue) { Channel = Channel(e) },
        NA.PitchWheelChangeEvent p => new PitchBendEvent((ushort)p.Pitch) { Channel = Channel(e) },
        NA.TempoEvent t => new SetTempoEvent(t.MicrosecondsPerQuarterNote),
        // The file stores the denominator as a power of two: 3 means eighths.
        NA.TimeSignatureEvent s => new TimeSignatureEvent((byte)s.Numerator, (byte)(1 << s.Denominator)),
        NA.TextEvent { MetaEventType: NA.MetaEventType.SequenceTrackName } t => new SequenceTrackNameEvent(t.Text),
        NA.TextEvent { MetaEventType: NA.MetaEventType.Marker } t => new MarkerEvent(t.Text),
        _ => null,
    };

    static FourBitNumber Channel(NA.MidiEvent e) => (FourBitNumber)(byte)(e.Channel - 1);

    static NA.MidiEvent? ToNAudio(MidiEvent e, long time) => e switch
    {
        NoteOnEvent n => new NA.NoteEvent(time, n.Channel + 1, NA.MidiCommandCode.NoteOn, n.NoteNumber, n.Velocity),
        NoteOffEvent n => new NA.NoteEvent(time, n.Channel + 1, NA.MidiCommandCode.NoteOff, n.NoteNumber, n.Velocity),
        ControlChangeEvent c => new NA.ControlChangeEvent(time, c.Channel + 1, (NA.MidiController)(byte)c.ControlNumber, c.ControlValue),
        PitchBendEvent p => new NA.PitchWheelChangeEvent(time, p.Channel + 1, p.PitchValue),
        SetTempoEvent t => new NA.TempoEvent((int)t.MicrosecondsPerQuarterNote, time),
        // 24 clocks per metronome click and 8 thirty-seconds per quarter, the usual values.
        TimeSignatureEvent s => new NA.TimeSignatureEvent(time, s.Numerator, System.Numerics.BitOperations.Log2(s.Denominator), 24, 8),
        SequenceTrackNameEvent t => new NA.TextEvent(t.Text, NA.MetaEventType.SequenceTrackName, time),
        MarkerEvent t => new NA.TextEvent(t.Text, NA.MetaEventType.Marker, time),
        // Wire-only messages (RawMidiEvent) are not written to a file.
        _ => null,
    };
}

public static class TrackChunkUtilities
{
    public static IEnumerable<TrackChunk> GetTrackChunks(this MidiFile file) => file.Chunks.OfType<TrackChunk>();
}
