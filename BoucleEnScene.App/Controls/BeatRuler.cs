using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Controls;

/// <summary>
/// La règle du quadrillage : les barres numérotées, les temps, les subdivisions (la
/// numérotation des barres, plus claire, se distingue des temps). Elle partage le même
/// défilement et le même zoom que le quadrillage, pour que la numérotation soit toujours
/// alignée sur les notes.
/// </summary>
public sealed class BeatRuler : Control
{
    public static readonly StyledProperty<MidiLoop?> MidiLoopProperty =
        AvaloniaProperty.Register<BeatRuler, MidiLoop?>(nameof(MidiLoop));

    /// <summary>
    /// Only a redraw trigger: changing it makes the ruler repaint after the loop's contents change
    /// in place.
    /// </summary>
    public static readonly StyledProperty<int> VersionProperty =
        AvaloniaProperty.Register<BeatRuler, int>(nameof(Version));

    public static readonly StyledProperty<double> PlayheadProperty =
        AvaloniaProperty.Register<BeatRuler, double>(nameof(Playhead), -1);

    /// <summary>Aligne cette règle sur les notes : même largeur de colonne de gauche.</summary>
    public static readonly StyledProperty<double> KeyWidthProperty =
        AvaloniaProperty.Register<BeatRuler, double>(nameof(KeyWidth), PianoRoll.NormalKeyWidth);

    /// <summary>Le zoom du quadrillage (en pixels par tick), partagé avec lui.</summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<BeatRuler, double>(nameof(Zoom), 0.75);

    /// <summary>Le défilement du quadrillage — la règle suit horizontalement, et seulement
    /// horizontalement : c'est la règle qui ne bouge jamais de haut en bas.</summary>
    public static readonly StyledProperty<Vector> ScrollOffsetProperty =
        AvaloniaProperty.Register<BeatRuler, Vector>(nameof(ScrollOffset));

    public static readonly StyledProperty<TimeSignature> SignatureProperty =
        AvaloniaProperty.Register<BeatRuler, TimeSignature>(nameof(Signature), TimeSignature.Common);

    /// <summary>La règle se place sous le quadrillage : ses graduations partent du haut.</summary>
    public static readonly StyledProperty<bool> BelowProperty =
        AvaloniaProperty.Register<BeatRuler, bool>(nameof(Below));

    private const string FinalHelp =
        "Temps Final : joué après le dernier temps, à partir du temps 1 de ce qui suit et" +
        " par-dessus, à la fin du dernier tour, ou d'un tour qu'un lancement ou un arrêt" +
        " de piste vient terminer.";

    public BeatRuler() => ClipToBounds = true;

    public MidiLoop? MidiLoop { get => GetValue(MidiLoopProperty); set => SetValue(MidiLoopProperty, value); }
    public int Version { get => GetValue(VersionProperty); set => SetValue(VersionProperty, value); }
    public double Playhead { get => GetValue(PlayheadProperty); set => SetValue(PlayheadProperty, value); }
    public double KeyWidth { get => GetValue(KeyWidthProperty); set => SetValue(KeyWidthProperty, value); }
    // Le bord du quadrillage (plus 8 pixels de bord) — même calcul que le rendu.
    private double GridLeft => KeyWidth + PianoRoll.KeyGap;
    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
    public Vector ScrollOffset { get => GetValue(ScrollOffsetProperty); set => SetValue(ScrollOffsetProperty, value); }
    public TimeSignature Signature { get => GetValue(SignatureProperty); set => SetValue(SignatureProperty, value); }
    public bool Below { get => GetValue(BelowProperty); set => SetValue(BelowProperty, value); }

    private double X(double tick) => GridLeft + tick * Zoom - ScrollOffset.X;
    /// <summary>
    /// Inverse of X: a pointer x back to a tick, with the same left edge, zoom and horizontal
    /// offset.
    /// </summary>
    private double TickAt(double x) => (x - GridLeft + ScrollOffset.X) / Zoom;

    /// <summary>
    /// With no loop, a default length of 384 ticks still draws a scale.
    /// </summary>
    private int Length => MidiLoop?.LengthTicks ?? Timing.TicksPerBar;

    static BeatRuler()
    {
        AffectsRender<BeatRuler>(KeyWidthProperty, MidiLoopProperty, VersionProperty,
            PlayheadProperty, ZoomProperty, ScrollOffsetProperty, SignatureProperty, BelowProperty);
    }

    private static readonly IBrush Background = new SolidColorBrush(Color.Parse("#2A2D33"));
    private static readonly IBrush BarText = new SolidColorBrush(Color.Parse("#E0E3E8"));
    private static readonly IBrush BeatText = new SolidColorBrush(Color.Parse("#9AA0AA"));
    private static readonly IPen BarPen = new Pen(new SolidColorBrush(Color.Parse("#8A909C")), 1);
    private static readonly IPen BeatPen = new Pen(new SolidColorBrush(Color.Parse("#6A707C")), 1);
    private static readonly IPen SixteenthPen = new Pen(new SolidColorBrush(Color.Parse("#4A4E58")), 1);
    private static readonly IPen BottomPen = new Pen(new SolidColorBrush(Color.Parse("#30343C")), 1);
    private static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);

    // Un numéro de repère se dessine une fois, pas à chaque image ni à chaque ligne :
    // pendant une lecture la tête se redessine des dizaines de fois par seconde.
    private readonly Dictionary<string, FormattedText> _labels = new();

    private const double MinBeatLabelWidth = 34;
    private const double MinBarLabelWidth = 28;

    // Les graduations du détail s'effacent avant de devenir un liseré confus ; en deçà d'un
    // seizième, ce n'est plus un point mais un biseau, et des milliers de lignes à l'écran.
    private const double MinSixteenthWidth = 6;
    private const double BeatTickHeight = 7;       // Du bas : les barres montent plus haut.
    private const double SixteenthTickHeight = 3;

    /// <summary>
    /// Le Finale entièrement à droite du quadrillage, sur sa propre teinte, avec sa propre
    /// numérotation (« F », puis « F2 »…).
    /// </summary>
    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var length = Length;
        var finalTicks = PianoRoll.FinalZoneTicks(MidiLoop, Signature);
        var right = X(length + finalTicks);

        // A transparent fill over the whole bounds makes the entire control hit-testable, so
        // pointer moves reach OnPointerMoved even past the painted area.
        context.FillRectangle(Brushes.Transparent, new Rect(bounds.Size));
        context.FillRectangle(Background, new Rect(0, 0, right, bounds.Height));
        DrawScale(context, 0, length, false);

        context.FillRectangle(PianoRoll.FinalFill, new Rect(X(length), 0, finalTicks * Zoom, bounds.Height));
        DrawScale(context, length, finalTicks + 1, true);

        if (Playhead >= 0)
            context.DrawLine(PlayheadPen, new Point(X(Playhead), 0), new Point(X(Playhead), bounds.Height));

        // La colonne de gauche masque ce qui a défilé sous elle.
        context.FillRectangle(Background, new Rect(0, 0, KeyWidth, bounds.Height));
        // The 0.5 offset centres the 1 pixel edge line on a pixel; the edge goes on top when the
        // ruler sits below the grid.
        var edge = Below ? 0.5 : bounds.Height - 0.5;
        context.DrawLine(BottomPen, new Point(0, edge), new Point(right, edge));
    }

    /// <summary>
    /// Graduer une bande entre <paramref name="origin"/> et <paramref name="end"/> (le Finale
    /// recommence au temps 1, mais repart dans la même largeur de colonne).
    /// </summary>
    private void DrawScale(DrawingContext context, int origin, int end, bool final)
    {
        var signature = Signature;
        var ticksPerBeat = signature.TicksPerBeat;
        var ticksPerBar = signature.TicksPerBar;
        // One step per sixteenth at 96 ticks per beat, clamped to the beat so a short beat still
        // gets a tick on every beat.
        var step = Math.Min(24, ticksPerBeat);
        var showSixteenths = step * Zoom >= MinSixteenthWidth;
        var showBeatLabels = ticksPerBeat * Zoom >= MinBeatLabelWidth;

        // Quand les numéros ne tiennent plus, une barre sur deux, sur quatre…
        var barStride = 1;
        // Doubling keeps the labelled bars on 1, 3, 5… or 1, 5, 9…; at zoom 0.75 with 384 ticks
        // per bar the stride stays 1, since 288 pixels is far over the 28 pixel minimum.
        while (ticksPerBar * barStride * Zoom < MinBarLabelWidth)
            barStride *= 2;

        var height = Bounds.Height;
        // Starts at the bar that holds the left edge of the visible grid, rounded down to a whole
        // bar so labels and the bar stride stay in phase; clamped to 0 so nothing is drawn before
        // the band's origin.
        var first = Math.Max(0, (int)Math.Floor((KeyWidth - X(origin)) / Zoom / ticksPerBar) * ticksPerBar);
        // Stops at the right edge of the control or at end - 1, whichever comes first; the Finale
        // passes finalTicks + 1 so its closing line is drawn too.
        var last = (int)Math.Min(end - 1, Math.Ceiling((Bounds.Width - X(origin)) / Zoom));

        for (var tick = first; tick <= last; tick += step)
        {
            var isBar = tick % ticksPerBar == 0;
            var isBeat = tick % ticksPerBeat == 0;
            if (!isBeat && !showSixteenths)
                continue;

            // Floor plus 0.5 puts a 1 pixel line on a pixel centre so it draws sharp rather than
            // smeared over two columns.
            var x = Math.Floor(X(origin + tick)) + 0.5;
            var tickHeight = isBar ? height : isBeat ? BeatTickHeight : SixteenthTickHeight;
            var top = Below ? 0 : height - tickHeight;
            context.DrawLine(isBar ? BarPen : isBeat ? BeatPen : SixteenthPen,
                new Point(x, top), new Point(x, top + tickHeight));

            // In the Finale the closing line at the far end gets no label, so no "F2" sits on the
            // boundary.
            if (final && tick >= end - 1)
                continue;
            // A bar is labelled only on its stride; a beat only when the beat is wide enough for
            // "12.3".
            if (isBar ? tick / ticksPerBar % barStride == 0 : isBeat && showBeatLabels)
                context.DrawText(LabelFor(tick / ticksPerBar, tick % ticksPerBar / ticksPerBeat, final),
                    new Point(x + 3, (height - 14) / 2));
        }
    }

    /// <summary>Le texte d'un repère, mis en cache : il n'est dessiné qu'une fois par variante.</summary>
    private FormattedText LabelFor(int bar, int beat, bool final)
    {
        // « F » pour la première barre du Finale, puis « F2 », « F3 »…
        var number = final ? (bar == 0 ? "F" : $"F{bar + 1}") : $"{bar + 1}";
        // Bar labels are keyed by number alone, beat labels as "bar.beat", both 1-based: bar 0
        // beat 2 gives "1.3".
        var key = beat == 0 ? number : $"{number}.{beat + 1}";
        if (_labels.TryGetValue(key, out var label))
            return label;
        // Le zoom permet des centaines de milliers de variantes : le cache ne grossit pas plus que ça.
        if (_labels.Count > 1024) _labels.Clear();
        return _labels[key] = new FormattedText(
            key, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 10, beat == 0 ? BarText : BeatText);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var x = e.GetPosition(this).X;
        var tick = TickAt(x);
        // The left column hides the ruler beneath it, so a pointer there never counts as over the
        // Finale even if its tick would fall inside.
        var overFinal = x >= KeyWidth && tick >= Length
            && tick < Length + PianoRoll.FinalZoneTicks(MidiLoop, Signature);
        ToolTip.SetTip(this, overFinal ? FinalHelp : null);
        // Clearing the tip alone may leave an open tooltip showing, so it is closed explicitly
        // when the pointer leaves the Finale.
        if (!overFinal)
            ToolTip.SetIsOpen(this, false);
    }
}
