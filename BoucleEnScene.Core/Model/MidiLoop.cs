using System.Text.Json.Serialization;

namespace BoucleEnScene.Core.Model;

/// <summary>
/// A loop of MIDI notes and controls, with its own ending (<see cref="Final"/>).
///
/// The audio thread plays the notes while the editor and the recorder change them, so the arrays
/// are never changed in place: every edit builds a new sorted array and publishes it whole, like
/// <c>Project.Replace</c>. A reader holding the former array never sees it change under it.
/// </summary>
public sealed class MidiLoop : Loop
{
    private sealed class MidiContent : Content
    {
        public MidiNote[] Notes = [];
        public MidiControl[] Controls = [];
        public FinalBeat? Final;
        public int Version;
    }

    public MidiLoop() : base(new MidiContent()) { }

    private MidiContent Midi => (MidiContent)_content;

    /// <summary>Semitones added to the notes as they play. Belongs to the cell, so a clone can
    /// play its twin's notes at another pitch.</summary>
    public int Transpose { get; set; }

    /// <summary>Sorted by start, then pitch. Changed through <see cref="Update"/>.</summary>
    public MidiNote[] Notes { get => Volatile.Read(ref Midi.Notes); init => Midi.Notes = Sorted(value); }

    /// <summary>Sorted by tick. Changed through <see cref="UpdateControls"/>.</summary>
    public MidiControl[] Controls { get => Volatile.Read(ref Midi.Controls); init => Midi.Controls = Sorted(value); }

    /// <summary>The ending played once the loop stops at the end of a pass, or <c>null</c>.</summary>
    public FinalBeat? Final
    {
        get => Volatile.Read(ref Midi.Final);
        set
        {
            Volatile.Write(ref Midi.Final, value);
            Changed();
        }
    }

    /// <summary>Bumps whenever the notes, the controls or the ending change, whoever changed them.</summary>
    [JsonIgnore]
    public int Version => Volatile.Read(ref Midi.Version);

    /// <summary>The longest the ending may last: as long as one pass.</summary>
    [JsonIgnore]
    public int MaxFinalTicks => LengthTicks;

    private void Changed() => Interlocked.Increment(ref Midi.Version);

    internal static MidiNote[] Sorted(IEnumerable<MidiNote>? notes)
        => [.. (notes ?? []).OrderBy(n => n.Start).ThenBy(n => n.Pitch)];

    /// <summary>
    /// The sort is stable, so controls at one tick keep their order: the last one wins.
    /// </summary>
    internal static MidiControl[] Sorted(IEnumerable<MidiControl>? controls)
        => [.. (controls ?? []).OrderBy(c => c.Tick)];

    /// <summary>
    /// Publishes a new version of an array. The change builds on the array currently published,
    /// so an edit landing meanwhile from another thread is not lost; it may therefore run more
    /// than once.
    /// </summary>
    private static void Replace<T>(ref T[] field, Func<T[], T[]> change)
    {
        T[] current;
        do
            current = Volatile.Read(ref field);
        while (Interlocked.CompareExchange(ref field, change(current), current) != current);
    }

    /// <summary>Replaces the notes by what <paramref name="change"/> makes of them, sorted.</summary>
    public void Update(Func<MidiNote[], IEnumerable<MidiNote>> change)
    {
        Replace(ref Midi.Notes, notes => Sorted(change(notes)));
        Changed();
    }

    /// <summary>Replaces the controls by what <paramref name="change"/> makes of them, sorted.</summary>
    public void UpdateControls(Func<MidiControl[], IEnumerable<MidiControl>> change)
    {
        Replace(ref Midi.Controls, controls => Sorted(change(controls)));
        Changed();
    }

    public void AddNote(MidiNote note) => Update(notes => notes.Append(note));

    /// <summary>The first index whose note starts at or after <paramref name="tick"/>.</summary>
    public static int LowerBound(MidiNote[] notes, int tick)
    {
        int low = 0, high = notes.Length;
        while (low < high)
        {
            int middle = (low + high) >>> 1;
            if (notes[middle].Start < tick) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    /// <summary>The first index whose control is at or after <paramref name="tick"/>.</summary>
    public static int LowerBound(MidiControl[] controls, int tick)
    {
        int low = 0, high = controls.Length;
        while (low < high)
        {
            int middle = (low + high) >>> 1;
            if (controls[middle].Tick < tick) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    // —— The timeline: the loop followed by its ending ——

    /// <summary>
    /// The notes as the editor shows them: the pass, then the ending's notes placed after
    /// <see cref="Loop.LengthTicks"/>. Notes left past the end by a shortened loop are not heard,
    /// so they are not shown.
    /// </summary>
    public MidiNote[] TimelineNotes()
    {
        int length = LengthTicks;
        return [.. Notes.Where(n => n.Start < length), .. Shifted(Final?.Notes ?? [], length)];
    }

    /// <summary>
    /// Replaces the <see cref="TimelineNotes"/>: what starts before the end goes to the loop, the
    /// rest to its ending. Notes past the end of a shortened loop are kept as they were.
    /// </summary>
    public void UpdateTimeline(Func<MidiNote[], IEnumerable<MidiNote>> change)
    {
        int length = LengthTicks;
        var final = Final;
        MidiNote[] after = [];
        Update(notes =>
        {
            MidiNote[] timeline = [.. change([.. notes.Where(n => n.Start < length), .. Shifted(final?.Notes ?? [], length)])];
            after = [.. Shifted(timeline.Where(n => n.Start >= length), -length)];
            return notes.Where(n => n.Start >= length).Concat(timeline.Where(n => n.Start < length));
        });
        Final = FinalOf(after, final?.Controls ?? []);
    }

    private static IEnumerable<MidiNote> Shifted(IEnumerable<MidiNote> notes, int ticks)
        => notes.Select(n => n with { Start = n.Start + ticks, OriginalStart = n.OriginalStart + ticks });

    /// <summary>An ending, or <c>null</c> when there is nothing left in it.</summary>
    private static FinalBeat? FinalOf(IEnumerable<MidiNote> notes, IEnumerable<MidiControl> controls)
    {
        var final = new FinalBeat { Notes = [.. notes], Controls = [.. controls] };
        return final.Notes.Length == 0 && final.Controls.Length == 0 ? null : final;
    }

    /// <summary>
    /// How far past the end of the pass the loop sounds: its ending, or a note of the pass that
    /// rings on.
    /// </summary>
    public int FinalReach()
    {
        int length = LengthTicks;
        int reach = Final?.Length ?? 0;
        foreach (var note in Notes)
            if (note.Start < length) reach = Math.Max(reach, note.End - length);
        return reach;
    }

    /// <summary>
    /// Two passes' worth of the loop in one: the notes and controls of the pass are repeated after
    /// it. Notes past the former end, unheard until now, are dropped rather than heard at once.
    /// </summary>
    public void DoubleLength()
    {
        int length = LengthTicks;
        Update(notes =>
        {
            var kept = notes.Where(n => n.Start < length).ToArray();
            return kept.Concat(Shifted(kept, length));
        });
        // A control on the end itself (a pedal let go there) closes each of the two passes.
        UpdateControls(controls =>
        {
            var kept = controls.Where(c => c.Tick <= length).ToArray();
            return kept.Concat(kept.Select(c => c with { Tick = c.Tick + length }));
        });
        LengthTicks = length * 2;
    }

    // —— Sustain pedal ——

    /// <summary>The pass's pedal presses, as (down, up) ticks.</summary>
    public List<(int Start, int End)> PedalRanges() => RangesOf(Controls, LengthTicks);

    /// <summary>The ending's pedal presses, counted from its start.</summary>
    public List<(int Start, int End)> FinalPedalRanges() => RangesOf(Final?.Controls ?? [], MaxFinalTicks);

    /// <summary>Replaces the pass's pedal by these presses; overlapping ones join.</summary>
    public void SetPedalRanges(IEnumerable<(int Start, int End)> ranges)
    {
        var wanted = ranges.ToArray();
        UpdateControls(controls => WithPedal(controls, wanted));
    }

    /// <summary>Replaces the ending's pedal by these presses, counted from its start.</summary>
    public void SetFinalPedalRanges(IEnumerable<(int Start, int End)> ranges)
    {
        var final = Final;
        Final = FinalOf(final?.Notes ?? [], WithPedal(final?.Controls ?? [], ranges));
    }

    /// <summary>
    /// A press recorded at <paramref name="position"/> in the pass, held for
    /// <paramref name="length"/> ticks: held across the end of the pass, it goes on from its
    /// start. No press lasts more than a pass.
    /// </summary>
    public void AddPedal(int position, int length)
    {
        int loopLength = LengthTicks;
        int end = position + Math.Min(length, loopLength);
        (int Start, int End)[] added = end <= loopLength
            ? [(position, end)]
            : [(position, loopLength), (0, end - loopLength)];
        UpdateControls(controls => WithPedal(controls, RangesOf(controls, loopLength).Concat(added)));
    }

    /// <summary>
    /// Pairs each press with the next release; a press never released lasts until
    /// <paramref name="end"/>.
    /// </summary>
    private static List<(int Start, int End)> RangesOf(MidiControl[] controls, int end)
    {
        var ranges = new List<(int Start, int End)>();
        int? down = null;
        foreach (var control in controls)
        {
            if (control.Number != MidiControl.Sustain) continue;
            if (control.IsDown) down ??= control.Tick;
            else if (down is { } start)
            {
                if (control.Tick > start) ranges.Add((start, control.Tick));
                down = null;
            }
        }
        if (down is { } open && end > open) ranges.Add((open, end));
        return ranges;
    }

    /// <summary>
    /// The controls with their pedal replaced by <paramref name="ranges"/>: empty ones are dropped,
    /// overlapping or touching ones joined, so a release never lands on a press.
    /// </summary>
    private static IEnumerable<MidiControl> WithPedal(IEnumerable<MidiControl> controls, IEnumerable<(int Start, int End)> ranges)
    {
        var merged = new List<(int Start, int End)>();
        foreach (var (start, end) in ranges.Where(r => r.End > r.Start).OrderBy(r => r.Start))
        {
            if (merged.Count > 0 && start <= merged[^1].End)
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            else
                merged.Add((start, end));
        }
        return controls.Where(c => c.Number != MidiControl.Sustain)
            .Concat(merged.SelectMany(r => new[] { MidiControl.Pedal(r.Start, true), MidiControl.Pedal(r.End, false) }));
    }

    // —— Bend and modulation curves ——

    /// <summary>
    /// Replaces the points of controller <paramref name="number"/> from <paramref name="first"/> to
    /// <paramref name="last"/> (inclusive) by <paramref name="controls"/>.
    /// </summary>
    public void ReplaceCurve(int number, int first, int last, MidiControl[] controls)
        => UpdateControls(existing => Replaced(existing, number, first, last, controls));

    /// <summary>The same, in the ending, counted from its start.</summary>
    public void ReplaceFinalCurve(int number, int first, int last, MidiControl[] controls)
    {
        var final = Final;
        Final = FinalOf(final?.Notes ?? [], Replaced(final?.Controls ?? [], number, first, last, controls));
    }

    private static IEnumerable<MidiControl> Replaced(MidiControl[] existing, int number, int first, int last,
        MidiControl[] controls)
        => existing.Where(c => c.Number != number || c.Tick < first || c.Tick > last).Concat(controls);
}
