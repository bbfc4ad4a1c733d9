using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Controls;

/// <summary>
/// Vélocité des notes de la boucle : une colonne par note, aussi haute
/// que sa vélocité (1 à 127). Tirer une colonne règle sa note seule ;
/// glisser sur la bande règle les notes croisées. Ctrl : de 5 en 5.
/// </summary>
public sealed class VelocityLane : Control
{
    /// <summary>
    /// Loop whose notes get one column each; when null no column is drawn and presses are ignored.
    /// </summary>
    public static readonly StyledProperty<MidiLoop?> MidiLoopProperty =
        AvaloniaProperty.Register<VelocityLane, MidiLoop?>(nameof(MidiLoop));

    /// <summary>
    /// Only read to redraw and to drop the shown velocity when it changes; the notes themselves are
    /// read from MidiLoop.
    /// </summary>
    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<VelocityLane, int>(nameof(Version));

    /// <summary>
    /// Negative hides the playhead; the default of -1 starts hidden.
    /// </summary>
    public static readonly StyledProperty<double> PlayheadProperty =
        AvaloniaProperty.Register<VelocityLane, double>(nameof(Playhead), -1);

    public static readonly StyledProperty<double> KeyWidthProperty =
        AvaloniaProperty.Register<VelocityLane, double>(nameof(KeyWidth), PianoRoll.NormalKeyWidth);

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<VelocityLane, double>(nameof(Zoom), 0.75);

    public static readonly StyledProperty<Vector> ScrollOffsetProperty =
        AvaloniaProperty.Register<VelocityLane, Vector>(nameof(ScrollOffset));

    public static readonly StyledProperty<TimeSignature> SignatureProperty =
        AvaloniaProperty.Register<VelocityLane, TimeSignature>(nameof(Signature), TimeSignature.Common);

    /// <summary>
    /// Note sous le pointeur : on affiche sa vélocité.
    /// </summary>
    public static readonly StyledProperty<MidiNote?> PointedNoteProperty =
        AvaloniaProperty.Register<VelocityLane, MidiNote?>(nameof(PointedNote));

    /// <summary>
    /// An empty list means every note is editable; otherwise only notes found in it can be set.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<MidiNote>> SelectionProperty =
        AvaloniaProperty.Register<VelocityLane, IReadOnlyList<MidiNote>>(nameof(Selection), PianoRoll.NoSelection);

    const string Help =
        "Vélocité des notes : une colonne par note, aussi haute que sa vélocité (1 à 127) ; " +
        "les notes d'un accord côte à côte, la plus grave à gauche.\n" +
        "Tirer une colonne : régler sa note seule · glisser à travers la bande : régler toutes les notes " +
        "survolées · avec Ctrl : de 5 en 5.";

    /// <summary>
    /// Écart entre deux colonnes d'un même instant.
    /// </summary>
    const double Spread = 7;
    /// <summary>
    /// Hit tests accept ColumnWidth / 2 + 1 on each side, so a column can be grabbed within 3.5 px
    /// of its centre.
    /// </summary>
    const double ColumnWidth = 5;

    // Écart du pointeur au-delà duquel la note saisie est lâchée pour le trait.
    const double BrushAfter = 8;

    /// <summary>
    /// Gap kept above velocity 127 and below velocity 0, so the tallest column never touches the
    /// edge.
    /// </summary>
    const double Inset = 3;

    static readonly IBrush Background = new SolidColorBrush(Color.FromRgb(28, 30, 35));
    static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(42, 45, 51));
    static readonly IBrush LabelText = new SolidColorBrush(Color.FromRgb(154, 160, 170));
    static readonly IBrush ValueText = new SolidColorBrush(Color.FromRgb(240, 240, 240));
    static readonly IBrush ValueBack = new SolidColorBrush(Color.FromArgb(224, 16, 17, 20));
    static readonly IPen BeatPen = new Pen(new SolidColorBrush(Color.FromRgb(60, 64, 72)));
    static readonly IPen BarPen = new Pen(new SolidColorBrush(Color.FromRgb(106, 112, 124)));
    static readonly IPen HalfPen = new Pen(new SolidColorBrush(Color.FromRgb(46, 49, 56)));
    static readonly IPen TopPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 52, 60)));
    static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);

    /// <summary>
    /// Vélocité affichée : celle survolée, ou celle en train d'être
    /// réglée.
    /// </summary>
    int? _shown;
    /// <summary>
    /// Column centre the shown value is pinned to.
    /// </summary>
    double _shownX;

    /// <summary>
    /// Ctrl tenu : la vélocité va de 5 en 5 ; lu aux événements du
    /// pointeur.
    /// </summary>
    bool _steps;

    /// <summary>
    /// True from a left press on the grid until release; while set, hovering, leaving the lane and
    /// reloads leave the shown value alone.
    /// </summary>
    bool _painting;
    /// <summary>
    /// Guards BeginEdit so Editing fires at most once per press.
    /// </summary>
    bool _editing;
    /// <summary>
    /// Previous pointer position; each move paints from here, so a fast sweep still covers the
    /// skipped columns.
    /// </summary>
    Point _last;

    /// <summary>
    /// Note qu'on tire, lâchée quand le pointeur s'écarte de sa
    /// colonne : on en règle la vélocité seule, sans balayer les
    /// colonnes voisines.
    /// </summary>
    MidiNote? _grabbed;
    /// <summary>
    /// Pointer x at the press; leaving it by more than BrushAfter drops the grab.
    /// </summary>
    double _grabX;
    double _grabColumnX;

    static VelocityLane()
    {
        // All inputs to Render must be listed here or changing them leaves the lane stale.
        AffectsRender<VelocityLane>(KeyWidthProperty, MidiLoopProperty, VersionProperty, PlayheadProperty,
            ZoomProperty, ScrollOffsetProperty, SignatureProperty, PointedNoteProperty, SelectionProperty);
    }

    public VelocityLane()
    {
        // Columns and labels scrolled past the edges would otherwise spill over neighbouring
        // controls.
        ClipToBounds = true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Nouveau chargement : la vélocité survolée d'avant ne vaut plus.
        if (!_painting && (change.Property == VersionProperty || change.Property == MidiLoopProperty))
        {
            _shown = null;
        }
    }

    public MidiLoop? MidiLoop
    {
        get => GetValue(MidiLoopProperty);
        set => SetValue(MidiLoopProperty, value);
    }

    public int Version
    {
        get => GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    public double Playhead
    {
        get => GetValue(PlayheadProperty);
        set => SetValue(PlayheadProperty, value);
    }

    public double KeyWidth
    {
        get => GetValue(KeyWidthProperty);
        set => SetValue(KeyWidthProperty, value);
    }

    /// <summary>
    /// Columns start 8 px right of the header.
    /// </summary>
    double GridLeft => KeyWidth + PianoRoll.KeyGap;

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public Vector ScrollOffset
    {
        get => GetValue(ScrollOffsetProperty);
        set => SetValue(ScrollOffsetProperty, value);
    }

    public TimeSignature Signature
    {
        get => GetValue(SignatureProperty);
        set => SetValue(SignatureProperty, value);
    }

    public MidiNote? PointedNote
    {
        get => GetValue(PointedNoteProperty);
        set => SetValue(PointedNoteProperty, value);
    }

    public IReadOnlyList<MidiNote> Selection
    {
        get => GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    public event Action? Editing;

    /// <summary>
    /// x d'un instant, sa ligne dans la grille.
    /// </summary>
    double X(double tick) => GridLeft + tick * Zoom - ScrollOffset.X;

    /// <summary>
    /// Y de la pointe d'une vélocité : 127 en haut, 0 au bord du bas.
    /// </summary>
    double Y(int velocity)
    {
        // With height 100: velocity 127 gives y 3, velocity 0 gives y 97.
        return Bounds.Height - Inset - velocity / 127.0 * (Bounds.Height - 2 * Inset);
    }

    /// <summary>
    /// Vélocité sous la hauteur y.
    /// </summary>
    int VelocityAt(double y)
    {
        // Inverse of Y, rounded and bounded by PianoRoll.ClampVelocity, which also applies the
        // steps of five when Ctrl is held.
        return PianoRoll.ClampVelocity(
            (Bounds.Height - Inset - y) / (Bounds.Height - 2 * Inset) * 127, _steps);
    }

    public override void Render(DrawingContext context)
    {
        var rect = Bounds;
        // Without a loop, 384 ticks of grid are still drawn.
        int total = MidiLoop?.LengthTicks ?? Timing.TicksPerBar;
        int final = PianoRoll.FinalZoneTicks(MidiLoop, Signature);
        double right = X(total + final);
        // A transparent fill over the whole bounds makes empty space hit-testable, so presses land
        // anywhere in the lane.
        context.FillRectangle(Brushes.Transparent, new Rect(rect.Size));

        context.FillRectangle(Background, new Rect(0, 0, right, rect.Height));
        context.DrawLine(HalfPen, new Point(KeyWidth, Y(64)), new Point(right, Y(64)));

        for (int tick = 0; tick <= total; tick += Signature.TicksPerBeat)
        {
            double x = X(tick);
            // Grid lines scrolled under the header are skipped.
            if (x >= KeyWidth)
            {
                context.DrawLine(tick % Signature.TicksPerBar == 0 ? BarPen : BeatPen,
                    new Point(x, 0), new Point(x, rect.Height));
            }
        }

        PianoRoll.DrawFinalZone(context, X(total), Zoom, final, Signature, rect.Height);

        // Une colonne par note, pâle hors de la sélection.
        if (MidiLoop is { } loop)
        {
            var brush = PianoRoll.LoopBrush(loop);
            var body = new SolidColorBrush(brush.Color, 0.3);
            foreach (var (note, x, editable) in Columns())
            {
                // Columns run from the velocity tip down to the bottom inset.
                double y = Y(note.Velocity);
                context.FillRectangle(editable ? brush : body,
                    new Rect(x - ColumnWidth / 2, y, ColumnWidth, rect.Height - Inset - y));
            }
        }

        if (Playhead >= 0)
        {
            context.DrawLine(PlayheadPen, new Point(X(Playhead), 0), new Point(X(Playhead), rect.Height));
        }

        // La valeur, par-dessus les barres mais sous l'en-tête.
        if (_shown is int velocity)
        {
            DrawValue(context, velocity, _shownX);
        }
        else if (PointedNote is MidiNote pointed)
        {
            // Hovered note from the piano roll, matched by value, so the first equal note gets the
            // label.
            foreach (var (note, x, _) in Columns())
            {
                if (note == pointed)
                {
                    DrawValue(context, note.Velocity, x);
                    break;
                }
            }
        }

        // L'en-tête, posé en dernier pour couvrir sa colonne.
        context.FillRectangle(Label, new Rect(0, 0, KeyWidth - 2, rect.Height));
        var head = new FormattedText("Vélocité", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 9.5, LabelText);
        context.DrawText(head, new Point((KeyWidth - 2 - head.Width) / 2, (rect.Height - head.Height) / 2));
        context.DrawLine(TopPen, new Point(0, 0.5), new Point(right, 0.5));
    }

    /// <summary>
    /// Vélocité épinglée près de sa pointe, au-dessus de la barre s'il
    /// y a la place, à côté sinon.
    /// </summary>
    void DrawValue(DrawingContext context, int velocity, double x)
    {
        var text = new FormattedText(velocity.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 11, ValueText);
        double tipY = Y(velocity);
        double w = text.Width + 6;
        double h = text.Height + 2;
        // Au-dessus de la pointe s'il y a la place, en haut à droite de la colonne sinon.
        Point origin = tipY - h - 1 >= 0
            ? new Point(x - w / 2, tipY - h - 1)
            : new Point(x + ColumnWidth / 2 + 2, 1);
        // Kept right of the header and inside the lane; Math.Max stops Clamp throwing when the
        // lane is narrower than the label.
        origin = new Point(Math.Clamp(origin.X, KeyWidth, Math.Max(KeyWidth, Bounds.Width - w)), origin.Y);
        context.FillRectangle(ValueBack, new Rect(origin, new Size(w, h)), 2);
        context.DrawText(text, new Point(origin.X + 3, origin.Y + 1));
    }

    /// <summary>
    /// x de chaque note, et si elle se règle : les notes d'un même
    /// instant s'écartent côte à côte, la plus grave à gauche.
    /// </summary>
    List<(MidiNote Note, double X, bool Editable)> Columns()
    {
        var all = new List<(MidiNote, double, bool)>();
        if (MidiLoop is not MidiLoop loop)
        {
            return all;
        }

        // Order matters: notes sharing a Start must be adjacent, and their order sets
        // left-to-right ranking.
        MidiNote[] notes = loop.TimelineNotes();
        bool[] picked = PianoRoll.SelectedAmong(notes, Selection);

        int rank = 0;
        for (int i = 0; i < notes.Length; i++)
        {
            // Rank counts preceding notes with the same Start: a chord of three at x 100 sits at
            // 100, 107 and 114.
            rank = i > 0 && notes[i - 1].Start == notes[i].Start ? rank + 1 : 0;
            all.Add((notes[i], X(notes[i].Start) + rank * Spread,
                Selection.Count == 0 || picked[i]));
        }

        return all;
    }

    /// <summary>
    /// Colonne au x donné, la plus proche si on empile plus qu'une :
    /// on saisit la note qu'on voit. Avec editableOnly, seules les
    /// notes choisies comptent (point de départ d'un trait).
    /// </summary>
    (MidiNote Note, double X, bool Editable)? ColumnAt(double x, bool editableOnly = false)
    {
        (MidiNote Note, double X, bool Editable)? found = null;
        foreach (var column in Columns())
        {
            if (editableOnly && !column.Editable)
            {
                continue;
            }
            // The closest centre wins when spread columns overlap the tolerance.
            if (Math.Abs(column.X - x) <= ColumnWidth / 2 + 1
                && (found == null || Math.Abs(column.X - x) < Math.Abs(found.Value.X - x)))
            {
                found = column;
            }
        }
        return found;
    }

    void BeginEdit()
    {
        if (_editing)
        {
            return;
        }
        _editing = true;
        Editing?.Invoke();
    }

    /// <summary>
    /// Règle la vélocité de la note tenue, rien d'autre.
    /// </summary>
    void SetGrabbed(double y)
    {
        if (MidiLoop is not MidiLoop loop || _grabbed is not MidiNote note)
        {
            return;
        }

        int velocity = VelocityAt(y);
        _shown = velocity;
        _shownX = _grabColumnX;
        InvalidateVisual();

        if (note.Velocity == velocity)
        {
            return;
        }

        BeginEdit();
        var updated = note with { Velocity = velocity };
        // Only the first equal note is replaced, so an identical duplicate keeps its velocity.
        loop.UpdateTimeline(notes => ReplaceFirst(notes, note, updated));
        // The grab follows the new value so the next move still finds the note.
        _grabbed = updated;
        if (Selection.Count > 0)
        {
            // The selection holds note values, so it must be rewritten or the edited note would
            // drop out of it.
            Selection = ReplaceFirst(Selection.ToArray(), note, updated).ToArray();
        }
    }

    static IEnumerable<MidiNote> ReplaceFirst(MidiNote[] notes, MidiNote target, MidiNote replacement)
    {
        bool done = false;
        foreach (var n in notes)
        {
            if (!done && n == target)
            {
                done = true;
                yield return replacement;
            }
            else
            {
                yield return n;
            }
        }
    }

    /// <summary>
    /// Fixe la vélocité des barres sous le trait, de l'ancre jusqu'au
    /// pointeur.
    /// </summary>
    void Paint(Point from, Point to)
    {
        if (MidiLoop is not { } loop)
        {
            return;
        }

        // Widened by the hit tolerance so columns at both ends of the stroke are included.
        double left = Math.Min(from.X, to.X) - (ColumnWidth / 2 + 1);
        double right = Math.Max(from.X, to.X) + (ColumnWidth / 2 + 1);
        var changes = new Dictionary<MidiNote, int>();
        foreach (var (note, x, editable) in Columns())
        {
            if (x < left || x > right || !editable)
            {
                continue;
            }
            // Each column takes the height of the stroke line at its x; a stroke under 1 px wide
            // uses the end point, t = 1.
            double t = Math.Abs(to.X - from.X) < 1 ? 1 : Math.Clamp((x - from.X) / (to.X - from.X), 0, 1);
            changes[note] = VelocityAt(from.Y + (to.Y - from.Y) * t);
        }

        var hit = ColumnAt(to.X);
        // Shows the value only if the column under the pointer was painted.
        _shown = hit is (var picked, _, _) && changes.TryGetValue(picked, out int fresh) ? fresh : null;
        _shownX = hit?.X ?? 0;
        InvalidateVisual();

        // Also true when nothing was crossed, so no edit starts and Editing is not fired.
        if (changes.All(c => c.Key.Velocity == c.Value))
        {
            return;
        }
        BeginEdit();

        // Captured so the update filters with the selection as it was when the stroke was
        // computed.
        var selection = Selection;
        loop.UpdateTimeline(notes =>
        {
            var selected = PianoRoll.SelectedAmong(notes, selection);
            // Notes are matched by value, so every note equal to a painted one gets its velocity.
            return notes.Select((n, i) =>
                (selection.Count == 0 || selected[i]) && changes.TryGetValue(n, out int v)
                    ? n with { Velocity = v }
                    : n);
        });

        // La sélection s'est acquittée : sa vélocité vaut la cible.
        if (selection.Count > 0)
        {
            Selection = selection.Select(n => changes.TryGetValue(n, out int v) ? n with { Velocity = v } : n).ToArray();
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        // Presses on the header or with another button do nothing and are not handled.
        if (MidiLoop is null || point.Position.X < KeyWidth || !point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        _painting = true;
        _editing = false;
        // Ctrl is read on each pointer event, so it can be pressed or released mid-drag.
        _steps = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        _last = point.Position;
        // Only editable columns can be grabbed; a press elsewhere starts a stroke.
        var hit = ColumnAt(point.Position.X, editableOnly: true);
        _grabbed = hit?.Note;
        _grabColumnX = hit?.X ?? 0;
        _grabX = point.Position.X;
        if (_grabbed is not null)
        {
            SetGrabbed(point.Position.Y);
        }
        else
        {
            // Single point stroke, so a click between columns still sets any column within reach.
            Paint(_last, _last);
        }
        // Capture keeps moves and the release coming while the pointer leaves the lane.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        bool grid = position.X >= KeyWidth;
        // Help appears only over the header.
        ToolTip.SetTip(this, grid ? null : Help);
        if (grid)
        {
            ToolTip.SetIsOpen(this, false);
        }

        if (_painting)
        {
            _steps = e.KeyModifiers.HasFlag(KeyModifiers.Control);

            // La note saisie se règle seule tant que le pointeur reste
            // près d'elle ; au-delà, elle est lâchée et le trait règle
            // les notes survolées.
            if (_grabbed is not null && Math.Abs(position.X - _grabX) <= BrushAfter)
            {
                SetGrabbed(position.Y);
            }
            else
            {
                // Once dropped, the grab is not regained on returning, for the rest of the drag.
                _grabbed = null;
                Paint(_last, position);
            }
            _last = position;
            return;
        }

        ShowHovered(grid ? position.X : null);
    }

    /// <summary>
    /// Note sous le pointeur : on épingle sa vélocité.
    /// </summary>
    void ShowHovered(double? x)
    {
        var hovered = x is double x0 ? ColumnAt(x0) : null;
        int? shown = hovered?.Note.Velocity;
        // Skips redraws while the same value stays pinned to the same column.
        if (shown == _shown && (hovered is null || hovered.Value.X == _shownX))
        {
            return;
        }

        _shown = shown;
        _shownX = hovered?.X ?? 0;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _painting = false;
        _grabbed = null;
        e.Pointer.Capture(null);
        var position = e.GetPosition(this);
        // Pointer outside the lane or on the header clears the shown value.
        ShowHovered(position.X >= KeyWidth && new Rect(Bounds.Size).Contains(position)
            ? position.X
            : null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (!_painting && _shown is not null)
        {
            _shown = null;
            InvalidateVisual();
        }
    }
}
