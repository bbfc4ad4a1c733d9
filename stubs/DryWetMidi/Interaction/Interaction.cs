// Stands in for Note, TimedEvent, GetNotes and GetTimedEvents of
// Melanchall.DryWetMidi.Interaction (DryWetMIDI package, which no registry here serves). Only
// what Boucle en Scène calls.
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Interaction;

/// <summary>A note-on and its note-off made one, in absolute ticks.</summary>
public sealed class Note(SevenBitNumber noteNumber, SevenBitNumber velocity, FourBitNumber channel, long time)
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;
    public SevenBitNumber Velocity { get; } = velocity;
    public FourBitNumber Channel { get; } = channel;
    public long Time { get; } = time;
    public long Length { get; internal set; } = -1;
}

/// <summary>An event with its absolute time in ticks.</summary>
public sealed class TimedEvent(MidiEvent midiEvent, long time)
{
    public MidiEvent Event { get; } = midiEvent;
    public long Time { get; } = time;
}

public static class MidiFileInteraction
{
    /// <summary>Every event of every track, in time order (earlier tracks first at equal time).</summary>
    public static ICollection<TimedEvent> GetTimedEvents(this MidiFile file)
        => file.GetTrackChunks().SelectMany(TimedEvents).OrderBy(e => e.Time).ToList();

    /// <summary>
    /// The notes of every track, in order of start. A note-off closes the earliest open note of
    /// its pitch and channel in its track; a note left open at the end of its track is dropped.
    /// </summary>
    public static ICollection<Note> GetNotes(this MidiFile file)
    {
        var notes = new List<Note>();
        foreach (var track in file.GetTrackChunks())
        {
            var open = new Dictionary<(byte Channel, byte Note), Queue<Note>>();
            foreach (var timed in TimedEvents(track))
            {
                switch (timed.Event)
                {
                    case NoteOnEvent on when on.Velocity > 0:
                        var note = new Note(on.NoteNumber, on.Velocity, on.Channel, timed.Time);
                        notes.Add(note);
                        if (!open.TryGetValue((on.Channel, on.NoteNumber), out var queue))
                            open[(on.Channel, on.NoteNumber)] = queue = new Queue<Note>();
                        queue.Enqueue(note);
                        break;
                    case NoteOnEvent silent:
                        Close(silent.Channel, silent.NoteNumber, timed.Time);
                        break;
                    case NoteOffEvent off:
                        Close(off.Channel, off.NoteNumber, timed.Time);
                        break;
                }
            }

            void Close(byte channel, byte number, long time)
            {
                if (open.TryGetValue((channel, number), out var started) && started.TryDequeue(out var note))
                    note.Length = time - note.Time;
            }
        }
        notes.RemoveAll(n => n.Length < 0);
        return notes.OrderBy(n => n.Time).ToList();
    }

    static IEnumerable<TimedEvent> TimedEvents(TrackChunk track)
    {
        long time = 0;
        foreach (var e in track.Events)
        {
            time += e.DeltaTime;
            yield return new TimedEvent(e, time);
        }
    }
}
