using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Model;
using NAudio.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

public class MidiFileTests
{
    [Fact]
    public void Import_FileFromAnotherTool_KeepsNotesLengthsAndControls()
    {
        // Written by NAudio at 480 ticks per quarter, on channel 10 (NAudio counts from 1).
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "drums.mid");
        var events = new MidiEventCollection(1, 480);
        var track = events.AddTrack();
        track.Add(new NoteEvent(0, 10, MidiCommandCode.NoteOn, 36, 100));
        track.Add(new ControlChangeEvent(240, 10, MidiController.Modulation, 50));
        track.Add(new ControlChangeEvent(240, 10, MidiController.MainVolume, 50));
        track.Add(new NoteEvent(240, 10, MidiCommandCode.NoteOff, 36, 0));
        track.Add(new PitchWheelChangeEvent(300, 10, 9000));
        track.Add(new NoteEvent(480, 10, MidiCommandCode.NoteOn, 38, 90));
        track.Add(new NoteEvent(720, 10, MidiCommandCode.NoteOn, 38, 0));
        // Ends just past the bar line: the loop stays one bar long.
        track.Add(new NoteEvent(1440, 10, MidiCommandCode.NoteOn, 42, 70));
        track.Add(new NoteEvent(1950, 10, MidiCommandCode.NoteOff, 42, 0));
        track.Add(new MetaEvent(MetaEventType.EndTrack, 0, 1950));
        MidiFile.Export(path, events);

        var loop = MidiFileIO.Import(path, null, out bool drums);

        Assert.True(drums);
        Assert.Equal(384, loop.LengthTicks);
        Assert.Equal([MidiNote.Create(0, 48, 36, 100), MidiNote.Create(96, 48, 38, 90), MidiNote.Create(288, 102, 42, 70)],
            loop.Notes);
        // Only modulation, sustain and pitch bend are kept.
        Assert.Equal([new MidiControl(48, 1, 50), new MidiControl(60, 128, 9000)], loop.Controls);
    }

    [Fact]
    public void Export_Scene_ReadsBackWithItsNotesTempoAndSignature()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "scene.mid");
        var melody = new MidiLoop
        {
            Name = "melody",
            LengthTicks = 336,
            Notes = [MidiNote.Create(0, 48, 60, 100), MidiNote.Create(48, 48, 60, 80), MidiNote.Create(300, 100, 64, 70)],
            Controls = [new MidiControl(10, 64, 127), new MidiControl(20, 128, 10000)],
            Transpose = 2,
        };
        var beat = new MidiLoop { Name = "beat", LengthTicks = 336, Notes = [MidiNote.Create(0, 96, 36, 110)], Transpose = 5 };

        MidiFileIO.Export(path, 90, [("melody", melody, 0), ("beat", beat, 9)], new TimeSignature(7, 8));

        var file = new MidiFile(path, true);
        Assert.Equal(3, file.Tracks);
        Assert.Equal(666667, file.Events[0].OfType<TempoEvent>().Single().MicrosecondsPerQuarterNote);
        var signature = file.Events[0].OfType<TimeSignatureEvent>().Single();
        // The file stores the denominator as a power of two: 3 for eighths.
        Assert.Equal((7, 3), (signature.Numerator, signature.Denominator));

        var loop = MidiFileIO.Import(path, null, out bool drums);
        Assert.False(drums);
        // One 7/8 bar; the transpose is fixed into the pitches except on the drum channel, and the
        // last note is cut at the loop end.
        Assert.Equal(336, loop.LengthTicks);
        Assert.Equal(
            [MidiNote.Create(0, 96, 36, 110), MidiNote.Create(0, 48, 62, 100), MidiNote.Create(48, 48, 62, 80), MidiNote.Create(300, 36, 66, 70)],
            loop.Notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch));
        Assert.Equal(melody.Controls, loop.Controls);
    }
}
