using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Controls;

/// <summary>
/// La pédale de maintien : le moment où, dans la boucle, le maintien est
/// enfoncé.
///
/// Comme la piste wave et la piste MIDI, elle s'affiche sur le même axe du
/// temps : ses plages bougent en même temps que celles de la boucle.
///
/// La zone F, après le dernier temps, appartient à cette pédale aussi : ses
/// plages s'y éditent comme celles de la boucle.
/// </summary>
public sealed class PedalLane : Control
{
    public static readonly StyledProperty<MidiLoop?> MidiLoopProperty =
        AvaloniaProperty.Register<PedalLane, MidiLoop?>(nameof(MidiLoop));

    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<PedalLane, int>(nameof(Version));

    public static readonly StyledProperty<double> PlayheadProperty =
        AvaloniaProperty.Register<PedalLane, double>(nameof(Playhead), -1);

    public static readonly StyledProperty<double> KeyWidthProperty =
        AvaloniaProperty.Register<PedalLane, double>(nameof(KeyWidth), PianoRoll.NormalKeyWidth);

    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<PedalLane, double>(nameof(Zoom), 0.75);

    public static readonly StyledProperty<Vector> ScrollOffsetProperty =
        AvaloniaProperty.Register<PedalLane, Vector>(nameof(ScrollOffset));

    public static readonly StyledProperty<bool> LiveDownProperty =
        AvaloniaProperty.Register<PedalLane, bool>(nameof(LiveDown));

    public static readonly StyledProperty<TimeSignature> SignatureProperty =
        AvaloniaProperty.Register<PedalLane, TimeSignature>(
            nameof(Signature), TimeSignature.Common);

    /// <summary>Le pas de la grille, en clics.</summary>
    public static readonly StyledProperty<int> SnapProperty =
        AvaloniaProperty.Register<PedalLane, int>(
            nameof(Snap), 24);

    const string Help =
        "Maintien, la pédale de maintien : en couleur où elle est enfoncée ; cette étiquette " +
        "s'allume sous votre pied.\n" +
        "Glisser dans le vide : ajouter · glisser une plage : la déplacer · glisser un bord : " +
        "l'allonger · double-clic ou clic droit : supprimer.\n" +
        "Après le dernier temps, la zone F : la pédale du Temps Final.";

    static readonly IBrush Background = new SolidColorBrush(Color.FromRgb(28, 30, 35));
    static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(42, 45, 51));
    static readonly IBrush LabelText = new SolidColorBrush(Color.FromRgb(154, 160, 170));
    static readonly IBrush LiveText = new SolidColorBrush(Color.FromRgb(16, 16, 16));
    static readonly IPen BeatPen = new Pen(new SolidColorBrush(Color.FromRgb(60, 64, 72)));
    static readonly IPen BarPen = new Pen(new SolidColorBrush(Color.FromRgb(106, 112, 124)));
    static readonly IPen TopPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 52, 60)));
    static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);
    static readonly Cursor ResizeCursor = new Cursor(StandardCursorType.SizeWestEast);

    enum DragMode { None, Create, Move, ResizeStart, ResizeEnd }

    DragMode _drag;
    /// Les autres plages de la zone éditée, sans celle qu'on glisse.
    List<(int Start, int End)> _others = [];
    bool _final;
    bool _editing;
    (int Start, int End) _dragStart;
    (int Start, int End) _dragCurrent;
    double _dragOriginX;

    static PedalLane()
    {
        // Version only triggers a redraw when the loop's contents change without the MidiLoop
        // reference changing.
        AffectsRender<PedalLane>(
            KeyWidthProperty, MidiLoopProperty, VersionProperty,
            PlayheadProperty, ZoomProperty, ScrollOffsetProperty, LiveDownProperty,
            SignatureProperty);
    }

    public PedalLane() => ClipToBounds = true;

    /// Une édition commence : levé une seule fois par geste.
    public event Action? Editing;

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

    /// La largeur de la case « Maintien ».
    public double KeyWidth
    {
        get => GetValue(KeyWidthProperty);
        set => SetValue(KeyWidthProperty, value);
    }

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

    /// Le maintien est enfoncé en direct : la case s'allume.
    public bool LiveDown
    {
        get => GetValue(LiveDownProperty);
        set => SetValue(LiveDownProperty, value);
    }

    public TimeSignature Signature
    {
        get => GetValue(SignatureProperty);
        set => SetValue(SignatureProperty, value);
    }

    public int Snap
    {
        get => GetValue(SnapProperty);
        set => SetValue(SnapProperty, value);
    }

    double X(double tick) => GridLeft + tick * Zoom - ScrollOffset.X;
    /// <summary>
    /// This is the inverse of X: a pixel position back to a fractional tick, under the current zoom
    /// and scroll.
    /// </summary>
    double TickAt(double x) => (x - GridLeft + ScrollOffset.X) / Zoom;

    int Length => MidiLoop?.LengthTicks ?? Timing.TicksPerBar;
    int Origin => _final ? Length : 0;
    /// Où finit la zone éditée : la boucle, ou la boucle plus le plafond de
    /// son temps F.
    int Limit => _final ? Length + (MidiLoop?.MaxFinalTicks ?? Length) : Length;
    /// <summary>
    /// Snapping counts from Origin, so in the F zone the grid starts at the loop's end, not at tick
    /// 0. The result is always clamped to Origin..Limit. For example, with Snap 24 and Origin 384,
    /// a tick of 400 floors to 384 and rounds to 408. A Snap of 1 or less only rounds to the
    /// nearest tick.
    /// </summary>
    int SnapTick(double tick, Func<double, double> round) =>
        Math.Clamp(
            Snap <= 1 ? (int)Math.Round(tick) : Origin + (int)round((tick - Origin) / Snap) * Snap,
            Origin,
            Limit);

    /// Les plages du temps de la boucle ou celles du temps F, ces dernières
    /// placées à la suite de la boucle.
    static List<(int, int)> Ranges(MidiLoop loop, bool final) =>
        final
            ? loop.FinalPedalRanges().Select(r => (r.Item1 + loop.LengthTicks, r.Item2 + loop.LengthTicks)).ToList()
            : loop.PedalRanges();

    void SetRanges(MidiLoop loop, IEnumerable<(int Start, int End)> ranges)
    {
        // Ranges for the F zone are held shifted by the loop length, so they are shifted back to
        // be relative to the loop's end before being stored. With a length of 384, a displayed
        // span (400, 450) is stored as (16, 66).
        if (_final) loop.SetFinalPedalRanges(ranges.Select(r => (r.Start - loop.LengthTicks, r.End - loop.LengthTicks)));
        else loop.SetPedalRanges(ranges);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var length = Length;
        string Position(int tick) => _final
            ? "F " + PianoRoll.PositionText(tick - length, Signature)
            : PianoRoll.PositionText(tick, Signature);

        // Même espace world que les deux pistes : le fond couvre l'image entière,
        // les colonnes débordent à l'écran.
        context.FillRectangle(Brushes.Transparent, new Rect(bounds.Size));
        // The background and the final zone extend to the end of the F zone, past the loop length.
        var extend = PianoRoll.FinalZoneTicks(MidiLoop, Signature);
        var right = X(length + extend);
        context.FillRectangle(Background, new Rect(0, 0, right, bounds.Height));
        for (var tick = 0; tick <= length; tick += Signature.TicksPerBeat)
        {
            var x = X(tick);
            // Grid lines that would fall under the label column are skipped.
            if (x < KeyWidth) continue;
            context.DrawLine(tick % Signature.TicksPerBar == 0 ? BarPen : BeatPen,
                             new Point(x, 0), new Point(x, bounds.Height));
        }
        PianoRoll.DrawFinalZone(context, X(length), Zoom, extend, Signature, bounds.Height);

        // Elle s'allume là où le maintien est enfoncé, temps de la boucle
        // comme temps F : c'est le même pied qui appuie.
        var live = MidiLoop is { } colored
            ? PianoRoll.LoopBrush(colored)
            : LabelText;
        if (MidiLoop is { } loop)
            foreach (var (start, end) in Ranges(loop, false).Concat(Ranges(loop, true)))
                context.FillRectangle(live, new Rect(X(start), 3,
                                                      Math.Max(2, (end - start) * Zoom),
                                                      bounds.Height - 6));

        if (Playhead >= 0)
            context.DrawLine(PlayheadPen, new Point(X(Playhead), 0), new Point(X(Playhead), bounds.Height));

        // Pendant le glissement, une étiquette dit où va la plage.
        if (_drag != DragMode.None)
        {
            var (start, end) = _dragCurrent;
            var tag = PianoRoll.TagText($"{Position(start)} – {Position(end)}", 10);
            var width = tag.Width + 6;
            // The tag is centred on the span but kept between the label column and the right edge.
            // If the control is narrower than the tag, it stays at KeyWidth.
            var tagX = Math.Clamp((X(start) + X(end) - width) / 2, KeyWidth, Math.Max(KeyWidth, bounds.Width - width));
            PianoRoll.DrawTag(context, tag, new Point(tagX, (bounds.Height - tag.Height) / 2 - 1));
        }

        // The label column is painted after the ranges and the tag, so it covers anything scrolled
        // beneath it.
        context.FillRectangle(LiveDown ? live : Label, new Rect(0, 0, KeyWidth - 2, bounds.Height));
        var text = new FormattedText("Maintien", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, 10,
            LiveDown ? LiveText : LabelText);
        context.DrawText(text, new Point((KeyWidth - 2 - text.Width) / 2, (bounds.Height - text.Height) / 2));
        context.DrawLine(TopPen, new Point(0, 0.5), new Point(right, 0.5));
    }

    void BeginEdit()
    {
        if (_editing) return;
        _editing = true;
        Editing?.Invoke();
    }

    /// La plage touchée et, sur un bord, ce qu'on allonge.
    int HitTest(List<(int Start, int End)> ranges, double x, out DragMode mode)
    {
        mode = DragMode.None;
        for (var i = 0; i < ranges.Count; i++)
        {
            var (start, end) = ranges[i];
            var left = X(start);
            var right = X(end);
            // The span is hit up to 3 pixels beyond either edge. The end edge is tested first, so
            // on a very narrow span a grab stretches its end.
            if (x < left - 3 || x > right + 3) continue;
            // Six pixels au bord : le centre se déplace, les bords s'allongent.
            mode = right - x < 6
                ? DragMode.ResizeEnd
                : x - left < 6 ? DragMode.ResizeStart : DragMode.Move;
            return i;
        }
        return -1;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var loop = MidiLoop;
        if (loop is null) return;

        var point = e.GetCurrentPoint(this);
        if (point.Position.X < KeyWidth) return;

        // Le temps F si le clic tombe après la boucle, le temps de la boucle
        // sinon ; une plage de l'autre zone sous la souris l'emporte.
        var tick = TickAt(point.Position.X);
        _final = tick >= loop.LengthTicks;
        var ranges = Ranges(loop, _final);
        var index = HitTest(ranges, point.Position.X, out var mode);
        if (index < 0)
        {
            var otherRanges = Ranges(loop, !_final);
            var other = HitTest(otherRanges, point.Position.X, out var otherMode);
            if (other >= 0)
            {
                _final = !_final;
                ranges = otherRanges;
                index = other;
                mode = otherMode;
            }
        }
        // Resetting the flag before any edit lets Editing fire once for this gesture, however many
        // moves follow.
        _editing = false;

        if (point.Properties.IsRightButtonPressed || (e.ClickCount == 2 && index >= 0))
        {
            if (index >= 0)
            {
                // Une plage s'efface.
                BeginEdit();
                ranges.RemoveAt(index);
                SetRanges(loop, ranges);
                InvalidateVisual();
            }
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        if (index >= 0)
        {
            _dragStart = ranges[index];
            // The grabbed range is taken out of the list, so _others holds only the untouched
            // spans. Each move then rewrites the zone as _others plus the dragged span.
            ranges.RemoveAt(index);
            _drag = mode;
        }
        else
        {
            // Rien au-delà de la zone F.
            if (tick >= Length + PianoRoll.FinalZoneTicks(loop, Signature) + 24 / Zoom) return;

            // Ancrée sur le pas où l'on clique ; la fin se tire vers la droite.
            var snapped = SnapTick(tick, Math.Floor);
            // SnapTick clamps to Limit, so a result equal to Limit means there is no room left for
            // a new span.
            if (snapped >= Limit) return;
            // A new span is one snap step wide, or one tick when Snap is 1 or less. It is never
            // allowed to run past Limit.
            _dragStart = (snapped, Math.Min(Limit, snapped + Math.Max(1, Snap)));
            _drag = DragMode.Create;
            BeginEdit();
            // The new span is written at once, so a plain click without dragging still leaves a
            // span.
            SetRanges(loop, ranges.Append(_dragStart));
            InvalidateVisual();
        }
        _others = ranges;
        _dragCurrent = _dragStart;
        _dragOriginX = point.Position.X;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var x = e.GetPosition(this).X;
        if (_drag == DragMode.None || MidiLoop is not { } loop)
        {
            // L'aide de la colonne ; et le bord d'une plage se montre du geste.
            var inLabel = x < KeyWidth;
            ToolTip.SetTip(this, inLabel ? Help : null);
            if (!inLabel) ToolTip.SetIsOpen(this, false);
            var mode = DragMode.None;
            if (MidiLoop is { } over && !inLabel)
                HitTest(Ranges(over, TickAt(x) >= over.LengthTicks), x, out mode);
            var cursor = mode is DragMode.ResizeStart or DragMode.ResizeEnd ? ResizeCursor : Cursor.Default;
            if (Cursor != cursor) Cursor = cursor;
            return;
        }

        var (start, end) = _dragStart;
        var moved = _drag switch
        {
            DragMode.Move => MoveTo(Math.Clamp(SnapTick(start + (x - _dragOriginX) / Zoom, Math.Round),
                                        Origin, Limit - (end - start)), end - start),
            DragMode.ResizeStart => (Math.Min(SnapTick(TickAt(x), Math.Round), end - 1), end),
            DragMode.ResizeEnd => (start, Math.Max(SnapTick(TickAt(x), Math.Round), start + 1)),
            _ => (start, Math.Max(SnapTick(TickAt(x), Math.Ceiling), start + 1)),
        };
        // When the snapped result has not changed, nothing is written and nothing is redrawn.
        if (moved == _dragCurrent) return;
        BeginEdit();
        SetRanges(loop, _others.Append(moved));
        _dragCurrent = moved;
        InvalidateVisual();
    }

    static (int, int) MoveTo(int start, int width) => (start, start + width);

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The ranges were already stored during the moves, so releasing only ends the gesture and
        // clears the tag.
        _drag = DragMode.None;
        e.Pointer.Capture(null);
        InvalidateVisual();
    }
}
