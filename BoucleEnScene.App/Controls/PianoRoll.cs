/*
 * Draws a MIDI loop's notes as a piano roll and edits them with the pointer, as an Avalonia
 * control: one lane per pitch, or per General MIDI drum, over a bar and beat grid, followed by a
 * shaded final zone past the loop's end. Styled properties drive drawing and layout, and class
 * handlers rebuild the lane tables `_rows` and `_rowOf`, which `X`, `Y` and `PitchAt` use to
 * convert between pixels, ticks and pitches. A press picks a `DragMode` and snapshots the grabbed
 * notes into `_groupStart`. Each move builds replacement notes from that snapshot and swaps them
 * into the loop through `UpdateTimeline`, removing the previous `_group`; release ends the gesture
 * and refreshes the lanes. `Editing` fires at most once per gesture, before the first change, and
 * `Preview` reports each pitch that lights up or goes dark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.App.Controls;

public sealed class PianoRoll : Control
{
    /// <summary>
    /// The shared empty list that `Selection` defaults to and is reset to whenever the selection is
    /// cleared.
    /// </summary>
    public static readonly IReadOnlyList<MidiNote> NoSelection = Array.Empty<MidiNote>();
    public static readonly StyledProperty<MidiLoop?> MidiLoopProperty =
        AvaloniaProperty.Register<PianoRoll, MidiLoop?>(nameof(MidiLoop));

    /// <summary>
    /// Defaults to -1, which `Render` takes as no playhead and skips the line.
    /// </summary>
    public static readonly StyledProperty<double> PlayheadProperty =
        AvaloniaProperty.Register<PianoRoll, double>(nameof(Playhead), -1);

    /// <summary>
    /// Defaults to 24 ticks. Any value of 1 or less turns snapping off, and ticks are then rounded
    /// to whole ticks.
    /// </summary>
    public static readonly StyledProperty<int> SnapProperty =
        AvaloniaProperty.Register<PianoRoll, int>(nameof(Snap), 24);

    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<PianoRoll, int>(nameof(Version));

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<PianoRoll, double>(nameof(Zoom), NormalZoom);

    /// <summary>
    /// Bit n set lights key n in the loop's color on the keyboard, unless that key is being
    /// previewed.
    /// </summary>
    public static readonly StyledProperty<UInt128> LiveKeysProperty =
        AvaloniaProperty.Register<PianoRoll, UInt128>(nameof(LiveKeys));

    public static readonly StyledProperty<MidiNote?> PointedNoteProperty =
        AvaloniaProperty.Register<PianoRoll, MidiNote?>(nameof(PointedNote));

    public static readonly StyledProperty<IReadOnlyList<MidiNote>> SelectionProperty =
        AvaloniaProperty.Register<PianoRoll, IReadOnlyList<MidiNote>>(nameof(Selection), NoSelection);

    /// <summary>
    /// The starting lane height. `ZoomRows` keeps it between `MinRowHeight` and `MaxRowHeight`.
    /// </summary>
    public const double NormalRowHeight = 15;
    private const double MinRowHeight = 6;
    private const double MaxRowHeight = 32;
    public static readonly StyledProperty<double> RowHeightProperty =
        AvaloniaProperty.Register<PianoRoll, double>(nameof(RowHeight), NormalRowHeight);

    // Kept in step with the labels, so they stay readable when the lanes are squashed.
    public const double NormalKeyWidth = 70;
    /// <summary>
    /// The drum keyboard's width at a label size of `DrumKeyWidthLabelSize`. `UpdateKeyWidth`
    /// scales it in proportion to the actual label size.
    /// </summary>
    public const double DrumKeyWidth = 112;
    private const double DrumKeyWidthLabelSize = 8;
    public const double KeyGap = 8;
    /// <summary>
    /// Wheel zoom stays between `MinZoom` and `MaxZoom`. `NormalZoom` is also the most `FitToWidth`
    /// will choose, so fitting a short loop never zooms in past the default.
    /// </summary>
    private const double MinZoom = 0.1;
    private const double NormalZoom = 1.83;
    private const double MaxZoom = 6;
    public static readonly StyledProperty<double> KeyWidthProperty =
        AvaloniaProperty.Register<PianoRoll, double>(nameof(KeyWidth), NormalKeyWidth);

    public static readonly StyledProperty<bool> DrumKeysProperty =
        AvaloniaProperty.Register<PianoRoll, bool>(nameof(DrumKeys));

    public static readonly StyledProperty<bool> UsedDrumsOnlyProperty =
        AvaloniaProperty.Register<PianoRoll, bool>(nameof(UsedDrumsOnly));

    /// <summary>
    /// Lane 0 holds pitch 127 and lane 127 holds pitch 0, so high notes are at the top.
    /// </summary>
    private static readonly int[] AllRows = Enumerable.Range(0, 128).Select(row => 127 - row).ToArray();
    /// <summary>
    /// Every pitch from 27 up to `GeneralMidiDrums.Last`, highest first.
    /// </summary>
    private static readonly int[] DrumRows = Enumerable.Range(27, GeneralMidiDrums.Last - 27 + 1).Reverse().ToArray();

    /// <summary>
    /// `_rows[i]` is the pitch drawn in lane i, from top to bottom. `_rowOf` is its inverse, and
    /// `UpdateRows` rebuilds both together.
    /// </summary>
    private int[] _rows = AllRows;
    // Each pitch's line number, or -1 when it has no lane.
    private readonly int[] _rowOf = AllRows.ToArray();

    // What we grab in the grid.
    private const double EdgeWidth = 6;
    /// <summary>
    /// The resize cursor shows over either edge of a note, the hand cursor over its body.
    /// </summary>
    private static readonly Cursor ResizeCursor = new Cursor(StandardCursorType.SizeWestEast);
    private static readonly Cursor HandCursor = new Cursor(StandardCursorType.Hand);

    // What follows the pointer while we work on the roll.
    private enum DragMode
    {
        None,
        Move,
        Resize,
        /// <summary>
        /// Moves a note's start while its end stays put.
        /// </summary>
        ResizeStart,
        /// <summary>
        /// A vertical drag that changes velocity rather than position.
        /// </summary>
        Velocity,
        /// <summary>
        /// A rubber band drawn with Ctrl held, starting from empty grid.
        /// </summary>
        Select,
    }

    // The notes as they were when we grabbed them.
    private MidiNote[] _groupStart = Array.Empty<MidiNote>();
    // What they are now, when they differ from where they started.
    private MidiNote[] _group = Array.Empty<MidiNote>();
    // The note we grabbed.
    private int _grabbed;
    /// <summary>
    /// True when the grabbed group is the selection, so the selection follows the notes as they
    /// change.
    /// </summary>
    private bool _groupSelected;

    private DragMode _drag;
    /// <summary>
    /// The pointer position at the press. Every drag offset is measured from it, and it also
    /// anchors the rubber band.
    /// </summary>
    private Point _dragOrigin;

    // Told when we are lighting up or dimming a pitch, to sound it.
    public event Action<int, bool>? Preview;

    // Called just before we change the roll, so that we can keep an undo step.
    public event Action? Editing;

    /// <summary>
    /// Set by `BeginEdit` so that `Editing` fires once per gesture. Each gesture clears it first,
    /// so each gets its own undo step.
    /// </summary>
    private bool _editing;

    // The cursor position, to paste where we are pointing.
    private Point? _pointer;

    // What we are hearing and what we are pointing at, for the keyboard beside us.
    private int _previewPitch = -1;
    /// <summary>
    /// -1 means no pitch. `Render` lights `_previewPitch` in preference to this one.
    /// </summary>
    private int _hoverPitch = -1;

    /// <summary>
    /// Clipping keeps note tags and lanes from being painted outside the control. `FitToWidth` runs
    /// after every layout pass but does nothing unless a fit is pending.
    /// </summary>
    public PianoRoll()
    {
        ClipToBounds = true;
        // Fit once we know the width that is ours.
        LayoutUpdated += delegate { FitToWidth(); };
    }

    // Set when a loop comes in, to fit it to the width once we know it.
    private bool _fitPending;

    /// <summary>
    /// Picks the zoom that shows the loop and its final zone across the viewport. For example, with
    /// a viewport 900 px wide, `GridLeft` at 78, a 1536-tick loop and a 384-tick zone: (900 − 78 −
    /// 24 − 1) / 1920 ≈ 0.415 px per tick.
    /// </summary>
    private void FitToWidth()
    {
        if (!_fitPending || !IsEffectivelyVisible) return;
        // Until the control sits in a ScrollViewer with a positive viewport width, the fit stays
        // pending and is tried again on the next layout.
        if (this.FindAncestorOfType<ScrollViewer>() is not { Viewport.Width: > 0 } scroll) return;
        // Cleared before `Zoom` is set, because the new zoom triggers another measure and another
        // `LayoutUpdated`.
        _fitPending = false;
        Zoom = Math.Clamp((scroll.Viewport.Width - GridLeft - RightMargin - 1) / (Length + FinalZone), MinZoom, NormalZoom);
    }

    // The height of a pitch's lane. The note name follows it.
    public double RowHeight
    {
        get => GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    /// <summary>
    /// 80 % of the lane height, kept between 5 and 18. A 15 px lane gives 12, a 6 px lane gives 5
    /// (4.8 raised), and a 32 px lane gives 18 (25.6 lowered).
    /// </summary>
    private double LabelSize => Math.Clamp(RowHeight * 0.8, 5, 18);

    /// <summary>
    /// The drum keyboard widens with its labels but is never narrower than the piano one. For a 15
    /// px lane, label size 12 gives ceil(112 × 12 / 8) = 168; for a 6 px lane, label size 5 gives
    /// 70.
    /// </summary>
    private void UpdateKeyWidth()
    {
        KeyWidth = DrumKeys ? Math.Max(NormalKeyWidth, Math.Ceiling(DrumKeyWidth * LabelSize / DrumKeyWidthLabelSize)) : NormalKeyWidth;
    }

    // The width of the keyboard beside the grid.
    public double KeyWidth
    {
        get => GetValue(KeyWidthProperty);
        set => SetValue(KeyWidthProperty, value);
    }

    // Drum lanes with the drums' names instead of a piano keyboard.
    public bool DrumKeys
    {
        get => GetValue(DrumKeysProperty);
        set => SetValue(DrumKeysProperty, value);
    }

    // Only the lanes of the drums the loop plays.
    public bool UsedDrumsOnly
    {
        get => GetValue(UsedDrumsOnlyProperty);
        set => SetValue(UsedDrumsOnlyProperty, value);
    }

    /// <summary>
    /// The x where tick 0 sits: the keyboard plus the gap beside it.
    /// </summary>
    private double GridLeft => KeyWidth + KeyGap;
    /// <summary>
    /// A lane is dark for each black key, and in drum mode also for each pitch without a General
    /// MIDI name.
    /// </summary>
    private bool IsDark(int pitch) => IsBlack(pitch) || DrumKeys && GeneralMidiDrums.Name(pitch) == null;

    public MidiLoop? MidiLoop
    {
        get => GetValue(MidiLoopProperty);
        set => SetValue(MidiLoopProperty, value);
    }

    // The tick a track is playing at, or -1 when none is.
    public double Playhead
    {
        get => GetValue(PlayheadProperty);
        set => SetValue(PlayheadProperty, value);
    }

    // The grid notes snap to, in ticks.
    public int Snap
    {
        get => GetValue(SnapProperty);
        set => SetValue(SnapProperty, value);
    }

    // Bumped when the notes change.
    public int Version
    {
        get => GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    // Pixels per tick.
    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    // The note whose velocity is being dragged.
    public MidiNote? PointedNote
    {
        get => GetValue(PointedNoteProperty);
        set => SetValue(PointedNoteProperty, value);
    }

    // The keys sounding at this very moment, as a 128-bit set.
    public UInt128 LiveKeys
    {
        get => GetValue(LiveKeysProperty);
        set => SetValue(LiveKeysProperty, value);
    }

    public IReadOnlyList<MidiNote> Selection
    {
        get => GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    /// <summary>
    /// Returns early once the gesture has already announced itself, so hosts see only one `Editing`
    /// call however many changes follow.
    /// </summary>
    private void BeginEdit()
    {
        if (_editing) return;
        _editing = true;
        Editing?.Invoke();
    }

    // The time signature the grid is drawn in.
    public TimeSignature Signature
    {
        get => GetValue(SignatureProperty);
        set => SetValue(SignatureProperty, value);
    }

    public static readonly StyledProperty<TimeSignature> SignatureProperty =
        AvaloniaProperty.Register<PianoRoll, TimeSignature>(nameof(Signature), TimeSignature.Common);

    /// <summary>
    /// Lists which properties cause a redraw and which a new measure. It then hooks the handlers
    /// that keep the key width and the lanes in step with the loop and the drum options.
    /// </summary>
    static PianoRoll()
    {
        AffectsRender<PianoRoll>(RowHeightProperty, KeyWidthProperty, DrumKeysProperty, SignatureProperty, MidiLoopProperty,
            PlayheadProperty, VersionProperty, ZoomProperty, SnapProperty, SelectionProperty, LiveKeysProperty);
        AffectsMeasure<PianoRoll>(RowHeightProperty, KeyWidthProperty, SignatureProperty, MidiLoopProperty, VersionProperty, ZoomProperty);

        // Switching between piano and drums changes both the keyboard width and the set of lanes.
        DrumKeysProperty.Changed.AddClassHandler<PianoRoll>((roll, _) =>
        {
            roll.UpdateKeyWidth();
            roll.UpdateRows();
        });
        // The lanes can shrink or grow here, so the view is scrolled back to the notes.
        UsedDrumsOnlyProperty.Changed.AddClassHandler<PianoRoll>((roll, _) =>
        {
            roll.UpdateRows();
            roll.ScrollToNotes();
        });
        // The label size follows the lane height, and in drum mode the key width follows the label
        // size.
        RowHeightProperty.Changed.AddClassHandler<PianoRoll>((roll, _) => roll.UpdateKeyWidth());
        // A new loop empties the selection, since the old notes belong to another loop. It asks
        // for a fit to the width only when a loop is present, then rebuilds the lanes and scrolls
        // to the notes.
        MidiLoopProperty.Changed.AddClassHandler<PianoRoll>((roll, _) =>
        {
            roll.Selection = NoSelection;
            roll._fitPending = roll.MidiLoop is not null;
            roll.UpdateRows();
            roll.ScrollToNotes();
        });
        // After an outside change to the notes, drops selected notes that are gone. It also
        // rebuilds the lanes, since drum lanes depend on the pitches played.
        VersionProperty.Changed.AddClassHandler<PianoRoll>((roll, _) =>
        {
            roll.PruneSelection();
            roll.UpdateRows();
        });
    }

    /// <summary>
    /// Three layouts: the piano has all 128 pitches; drums with `UsedDrumsOnly` and at least one
    /// note have only the distinct pitches played, highest first; otherwise drums have the General
    /// MIDI range plus any played pitch outside it. An empty loop with `UsedDrumsOnly` falls back
    /// to the full drum range.
    /// </summary>
    private void UpdateRows()
    {
        if (_drag != DragMode.None) return;  // No switching between piano and drums while a note moves on one.
        var rows = AllRows;
        var notes = MidiLoop?.TimelineNotes() ?? Array.Empty<MidiNote>();
        if (DrumKeys && UsedDrumsOnly && notes.Length > 0)
            rows = notes.Select(n => n.Pitch).Distinct().OrderDescending().ToArray();
        else if (DrumKeys)
            rows = DrumRows.Concat(notes.Select(n => n.Pitch)).Distinct().OrderDescending().ToArray();
        // An unchanged lane list skips the new measure and redraw.
        if (rows.SequenceEqual(_rows)) return;
        _rows = rows;
        // Pitches without a lane keep -1, which the move code checks before stepping between
        // lanes.
        Array.Fill(_rowOf, -1);
        for (var index = 0; index < rows.Length; index++) _rowOf[rows[index]] = index;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Without a loop the grid is one bar long.
    /// </summary>
    private int Length => MidiLoop?.LengthTicks ?? Timing.TicksPerBar;

    /// <summary>
    /// Converts between ticks and pixels, and between pitches and lanes. `PitchAt` clamps the lane
    /// index, so a y above or below the lanes maps to the edge lane. For example, with 15 px lanes,
    /// y = 47 is lane 3, which on the piano is pitch 124.
    /// </summary>
    private double X(double tick) => GridLeft + tick * Zoom;
    private double Y(int pitch) => _rowOf[pitch] * RowHeight;
    private double TickAt(double x) => (x - GridLeft) / Zoom;
    private int PitchAt(double y) => _rows[Math.Clamp((int)(y / RowHeight), 0, _rows.Length - 1)];

    /// <summary>
    /// Floors, rather than rounds, so that a click lands in the grid cell under the pointer. With
    /// `Snap` 24, tick 70.5 becomes floor(2.94) × 24 = 48, and tick −5 becomes −24.
    /// </summary>
    private int SnapTick(double tick)
    {
        return Snap > 1 ? (int)Math.Floor(tick / Snap) * Snap : (int)Math.Round(tick);
    }

    /// <summary>
    /// Snaps relative to the loop's end, so the final zone's grid starts exactly at `Length`. With
    /// `Length` 100 and `Snap` 24, tick 130 becomes 100 + 24 = 124.
    /// </summary>
    private int FinalSnap(double tick) => Length + SnapTick(tick - Length);

    /// <summary>
    /// Rounds to the nearest grid line, anchored at 0, or at `Length` for the final zone. With
    /// `Snap` 24, tick 35 gives round(1.46) = 1, so 24, while tick 37 gives 2, so 48.
    /// </summary>
    private int RoundToGrid(double tick, bool final)
    {
        var offset = final ? Length : 0;
        return offset + (Snap <= 1 ? (int)Math.Round(tick - offset) : (int)Math.Round((tick - offset) / Snap) * Snap);
    }

    /// <summary>
    /// At least 3 px wide so very short notes stay visible and can be grabbed. The 1 px inset at
    /// the top leaves a gap between notes in neighboring lanes.
    /// </summary>
    private Rect NoteRect(MidiNote note) => new(X(note.Start), Y(note.Pitch) + 1, Math.Max(3, HeardLength(note) * Zoom), RowHeight - 1);

    // A note is heard no further than the end of the final zone.
    private int HeardLength(MidiNote note) => Math.Min(note.Length, FinalEnd - note.Start);

    // The length of a note created in the final zone.
    private const int NewFinalTicks = 24;

    /// <summary>
    /// A note is in the final zone when it starts at or after the loop's length.
    /// </summary>
    private bool IsFinal(MidiNote note) => note.Start >= Length;

    /// <summary>
    /// `FinalZone` is the stretch that is drawn and measured. `FinalEnd` is the furthest tick any
    /// edit may reach; without a loop it is two bars from the start.
    /// </summary>
    private int FinalZone => FinalZoneTicks(MidiLoop, Signature);

    private int FinalEnd => Length + (MidiLoop?.MaxFinalTicks ?? Length);

    // The marked stretch, always at least a beat so that it can be grabbed.
    internal static int FinalZoneTicks(MidiLoop? loop, TimeSignature signature)
    {
        // The loop's reach, clamped between a beat and the loop's maximum, or between a beat and a
        // bar when there is no loop. With 96-tick beats and a maximum of 384, a reach of 0 gives
        // 96 and a reach of 500 gives 384. When the maximum is under a beat, the maximum is used
        // for both bounds.
        var max = loop?.MaxFinalTicks ?? signature.TicksPerBar;
        return Math.Clamp(loop?.FinalReach() ?? 0, Math.Min(signature.TicksPerBeat, max), max);
    }

    /// <summary>
    /// Marks the notes that are selected, matching by equality and counting duplicates. For notes
    /// [A, B, A] with selection [A], only the first A is marked: [true, false, false]. An empty
    /// selection marks nothing.
    /// </summary>
    internal static bool[] SelectedAmong(MidiNote[] notes, IReadOnlyList<MidiNote> selection)
    {
        var selected = new bool[notes.Length];
        if (selection.Count == 0) return selected;
        var counts = selection.GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
        for (var index = 0; index < notes.Length; index++)
            if (counts.TryGetValue(notes[index], out var left) && left > 0)
            {
                selected[index] = true;
                counts[notes[index]] = left - 1;
            }
        return selected;
    }

    /// <summary>
    /// The selected notes in the timeline's order, each equal note taken as many times as it is
    /// selected.
    /// </summary>
    private MidiNote[] SelectedNotes(MidiNote[] notes)
    {
        var flags = SelectedAmong(notes, Selection);
        return notes.Where((_, index) => flags[index]).ToArray();
    }

    /// <summary>
    /// Ignores the space offered. The width runs to the end of the final zone plus the margin, and
    /// the height is one lane per row.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(X(Length + FinalZone) + RightMargin, _rows.Length * RowHeight);

    /// <summary>
    /// The five sharps of each octave. Pitch 61 gives 61 % 12 = 1, so it is black.
    /// </summary>
    private static bool IsBlack(int pitch) => (pitch % 12) is 1 or 3 or 6 or 8 or 10;

    internal const double RightMargin = 24;

    // Dark lanes, to tell the black keys one from the white ones.
    private static readonly IBrush WhiteRow = new SolidColorBrush(Color.FromRgb(36, 39, 45));
    private static readonly IBrush BlackRow = new SolidColorBrush(Color.FromRgb(28, 30, 35));
    internal static readonly IBrush FinalFill = new SolidColorBrush(Color.FromArgb(96, 16, 16, 18));
    private static readonly IPen SixteenthPen = new Pen(new SolidColorBrush(Color.FromRgb(46, 49, 56)), 1);
    private static readonly IPen BeatPen = new Pen(new SolidColorBrush(Color.FromRgb(60, 64, 72)), 1);
    private static readonly IPen BarPen = new Pen(new SolidColorBrush(Color.FromRgb(106, 112, 124)), 1);
    private static readonly IPen OctavePen = new Pen(new SolidColorBrush(Color.FromRgb(56, 59, 66)), 1);
    private static readonly IPen NoteBorder = new Pen(new SolidColorBrush(Color.FromArgb(192, 0, 0, 0)), 1);
    private static readonly IPen SelectedBorder = new Pen(Brushes.White, 1.5);
    private static readonly IBrush BandFill = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
    private static readonly IPen BandBorder = new Pen(new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)), 1);
    private static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);
    private static readonly IBrush WhiteKey = new SolidColorBrush(Color.FromRgb(221, 221, 221));
    private static readonly IBrush BlackKey = new SolidColorBrush(Color.FromRgb(34, 34, 34));
    private static readonly IBrush KeyLabel = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    private static readonly IBrush NamedKey = new SolidColorBrush(Color.FromRgb(245, 192, 112));
    private static readonly IBrush NameText = new SolidColorBrush(Color.FromRgb(240, 240, 240));
    private static readonly IBrush NameBack = new SolidColorBrush(Color.FromArgb(224, 16, 17, 20));

    /// <summary>
    /// Shades `zone` ticks from `left` and draws a line each beat, as a bar line on multiples of a
    /// bar counted from `left`. Lines start one beat in, since the line at `left` itself belongs to
    /// the grid before it.
    /// </summary>
    internal static void DrawFinalZone(DrawingContext context, double left, double zoom, int zone, TimeSignature signature, double height)
    {
        context.FillRectangle(FinalFill, new Rect(left, 0, zone * zoom, height));
        for (var tick = signature.TicksPerBeat; tick <= zone; tick += signature.TicksPerBeat)
        {
            var x = left + tick * zoom;
            context.DrawLine(tick % signature.TicksPerBar == 0 ? BarPen : BeatPen, new(x, 0), new(x, height));
        }
    }

    /// <summary>
    /// Paints back to front: lanes, grid, final zone, notes, rubber band, drag tag, keyboard, name
    /// tag, then the playhead on top. Each layer covers the ones before it.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var zone = FinalZone;
        var right = X(Length + zone);
        // A transparent fill over the whole bounds makes the empty grid receive pointer events.
        context.FillRectangle(Brushes.Transparent, new Rect(bounds.Size));

        var top = 0.0;
        var bottom = _rows.Length * RowHeight;
        foreach (var pitch in _rows)
        {
            // Lanes start at `KeyWidth`, so they also cover the gap between the keyboard and the
            // grid.
            var row = new Rect(KeyWidth, Y(pitch), right - KeyWidth, RowHeight);
            context.FillRectangle(IsDark(pitch) ? BlackRow : WhiteRow, row);
            // Drum lanes are underlined under each named drum, piano lanes under each C.
            if (DrumKeys && GeneralMidiDrums.Name(pitch) != null) context.DrawLine(BeatPen, row.BottomLeft, row.BottomRight);
            else if (!DrumKeys && pitch % 12 == 0) context.DrawLine(OctavePen, row.BottomLeft, row.BottomRight);
        }
        if (DrumKeys) context.DrawLine(BeatPen, new Point(KeyWidth, top), new Point(right, top));

        // Grid lines every `step` ticks: 24, or the beat when that is shorter. Each line takes the
        // bar pen, the beat pen or the fine pen by what it falls on.
        var step = Math.Min(24, Signature.TicksPerBeat);
        for (var tick = 0; tick <= Length; tick += step)
        {
            var pen = tick % Signature.TicksPerBar == 0 ? BarPen : tick % Signature.TicksPerBeat == 0 ? BeatPen : SixteenthPen;
            context.DrawLine(pen, new(X(tick), top), new(X(tick), bottom));
        }

        // The final zone after the loop gets a grid of its own.
        DrawFinalGrid(context, step, zone, top, bottom);

        if (MidiLoop is { } loop)
        {
            // Notes are drawn in timeline order, so later notes cover earlier ones. `HitTest`
            // searches backward to match.
            var fill = LoopBrush(loop);
            var notes = loop.TimelineNotes();
            var selected = SelectedAmong(notes, Selection);
            for (var index = 0; index < notes.Length; index++)
                context.DrawRectangle(fill, selected[index] ? SelectedBorder : NoteBorder, NoteRect(notes[index]), 2, 2);
        }

        if (_band is { } band)
            context.DrawRectangle(BandFill, BandBorder, band, 0, 0);

        // While we move or resize, follow the note the pointer grabbed.
        if ((_moved || _creating) && _drag is DragMode.Move or DragMode.Resize or DragMode.ResizeStart)
        {
            // In a copy drag `_group` stays empty until the notes actually move, so the tag falls
            // back to the original note.
            var note = _group.Length != 0 ? _group[_grabbed] : _groupStart[_grabbed];
            var rect = NoteRect(note);
            var label = TagText(_drag == DragMode.Resize ? LengthText(note.Length) : IsFinal(note) ? FinalPositionText(note.Start) : PositionText(note.Start, Signature));
            var width = label.Width + 6;
            var height = label.Height + 2;
            // During a resize the tag is aligned with the note's right end, otherwise with its
            // left end. It goes above the note, or below when the note is too close to the top,
            // and is clamped inside the grid.
            var x = _drag == DragMode.Resize ? rect.Right - width : rect.Left;
            var above = rect.Top - height - 2;
            DrawTag(context, label, new(Math.Clamp(x, GridLeft, Math.Max(GridLeft, bounds.Width - width)), above >= 0 ? above : rect.Bottom + 2));
        }

        // A previewed pitch takes precedence over the hovered one.
        var lit = _previewPitch >= 0 ? _previewPitch : _hoverPitch;
        var keys = LiveKeys;
        IBrush brush = MidiLoop is { } colored ? LoopBrush(colored) : Brushes.Orange;
        foreach (var pitch in _rows)
        {
            var key = new Rect(0, Y(pitch), KeyWidth - 2, RowHeight);
            // Key color by priority: the previewed pitch in orange, then a live key in the loop's
            // color, then the lit pitch in `NamedKey`, otherwise the plain key color.
            IBrush? highlight = pitch == _previewPitch ? Brushes.Orange
                : (keys >> pitch & UInt128.One) != 0 ? brush
                : pitch == lit ? NamedKey : null;
            context.FillRectangle(highlight ?? (IsDark(pitch) ? BlackKey : WhiteKey), key);
            if (DrumKeys)
            {
                // Names on unlit black keys are drawn light so they stay legible.
                var text = DrumLabel(pitch, highlight is null && IsBlack(pitch));
                if (text is not null)
                {
                    context.DrawLine(DrumKeyLine, key.BottomLeft, key.BottomRight);
                    context.DrawText(text, new(3, Y(pitch) + (RowHeight - text.Height) / 2));
                }
            }
            else if (pitch % 12 == 0 && pitch != lit)
            {
                // Pitch 0 reads C-1 and pitch 60 reads C4. The label is left off the lit key,
                // which gets a name tag instead.
                var octave = new FormattedText($"C{pitch / 12 - 1}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    Typeface.Default, LabelSize, KeyLabel);
                context.DrawText(octave, new(KeyWidth - 4 - octave.Width, Y(pitch) + (RowHeight - octave.Height) / 2));
            }
        }
        if (DrumKeys) context.DrawLine(DrumKeyLine, new Point(0, top), new Point(KeyWidth - 2, top));
        // Named drum lanes already show their name, so they get no extra tag.
        if (lit >= 0 && (!DrumKeys || GeneralMidiDrums.Name(lit) is null)) DrawName(context, lit);

        if (Playhead >= 0) context.DrawLine(PlayheadPen, new(X(Playhead), 0), new(X(Playhead), _rows.Length * RowHeight));
    }

    /// <summary>
    /// Like the loop's grid, but ticks are counted from `Length`, so bar lines fall a whole bar
    /// after the loop's end. It starts at `step`, leaving the line at the loop's end to the loop's
    /// grid.
    /// </summary>
    private void DrawFinalGrid(DrawingContext context, int step, int zone, double top, double bottom)
    {
        var left = X(Length);
        context.FillRectangle(FinalFill, new Rect(left, top, zone * Zoom, bottom - top));
        for (var tick = step; tick <= zone; tick += step)
        {
            var pen = tick % Signature.TicksPerBar == 0 ? BarPen
                : tick % Signature.TicksPerBeat == 0 ? BeatPen : SixteenthPen;
            context.DrawLine(pen, new(left + tick * Zoom, top), new(left + tick * Zoom, bottom));
        }
    }

    // Drawn again only when the lane height, and with it the size of the names, changes.
    private double _drumLabelSize;
    /// <summary>
    /// Cached labels: index `pitch` holds dark text and `pitch + 128` light text. The cache is
    /// emptied whenever the label size changes.
    /// </summary>
    private readonly FormattedText[] _drumLabels = new FormattedText[256];
    private static readonly IPen DrumKeyLine = new Pen(new SolidColorBrush(Color.FromRgb(153, 153, 153)), 1);
    private static readonly IBrush DrumLabelBrush = new SolidColorBrush(Color.FromRgb(32, 32, 32));

    // Kept in a dark and a light brush, the light one for names on unlit black keys.
    private FormattedText? DrumLabel(int pitch, bool light)
    {
        if (_drumLabelSize != LabelSize)
        {
            Array.Clear(_drumLabels);
            _drumLabelSize = LabelSize;
        }
        var index = light ? pitch + 128 : pitch;
        if (_drumLabels[index] is { } built) return built;
        // Pitches without a General MIDI name return null and nothing is cached for them.
        return GeneralMidiDrums.Name(pitch) is not { } name ? null
            : _drumLabels[index] = new FormattedText(name, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, LabelSize, light ? Brushes.White : DrumLabelBrush);
    }

    /// <summary>
    /// Centered on the lane, but never above the top of the control.
    /// </summary>
    private void DrawName(DrawingContext context, int pitch)
    {
        var text = TagText(MidiMessage.NoteName(pitch));
        DrawTag(context, text, new(2, Math.Max(0, Y(pitch) + (RowHeight - text.Height - 2) / 2)));
    }

    internal static FormattedText TagText(string value, double fontSize = 11) =>
        new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, fontSize, NameText);

    /// <summary>
    /// Pads the text by 3 px on each side and 1 px above and below, on a dark box with rounded
    /// corners.
    /// </summary>
    internal static void DrawTag(DrawingContext context, FormattedText text, Point at)
    {
        context.FillRectangle(NameBack, new Rect(at, new Size(text.Width + 6, text.Height + 2)), 2);
        context.DrawText(text, new Point(at.X + 3, at.Y + 1));
    }

    // Where a tick lies, as it reads in the box while the note is moving.
    internal static string PositionText(int tick, TimeSignature signature) => Timing.FormatPosition(tick, tick - tick % signature.TicksPerBar, tick / signature.TicksPerBar, signature);

    /// <summary>
    /// Counts from the loop's end and swaps the bar number for "F" in the first bar and "F2", "F3"…
    /// after it. It keeps everything from the first '.' of the formatted position onward.
    /// </summary>
    private string FinalPositionText(int tick)
    {
        var offset = tick - Length;
        var bar = offset / Signature.TicksPerBar;
        var label = PositionText(offset, Signature);
        var name = bar == 0 ? "F" : $"F{bar + 1}";
        return name + label[label.IndexOf('.')..];
    }

    internal static string LengthText(int ticks)
    {
        // How long the note holds: a triplet, a plain fraction, or failing that the nearest sixty-fourths.
        static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
        static string Fraction(int part, int of) => of == 1 ? $"{part}" : $"{part}/{of}";
        // 384 ticks are taken as 1, and the length is reduced to a fraction of it. 96 ticks reduce
        // to 1/4, so "1/4". 384 ticks give "1". 0 ticks give "0".
        var gcd = Gcd(ticks, 384);
        var numerator = ticks / gcd;
        var denominator = 384 / gcd;
        // A denominator divisible by 3 is read as a triplet of the note two thirds as long. 64
        // ticks reduce to 1/6, shown as "1/4 T".
        if (denominator % 3 == 0 && denominator <= 48) return Fraction(numerator, denominator / 3 * 2) + " T";
        if (denominator <= 64) return Fraction(numerator, denominator);
        // Anything finer is rounded to the nearest sixty-fourth, and to at least one. 5 ticks give
        // round(0.83) = 1, so "≈ 1/64".
        var sixtyFourths = Math.Max(1, (int)Math.Round(ticks * 64.0 / 384));
        gcd = Gcd(sixtyFourths, 64);
        return "≈ " + Fraction(sixtyFourths / gcd, 64 / gcd);
    }

    /// <summary>
    /// Over the keyboard, the lane's pitch is hovered; over a note, that note's pitch; anywhere
    /// else, nothing. It redraws only when the hovered pitch changes.
    /// </summary>
    private void UpdateHover(Point p)
    {
        var pitch = new Rect(Bounds.Size).Contains(p)
            ? p.X < KeyWidth ? PitchAt(p.Y)
                : MidiLoop is { } loop && loop.TimelineNotes() is var notes && HitTest(p, notes, out _) is var index and >= 0
                    ? notes[index].Pitch : -1
            : -1;
        if (pitch == _hoverPitch) return;
        _hoverPitch = pitch;
        InvalidateVisual();
    }

    /// <summary>
    /// A hit needs the pointer's lane and tick to fall within the note, allowing 2 px past its end.
    /// Within `EdgeWidth` of the end it resizes. Within `EdgeWidth` of the start it moves the
    /// start, but only on notes at least three edges wide, so short notes can still be moved. At
    /// zoom 2, a 48-tick note is 96 px, so a press 4 px from its start moves the start.
    /// </summary>
    private int HitTest(Point p, MidiNote[] notes, out DragMode part)
    {
        part = DragMode.Move;
        var pitch = PitchAt(p.Y);
        var tick = TickAt(p.X);
        // Front to back, to grab the last note drawn.
        for (var index = notes.Length - 1; index >= 0; index--)
        {
            var note = notes[index];
            var end = note.Start + HeardLength(note);
            if (note.Pitch != pitch || tick < note.Start || tick > end + 2 / Zoom) continue;
            if (X(end) - p.X < EdgeWidth) part = DragMode.Resize;
            else if (p.X - X(note.Start) < EdgeWidth && X(end) - X(note.Start) >= 3 * EdgeWidth) part = DragMode.ResizeStart;
            return index;
        }
        return -1;
    }

    public bool HasSelection => Selection.Count > 0;

    /// <summary>
    /// Drops selected notes that are no longer in the timeline. The property is reassigned only
    /// when the count changes.
    /// </summary>
    private void PruneSelection()
    {
        if (Selection.Count == 0 || MidiLoop is not { } loop) return;
        var notes = SelectedNotes(loop.TimelineNotes());
        if (notes.Length != Selection.Count) Selection = notes;
    }

    /// <summary>
    /// Selects a copy of every note in the timeline.
    /// </summary>
    public void SelectAll()
    {
        if (MidiLoop is { } loop) Selection = loop.TimelineNotes().ToArray();
    }

    /// <summary>
    /// Clearing `_editing` first makes the delete its own undo step. Equal notes are removed only
    /// as many times as they are selected.
    /// </summary>
    public void DeleteSelection()
    {
        if (MidiLoop is not { } loop || !HasSelection) return;
        var doomed = SelectedNotes(loop.TimelineNotes());
        _editing = false;
        BeginEdit();
        loop.UpdateTimeline(notes => RemoveEach(notes, doomed));
        Selection = NoSelection;
    }

    // Shared by every roll, so that it pastes into any loop.
    private static MidiNote[] _clipboard = Array.Empty<MidiNote>();
    /// <summary>
    /// The loop the clipboard came from. A paste back into that same loop, with the pointer off the
    /// grid, lands right after the original.
    /// </summary>
    private static MidiLoop? _clipboardLoop;

    public static bool HasClipboard => _clipboard.Length > 0;

    /// <summary>
    /// The clipboard keeps its own array, so later edits to the selection don't change it.
    /// </summary>
    public void CopySelection()
    {
        if (MidiLoop is not { } loop || !HasSelection) return;
        _clipboard = SelectedNotes(loop.TimelineNotes());
        _clipboardLoop = loop;
    }

    /// <summary>
    /// Copies first, because deleting clears the selection.
    /// </summary>
    public void CutSelection()
    {
        CopySelection();
        DeleteSelection();
    }

    // Where the paste lands. Under the pointer when it is over the roll.
    public void Paste()
    {
        if (MidiLoop is not { } loop || _clipboard.Length == 0) return;
        // The earliest note, lowest pitch first on ties, anchors both the time and the
        // transposition.
        var earliest = _clipboard.MinBy(n => (n.Start, n.Pitch));
        var first = earliest.Start;
        // The clipboard spans from its first start to its last end. With `Snap` 24, a span of 50
        // rounds up to 72.
        var span = _clipboard.Max(n => n.End) - first;
        // Rounded up to the grid, so that a repeated paste stays on it.
        if (Snap > 1) span = (span + Snap - 1) / Snap * Snap;
        IEnumerable<MidiNote> pasted;
        if (_pointer is { } here && here.X >= GridLeft)
        {
            // Where the pointer is, not where the clipboard began.
            var tick = TickAt(here.X);
            // Past the end of the loop it lands in the final zone.
            var final = tick >= Length;
            // Inside the loop the start is floored to the grid and kept at 0 or later.
            var start = final ? FinalSnap(tick) : Math.Max(0, SnapTick(tick));
            // Keeping the distances between the keys, as far as they stay on the roll.
            var transpose = Math.Clamp(PitchAt(here.Y) - earliest.Pitch,
                -_clipboard.Min(n => n.Pitch), 127 - _clipboard.Max(n => n.Pitch));
            pasted = _clipboard.Select(n => n.WithPosition(start + n.Start - first, n.Length) with { Pitch = n.Pitch + transpose });
        }
        else if (ReferenceEquals(loop, _clipboardLoop))
        {
            // The second copy is meant to be heard after the first.
            pasted = _clipboard.Select(n => n.WithPosition(n.Start + span, n.Length));
        }
        else
        {
            // From another loop the notes keep their place, wrapped into this loop's length.
            pasted = _clipboard.Select(n => n.WithPosition(n.Start % Length, n.Length));
        }
        // A paste at the pointer may reach as far as `FinalEnd`; any other paste keeps only notes
        // starting inside the loop. Notes starting outside the range are dropped, and lengths are
        // trimmed so they end by `FinalEnd`.
        var to = _pointer?.X >= GridLeft ? FinalEnd : Length;
        var notes = pasted.Where(n => n.Start >= 0 && n.Start < to).Select(n => n.WithPosition(n.Start, Math.Min(n.Length, FinalEnd - n.Start))).ToArray();
        if (notes.Length == 0) return;
        // Each paste is its own undo step.
        _editing = false;
        BeginEdit();
        loop.UpdateTimeline(all => all.Concat(notes)); // A paste adds to what is there.
        // The pasted notes become the selection, so they can be moved at once.
        Selection = notes;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Lanes are rebuilt before hit testing, since `UpdateRows` skips its work during drags.
        base.OnPointerPressed(e);
        if (MidiLoop is not { } loop) return;
        UpdateRows();
        var point = e.GetCurrentPoint(this);
        var p = point.Position;
        // A press on the keyboard only sounds the pitch. Capturing the pointer makes the release
        // arrive even if it happens off the control.
        if (p.X < KeyWidth)
        {
            _previewPitch = PitchAt(p.Y);
            Preview?.Invoke(_previewPitch, true);
            InvalidateVisual();
            e.Pointer.Capture(this);
            return;
        }
        var notes = loop.TimelineNotes();
        var hit = HitTest(p, notes, out var part);
        // Tested by equality, so any equal note in the selection counts.
        var grabbedSelection = hit >= 0 && Selection.Contains(notes[hit]);
        // Per-gesture state is reset, so each gesture starts a new undo step.
        _editing = false;
        _creating = _moved = false;
        _deselectOnRelease = null;
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // A right click, or a double click on a note, removes the note, or the whole selection
        // when the note is part of it. A right click on empty grid does nothing, but the event is
        // still handled.
        if (point.Properties.IsRightButtonPressed || e is { ClickCount: 2 } && hit >= 0)
        {
            // Removes the note the pointer grabbed, or the selection with it.
            if (hit >= 0)
            {
                var doomed = grabbedSelection ? SelectedNotes(notes) : new[] { notes[hit] };
                if (grabbedSelection) Selection = NoSelection;
                BeginEdit();
                loop.UpdateTimeline(all => RemoveEach(all, doomed));
            }
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;
        // Ctrl on empty grid starts a rubber band instead of a new note.
        if (hit < 0 && control)
        {
            _drag = DragMode.Select;
            _dragOrigin = p;
            _band = new Rect(p, p);
            _hoverPitch = -1;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (hit >= 0)
        {
            var grabbed = notes[hit];
            // Ctrl toggles the note's membership in the selection. A plain click on an unselected
            // note clears the selection so the note moves alone, and a click on a selected note
            // keeps the selection so the whole group moves.
            if (control && !shift)
            {
                // Deselection waits for the release, so that the note can be dragged on its own.
                if (grabbedSelection) _deselectOnRelease = grabbed;
                else Selection = Selection.Append(grabbed).ToArray();
            }
            else if (!grabbedSelection) Selection = NoSelection;
            // The group is the selection when the grabbed note is part of it, otherwise just that
            // note. `_grabbed` is the grabbed note's first equal match in the group.
            _groupSelected = Selection.Contains(grabbed);
            _groupStart = _groupSelected ? SelectedNotes(notes) : new[] { grabbed };
            _grabbed = Array.IndexOf(_groupStart, grabbed);
            _hoverPitch = grabbed.Pitch;
            // Shift turns any grab into a velocity drag. Ctrl without Shift on a move makes a
            // copy: `_group` starts empty, so the originals stay where they are.
            _drag = shift ? DragMode.Velocity : part;
            _copy = control && !shift && _drag == DragMode.Move;
            _group = _copy ? Array.Empty<MidiNote>() : _groupStart;
        }
        else
        {
            // A click on the empty grid creates a note, which the drag then stretches.
            var tick = TickAt(p.X);
            // A click in the gap between the keys and the grid gives a negative tick, so no note
            // is created; neither is one past `FinalEnd`. With `Snap` 24, a click at tick 70 makes
            // a note at 48, 24 ticks long, at velocity 100. In the final zone a new note is 24
            // ticks, or less when it would pass `FinalEnd`.
            var final = tick >= Length;
            var start = final ? FinalSnap(tick) : SnapTick(tick);
            var pitch = PitchAt(p.Y);
            if (start < 0 || final && start >= FinalEnd) return;
            var created = MidiNote.Create(start, final ? Math.Min(NewFinalTicks, FinalEnd - start) : Math.Max(1, Snap),
                pitch, 100);
            Selection = NoSelection;
            BeginEdit();
            loop.UpdateTimeline(all => all.Append(created));
            _groupStart = _group = new[] { created };
            _grabbed = 0;
            _groupSelected = _copy = false;
            // The new note is put straight into a resize, so dragging on stretches it. It sounds
            // until release.
            _drag = DragMode.Resize;
            _creating = true;
            Preview?.Invoke(created.Pitch, true);
            _previewPitch = created.Pitch;
        }
        // For a velocity drag, the grabbed note's velocity is shown while it is dragged.
        if (_drag == DragMode.Velocity) PointedNote = _groupStart[_grabbed];
        _dragOrigin = p;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    /// <summary>
    /// `_moved` records that the pointer passed the dead zone, and `_creating` that the gesture
    /// began by making a note.
    /// </summary>
    private bool _moved, _creating;
    private Rect? _band;
    private bool _copy;
    /// <summary>
    /// A Ctrl-click on a selected note waits here: if the pointer is released without dragging, the
    /// note leaves the selection.
    /// </summary>
    private MidiNote? _deselectOnRelease;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        // The pointer position is remembered so that `Paste` can land under it.
        _pointer = p;
        // Dragging along the keyboard moves the sounding pitch from key to key.
        if (_drag == DragMode.None && _previewPitch >= 0 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            MovePreview(PitchAt(p.Y));
            InvalidateVisual();
            return;
        }
        // With no drag under way, only the cursor and the hover are updated.
        if (_drag == DragMode.None || MidiLoop is not { } edited)
        {
            var cursor = p.X >= KeyWidth && MidiLoop is { } loop && HitTest(p, loop.TimelineNotes(), out var part) >= 0
                ? part == DragMode.Move ? HandCursor : ResizeCursor : Cursor.Default;
            if (Cursor != cursor) Cursor = cursor;
            UpdateHover(p);
            return;
        }
        // Nothing happens until the pointer has moved 3 px, so a plain click doesn't nudge notes.
        if (!_moved && Math.Abs(p.X - _dragOrigin.X) < 3 && Math.Abs(p.Y - _dragOrigin.Y) < 3) return;
        _moved = true;
        if (_drag == DragMode.Select)
        {
            // The selection is recomputed on every move from all notes whose rectangles meet the
            // band.
            var band = new Rect(_dragOrigin, p).Normalize();
            _band = band;
            Selection = edited.TimelineNotes().Where(n => NoteRect(n).Intersects(band)).ToArray();
            InvalidateVisual();
            return;
        }
        var grabbed = _groupStart[_grabbed];
        MidiNote[] changes;
        switch (_drag)
        {
            case DragMode.Move:
                // Counts lanes upward from the press. The count is clamped so every note that has
                // a lane stays on the lanes: a group in lanes 2 and 5 of 128 may move between 5 −
                // 127 = −122 and 2. Notes without a lane keep their pitch.
                int RowDelta()
                {
                    var rows = _groupStart.Select(n => _rowOf[n.Pitch]).Where(row => row >= 0).ToArray();
                    return Math.Clamp((int)Math.Round((_dragOrigin.Y - p.Y) / RowHeight),
                        rows.Max() - (_rows.Length - 1), rows.Min());
                }
                // The grabbed note's new start is rounded to the grid, anchored at `Length` in the
                // final zone. The shift is clamped so no note starts before 0 and none ends past
                // `FinalEnd`. For a group starting at 24 and 96, it can move left by at most 24.
                var tick = (p.X - _dragOrigin.X) / Zoom;
                var target = grabbed.Start + tick;
                var move = Math.Clamp(RoundToGrid(target, target >= Length) - grabbed.Start,
                    -_groupStart.Min(n => n.Start), _groupStart.Min(n => Math.Max(0, FinalEnd - n.End)));
                var rows = RowDelta();
                // A copy drag back to where it started yields no notes, so nothing is duplicated
                // until the pointer actually moves.
                changes = _copy && move == 0 && rows == 0 ? Array.Empty<MidiNote>()
                    // Pitches move by lanes, so drums step from one drum to the next.
                    : _groupStart.Select(n => n.WithPosition(n.Start + move, n.Length)
                        with { Pitch = _rowOf[n.Pitch] >= 0 ? _rows[_rowOf[n.Pitch] - rows] : n.Pitch }).ToArray();
                MovePreview(_rowOf[grabbed.Pitch] >= 0 ? _rows[_rowOf[grabbed.Pitch] - rows] : grabbed.Pitch);
                break;
            case DragMode.Resize:
                // The new end is rounded up to the grid, counting from `Length` for a final note.
                // The same stretch applies to the whole group, with each length kept between 1 and
                // `FinalEnd` − start. With `Snap` 24, a pointer at tick 50 gives an end of 72; a
                // grabbed note ending at 48 gains 24 ticks.
                var until = TickAt(p.X);
                var origin = IsFinal(grabbed) ? Length : 0;
                var end = Snap <= 1 ? (int)Math.Round(until) : origin + (int)Math.Ceiling((until - origin) / Snap) * Snap;
                var stretch = end - grabbed.End;
                changes = _groupStart.Select(n =>
                    n.WithPosition(n.Start, Math.Clamp(n.Length + stretch, 1, Math.Max(1, FinalEnd - n.Start)))).ToArray();
                break;
            case DragMode.ResizeStart:
                var from = TickAt(p.X);
                // Each start moves by the same grid-rounded shift, but stays between 0 and one
                // tick before its end, so ends are fixed and every length stays at least 1.
                var shift = RoundToGrid(from, from >= Length) - grabbed.Start;
                changes = _groupStart.Select(n =>
                {
                    var start = Math.Clamp(n.Start + shift, 0, n.End - 1);
                    return n.WithPosition(start, n.End - start);
                }).ToArray();
                break;
            default:
                // Velocity rises by 1 for every 2 px dragged upward, so 20 px up adds 10. With
                // Ctrl it moves in steps of five.
                var delta = (_dragOrigin.Y - p.Y) / 2;
                var steps = e.KeyModifiers.HasFlag(KeyModifiers.Control);
                changes = _groupStart.Select(n => n with { Velocity = ClampVelocity(n.Velocity + delta, steps) }).ToArray();
                break;
        }
        // An unchanged result skips the update, so a drag that changes nothing leaves no undo
        // step.
        if (changes.SequenceEqual(_group)) return;
        BeginEdit();
        var previous = _group;
        // The notes from the previous move are removed, one per equal note, and the new ones are
        // added. For a fresh copy `_group` is empty, so the originals stay.
        edited.UpdateTimeline(notes => RemoveEach(notes, previous).Concat(changes));
        _group = changes;
        // The selection follows the moved notes. When a copy returns to its origin, it falls back
        // to the originals.
        if (_groupSelected || _copy)
            Selection = changes.Length != 0 ? changes : _groupStart;
        if (_drag == DragMode.Velocity) PointedNote = changes[_grabbed];
    }

    /// <summary>
    /// The old pitch is released before the new one sounds. Moving to the same pitch does nothing.
    /// </summary>
    private void MovePreview(int pitch)
    {
        if (pitch == _previewPitch) return;
        if (_previewPitch >= 0) Preview?.Invoke(_previewPitch, false);
        Preview?.Invoke(pitch, true);
        _previewPitch = pitch;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_drag != DragMode.None) return; // Keeps following the drag once the pointer leaves the roll.
        // Without a pointer, `Paste` uses its placement for pastes that are not under the pointer.
        _pointer = null;
        if (_hoverPitch < 0) return;
        _hoverPitch = -1;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Any pitch still sounding from the keyboard, a new note or a move is released.
        if (_previewPitch >= 0)
        {
            Preview?.Invoke(_previewPitch, false);
            _previewPitch = -1;
            InvalidateVisual();
        }
        if (_drag == DragMode.Select)
        {
            // A Ctrl-click on empty grid without dragging clears the selection.
            if (!_moved) Selection = NoSelection;
            _band = null;
            InvalidateVisual();
        }
        // The deferred Ctrl-click deselection happens only if the note was not dragged; one equal
        // copy is removed.
        if (_deselectOnRelease is { } toggled && !_moved) Selection = RemoveEach(Selection.ToArray(), new[] { toggled }).ToArray();
        _deselectOnRelease = null;
        _drag = DragMode.None;
        _creating = false;
        PointedNote = null;
        // Runs after `_drag` is cleared, because `UpdateRows` skips its work during a drag.
        UpdateRows();
        e.Pointer.Capture(null);
        InvalidateVisual();
        UpdateHover(e.GetPosition(this));
    }

    // Control with the wheel zooms the time; with Shift as well, the lane height.
    public void OnEditorWheel(PointerWheelEventArgs e)
    {
        // Without Ctrl the wheel is left for the host to handle.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        // The horizontal delta is used when the vertical one is zero.
        var up = (e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X) > 0;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            ZoomRows(up, e.GetPosition(this).Y);
        }
        else
        {
            // Factors of 1.25 and 0.8 undo each other, so zooming in and back out returns to the
            // same zoom within the limits.
            Zoom = Math.Clamp(Zoom * (up ? 1.25 : 0.8), MinZoom, MaxZoom);
        }
        e.Handled = true;
    }

    private void ZoomRows(bool up, double pointerY)
    {
        var previous = RowHeight;
        // The height is rounded to whole pixels: 15 becomes 18.75, rounded to 19, going up, or 12
        // going down. When the limits leave it unchanged, nothing is scrolled.
        RowHeight = Math.Clamp(Math.Round(previous * (up ? 1.25 : 0.8)), MinRowHeight, MaxRowHeight);
        if (RowHeight == previous || this.FindAncestorOfType<ScrollViewer>() is not { } scroll) return;
        // Keeps the pitch under the pointer where it is.
        var target = scroll.Offset.Y + pointerY * (RowHeight / previous - 1);
        Avalonia.Threading.Dispatcher.UIThread.Post(() => scroll.Offset = scroll.Offset.WithY(target), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    // Rounds a velocity, in steps of five when asked, into the range MIDI allows.
    internal static int ClampVelocity(double velocity, bool steps) =>
        Math.Clamp(steps ? (int)Math.Round(velocity / 5) * 5 : (int)Math.Round(velocity), 1, 127);
    /// <summary>
    /// Lazily drops one occurrence per target and keeps the rest in order. Notes [A, A, B] with
    /// targets [A] give [A, B].
    /// </summary>
    private static IEnumerable<MidiNote> RemoveEach(MidiNote[] notes, IReadOnlyCollection<MidiNote> targets)
    {
        var left = targets.GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
        foreach (var note in notes)
            if (left.TryGetValue(note, out var remaining) && remaining > 0) left[note] = remaining - 1;
            else yield return note;
    }

    // The loop's color as a brush.
    internal static SolidColorBrush LoopBrush(MidiLoop loop)
    {
        // The color comes packed as 0xRRGGBB; the shifts and byte casts take out red, green and
        // blue.
        var rgb = LoopColors.ToRgb(loop.Color);
        return new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    }

    // Brings the pitches the loop plays into view.
    private void ScrollToNotes()
    {
        // Aims at the average pitch played, or 60 for an empty loop, and brings into view 24 lanes
        // starting from the lane nearest 12 above it. It is posted at Loaded priority so that the
        // new lanes are measured first.
        var notes = MidiLoop?.TimelineNotes();
        var center = notes is { Length: > 0 } ? (int)notes.Average(n => n.Pitch) : 60;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => this.BringIntoView(new Rect(0,
            RowNear(Math.Min(127, center + 12)) * RowHeight, 10, RowHeight * 24)), Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The lane whose pitch is closest. A tie keeps the earlier, higher lane. An empty lane list
    /// gives 0.
    /// </summary>
    private int RowNear(int pitch)
    {
        var best = 0;
        for (var index = 1; index < _rows.Length; index++)
            if (Math.Abs(_rows[index] - pitch) < Math.Abs(_rows[best] - pitch)) best = index;
        return best;
    }
}
