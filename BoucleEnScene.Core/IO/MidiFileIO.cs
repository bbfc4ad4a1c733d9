namespace BoucleEnScene.Core.IO;

using BoucleEnScene.Core.Model;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;

/// <summary>
/// Import / export de boucles MIDI au format SMF Type 1 : une piste par boucle,
/// la piste 0 ne porte que tempo et signature.
/// </summary>
public static class MidiFileIO
{
    /// <summary>
    /// Convertit un fichier MIDI en <see cref="MidiLoop"/> ; la durée est arrondie
    /// à la mesure entière (tolère les fins de note dépassant à peine une mesure).
    /// </summary>
    public static MidiLoop Import(string path, TimeSignature? signature = null) =>
        Import(path, signature, out _);

    /// <summary>Importe en rapportant si le fichier est une piste de percussions (ch. 9 seul).</summary>
    public static MidiLoop Import(string path, TimeSignature? signature, out bool drums)
    {
        var file = MidiFile.Read(path);
        // Note channels are zero-based here, so 9 is the General MIDI percussion channel; a file
        // with no notes is never reported as drums.
        var channels = file.GetNotes().Select(n => (int)n.Channel).Distinct().ToList();
        drums = channels.Count > 0 && channels.All(c => c == 9);
        var time = file.GetTrackChunks().SelectMany(c => c.Events)
            .OfType<TimeSignatureEvent>().FirstOrDefault();
        var timeSignature = time is null
            ? signature ?? TimeSignature.Common
            : new TimeSignature(time.Numerator, time.Denominator);
        int barTicks = timeSignature.TicksPerBar;
        // Every tick in the model is at 96 per quarter note; SMPTE time division has no quarter
        // length, so 96 is assumed and the ratio becomes 1.
        int tpqn = file.TimeDivision is TicksPerQuarterNoteTimeDivision t ? t.TicksPerQuarterNote : Timing.Ppq;
        // Rescales file ticks to 96 per quarter, for example tick 960 at 480 per quarter becomes
        // 192.
        int ToTicks(long ticks) => (int)Math.Round(ticks * (double)Timing.Ppq / tpqn);

        // Zero-length notes are stretched to one tick and velocity 0 is raised to 1, so that no
        // note is dropped or read as a note-off.
        var notes = file.GetNotes()
            .Select(n => MidiNote.Create(ToTicks(n.Time), Math.Max(1, ToTicks(n.Length)),
                (byte)n.NoteNumber, Math.Max((byte)1, (byte)n.Velocity)))
            .ToList();
        // modulation (CC 1) et sustain (CC 64) uniquement, plus la pitch bend
        var controls = file.GetTimedEvents().Select(e => e.Event switch
        {
            ControlChangeEvent cc when (byte)cc.ControlNumber is MidiControl.Modulation or MidiControl.Sustain
                => new MidiControl(ToTicks(e.Time), (byte)cc.ControlNumber, (byte)cc.ControlValue),
            PitchBendEvent pb => new MidiControl(ToTicks(e.Time), MidiControl.PitchBend, pb.PitchValue),
            _ => (MidiControl?)null,
        }).OfType<MidiControl>().ToList();
        int noteEnd = notes.Count == 0 ? barTicks : notes.Max(n => n.End);
        // The 0.02 bar of slack keeps a note ending just past a barline from adding a whole bar:
        // with 384-tick bars, an end of 390 gives ceil(1.016 - 0.02) = 1 bar.
        int bars = Math.Max(1, (int)Math.Ceiling(noteEnd / (double)barTicks - 0.02));
        return new MidiLoop
        {
            Name = Path.GetFileNameWithoutExtension(path),
            LengthTicks = bars * barTicks,
            // une note commençant après la fin est hors du cycle
            Notes = notes.Where(n => n.Start < bars * barTicks).ToArray(),
            Controls = controls.Where(c => c.Tick < bars * barTicks).ToArray(),
        };
    }

    /// <summary>Exporte les boucles du morceau ; une piste MIDI par boucle.</summary>
    public static void Export(string path, double bpm,
        IEnumerable<(string Name, MidiLoop Loop, int Channel)> loops, TimeSignature? signature = null)
    {
        var time = signature ?? TimeSignature.Common;
        var file = new MidiFile { TimeDivision = new TicksPerQuarterNoteTimeDivision(Timing.Ppq) };
        // The tempo is stored in microseconds per quarter note, for example 120 BPM gives 500000.
        var conductor = new TrackChunk(
            new SetTempoEvent((long)Math.Round(60_000_000.0 / bpm)),
            new TimeSignatureEvent((byte)time.Numerator, (byte)time.Denominator));
        file.Chunks.Add(conductor);
        foreach (var (name, loop, channel) in loops)
        {
            // (tick, ordre à tick égal, événement) : le transpose est figé dans les
            // hauteurs, sauf sur le canal de percussions
            var events = new List<(long Tick, int Order, MidiEvent Event)>();
            // Only channel 9 keeps its written pitches.
            int shift = channel == 9 ? 0 : loop.Transpose;
            foreach (var n in loop.Notes)
            {
                int len = Math.Min(n.Length, loop.LengthTicks - n.Start);
                int pitch = n.Pitch + shift;
                // Notes past the loop end, truncated to nothing, or transposed outside 0..127 are
                // dropped rather than wrapped.
                if (n.Start >= loop.LengthTicks || len <= 0 || (uint)pitch > 127)
                    continue;
                events.Add((n.Start, 2, new NoteOnEvent((SevenBitNumber)pitch, (SevenBitNumber)n.Velocity)
                {
                    Channel = (FourBitNumber)channel,
                }));
                // ordre à tick égal : fin avant début, pour un legato toujours tenu
                events.Add((n.Start + len, 0, new NoteOffEvent((SevenBitNumber)pitch, (SevenBitNumber)0)
                {
                    Channel = (FourBitNumber)channel,
                }));
            }
            foreach (var c in loop.Controls.Where(c => c.Tick < loop.LengthTicks))
                events.Add((c.Tick, 1, c.Number == MidiControl.PitchBend
                    ? new PitchBendEvent((ushort)c.Value) { Channel = (FourBitNumber)channel }
                    : new ControlChangeEvent((SevenBitNumber)c.Number, (SevenBitNumber)c.Value)
                    {
                        Channel = (FourBitNumber)channel,
                    }));
            var track = new TrackChunk(new SequenceTrackNameEvent(name));
            long last = 0;
            // Order 0 puts note-offs first, then controllers (1), then note-ons (2), so a repeated
            // pitch at the same tick is re-struck instead of being cut off at once.
            foreach (var e in events.OrderBy(e => e.Tick).ThenBy(e => e.Order))
            {
                // SMF events store the delta from the previous event, not absolute ticks, so the
                // sort must happen before this step.
                e.Event.DeltaTime = e.Tick - last;
                last = e.Tick;
                track.Events.Add(e.Event);
            }
            // la boucle garde toute sa longueur même si les notes s'arrêtent avant :
            // sans cet événement muet, la piste terminerait sur la dernière note
            track.Events.Add(new MarkerEvent("loop end") { DeltaTime = loop.LengthTicks - last });
            file.Chunks.Add(track);
        }
        file.Write(path, overwriteFile: true);
    }
}
