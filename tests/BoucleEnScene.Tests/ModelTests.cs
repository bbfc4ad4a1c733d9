/*
 * Exercises the project model in memory, with no window, through the demos, saving and reopening,
 * scene moves, clones, the timeline and pedal ranges. Only the save test touches the disk, in a
 * temporary folder that the finally block deletes even when an assertion fails. Clones are checked
 * to share one note store, seen through CloneId and ContentKey, while passes and transpose stay
 * each loop's own.
 */
using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Model;
using Xunit;

namespace BoucleEnScene.Tests;

public class ModelTests
{
    [Theory]
    [InlineData(DemoStyle.PopRock)]
    [InlineData(DemoStyle.Funk)]
    [InlineData(DemoStyle.Electro)]
    [InlineData(DemoStyle.Jazz)]
    public void Demo_OpensWithItsLoops(DemoStyle style)
    {
        // OfType keeps only MidiLoop instances, so empty cells and audio loops are not counted.
        var loops = Demos.Create(style).Tracks.SelectMany(t => t.Slots).OfType<MidiLoop>().ToList();

        Assert.True(loops.Count > 10);
        // The loop name is the assertion message, so an empty demo loop is named in the report.
        Assert.All(loops, loop => Assert.True(loop.Notes.Length > 0 || loop.Controls.Length > 0, loop.Name));
        // Every demo ends on loops with their own final beat.
        Assert.Contains(loops, loop => loop.Final is { Length: > 0 });
    }

    [Fact]
    public void Project_SavesAndReopensUnchanged()
    {
        var dir = Directory.CreateTempSubdirectory("bes-model").FullName;
        try
        {
            var project = Project.CreateDefault();
            var piano = project.Tracks[1];
            var verse = new MidiLoop
            {
                Name = "Couplet", LengthTicks = 384, Passes = 2,
                Notes = [MidiNote.Create(96, 48, 64, 90), MidiNote.Create(0, 96, 60, 100)],
                Controls = [MidiControl.Pedal(12, true), MidiControl.Pedal(300, false), new MidiControl(40, MidiControl.PitchBend, 9000)],
                Final = new FinalBeat { Notes = [MidiNote.Create(0, 192, 48, 110)], Controls = [MidiControl.Pedal(0, true), MidiControl.Pedal(190, false)] },
            };
            piano.SetLoop(0, verse);
            // The clone gets a transpose of 5 and no passes, so the saved file holds two loops
            // that differ in these fields yet share their notes.
            var clone = (MidiLoop)verse.CreateClone();
            clone.Transpose = 5;
            clone.Passes = null;
            piano.SetLoop(2, clone);
            // Slots is sized to the scene count so the audio track has one cell per scene row.
            var audio = new Track { Kind = TrackKind.Audio, Name = "Audio", Slots = new Loop[project.Scenes.Count] };
            audio.SetLoop(1, new AudioLoop
            {
                Name = "Boucle", FilePath = Path.Combine(dir, "sons", "boucle.wav"), OriginalBpm = 98.5,
                LengthTicks = 768, Warp = WarpMode.Repitch, Gain = 0.7f,
            });
            project.AddTrack(audio);
            string path = Path.Combine(dir, "projet" + ProjectSerializer.Extension);

            ProjectSerializer.Save(project, path);
            var reopened = ProjectSerializer.Load(path);

            Assert.Equal(ProjectSerializer.Fingerprint(project), ProjectSerializer.Fingerprint(reopened));
            var loops = reopened.Tracks[1].Slots;
            // Beyond the fingerprint, the two clones must still share one ContentKey object after
            // loading, and the audio path must come back as the same full path under the temporary
            // folder.
            Assert.Same(loops[0]!.ContentKey, loops[2]!.ContentKey);
            Assert.Equal(Path.Combine(dir, "sons", "boucle.wav"), ((AudioLoop)reopened.Tracks[^1].GetLoop(1)!).FilePath);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void MoveScene_TakesAlongTheSlotsOfATrackShortOfRows()
    {
        // Three scenes, but the track has a single slot; moving scene 0 to 2 must still carry its
        // loop to row 2.
        var project = new Project { Scenes = [new Scene(), new Scene(), new Scene()] };
        var loop = new MidiLoop();
        var track = new Track { Slots = [loop] };
        project.AddTrack(track);

        project.MoveScene(0, 2);
        Assert.Same(loop, track.GetLoop(2));
    }

    [Fact]
    public void Clone_SharesNotesButNotPassesOrTransposition_UntilDetached()
    {
        var source = new MidiLoop { Passes = 2, Notes = [MidiNote.Create(0, 96, 60, 100)] };
        var clone = (MidiLoop)source.CreateClone();
        clone.Passes = 4;
        clone.Transpose = 3;

        // The note is added through the clone and the source sees it, 2 notes, because the notes
        // are shared, while passes and transpose stay the source's own.
        clone.AddNote(MidiNote.Create(192, 96, 67, 100));

        Assert.Equal(2, source.Notes.Length);
        Assert.Equal(2, source.Passes);
        Assert.Equal(0, source.Transpose);
        Assert.Equal(source.CloneId, clone.CloneId);

        // After Detach, clearing the clone's notes leaves the source with its 2 notes, and CloneId
        // is gone.
        clone.Detach();
        clone.Update(_ => []);
        Assert.Equal(2, source.Notes.Length);
        Assert.Null(clone.CloneId);
    }

    [Fact]
    public void Timeline_NotesPastTheEndBelongToTheFinalBeat()
    {
        var loop = new MidiLoop { LengthTicks = 384, Notes = [MidiNote.Create(0, 96, 60, 100)] };

        // A note at 400 in a 384-tick loop lies past the end, so it goes to the final beat at 400
        // - 384 = 16; TimelineNotes gives both back on one timeline, at 0 and 400.
        loop.UpdateTimeline(notes => notes.Append(MidiNote.Create(400, 24, 62, 100)));
        Assert.Single(loop.Notes);
        Assert.Equal(16, Assert.Single(loop.Final!.Notes).Start);
        Assert.Equal(new[] { 0, 400 }, loop.TimelineNotes().Select(n => n.Start));

        // Dropping every note from 384 on empties the final beat, and Final becomes null rather
        // than an empty beat.
        loop.UpdateTimeline(notes => notes.Where(n => n.Start < 384));
        Assert.Null(loop.Final);
        Assert.Single(loop.Notes);
    }

    [Fact]
    public void Pedal_HeldAcrossTheLoopEnd_GoesOnFromItsStart_AndOverlapsJoin()
    {
        var loop = new MidiLoop { LengthTicks = 384 };

        // A pedal from 300 held 134 ticks would end at 434, past the 384-tick end, so it keeps 300
        // to 384 and goes on from the start up to 434 - 384 = 50.
        loop.AddPedal(300, 134);
        Assert.Equal(new[] { (0, 50), (300, 384) }, loop.PedalRanges());

        // The ranges 10 to 100 and 50 to 200 overlap, so they join into one, 10 to 200.
        loop.SetPedalRanges([(10, 100), (50, 200)]);
        Assert.Equal(new[] { (10, 200) }, loop.PedalRanges());
    }
}
