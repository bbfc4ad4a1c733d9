/*
 * Draws one controller curve of a MidiLoop under the piano-roll grid and lets the pointer rewrite
 * it. Number selects pitch bend or modulation, and the control shares the grid's horizontal
 * mapping through KeyWidth, Zoom and ScrollOffset. Render paints the beat grid, the final zone
 * through PianoRoll helpers, the curves of the loop body and of its final part, the playhead, a
 * value tag and the side label. A press chooses a gesture and a zone. Each move then calls Apply
 * with the previous and current positions, which samples values along the stroke and replaces that
 * tick range of the loop's curve, raising Editing once per gesture. Without a gesture, hovering
 * shows the value in effect under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Controls
{
    /// <summary>
    /// Une voie continue sous la grille : la molette de hauteur ou celle de
    /// modulation d'une boucle MIDI.
    ///
    /// Glisser dessine la courbe, le clic droit la remet au repos. Avec
    /// Ctrl, les valeurs vont par paliers de 5 valeurs, et par paliers de
    /// 1/20 de la demi-course pour la hauteur.
    /// </summary>
    public sealed class CurveLane : Control
    {
        /// <summary>
        /// The loop whose controls are drawn and edited; when null, pointer presses do nothing and
        /// Render uses a default length.
        /// </summary>
        public static readonly StyledProperty<MidiLoop?> MidiLoopProperty =
            AvaloniaProperty.Register<CurveLane, MidiLoop?>(nameof(MidiLoop));

        /// <summary>
        /// Read nowhere here; it is only listed in AffectsRender, so changing it forces a redraw.
        /// </summary>
        public static readonly StyledProperty<int> VersionProperty =
            AvaloniaProperty.Register<CurveLane, int>(nameof(Version));

        /// <summary>
        /// Playhead position in ticks; the default of -1, or any negative value, hides the line.
        /// </summary>
        public static readonly StyledProperty<double> PlayheadProperty =
            AvaloniaProperty.Register<CurveLane, double>(nameof(Playhead), -1);

        public static readonly StyledProperty<double> KeyWidthProperty =
            AvaloniaProperty.Register<CurveLane, double>(nameof(KeyWidth), PianoRoll.NormalKeyWidth);

        public static readonly StyledProperty<double> ZoomProperty =
            AvaloniaProperty.Register<CurveLane, double>(nameof(Zoom), 0.75);

        public static readonly StyledProperty<Vector> ScrollOffsetProperty =
            AvaloniaProperty.Register<CurveLane, Vector>(nameof(ScrollOffset));

        public static readonly StyledProperty<TimeSignature> SignatureProperty =
            AvaloniaProperty.Register<CurveLane, TimeSignature>(nameof(Signature), TimeSignature.Common);

        /// <summary>
        /// Drawing spacing in ticks; a value of 1 or less makes Apply derive the spacing from
        /// FreeStepPixels instead.
        /// </summary>
        public static readonly StyledProperty<int> SnapProperty =
            AvaloniaProperty.Register<CurveLane, int>(nameof(Snap), 24);

        /// <summary>
        /// Selects the controller; any value other than MidiControl.PitchBend gets the modulation
        /// label and help.
        /// </summary>
        public static readonly StyledProperty<int> NumberProperty =
            AvaloniaProperty.Register<CurveLane, int>(nameof(Number), MidiControl.PitchBend);

        /// <summary>
        /// Pixel margin above and below, so the extreme values are not drawn on the edges.
        /// </summary>
        private const double Inset = 3;
        /// <summary>
        /// Target spacing in pixels between drawn points when Snap gives no grid.
        /// </summary>
        private const double FreeStepPixels = 4;

        private static readonly IBrush Background = new SolidColorBrush(Color.FromRgb(28, 30, 35));
        private static readonly IBrush Label = new SolidColorBrush(Color.FromRgb(42, 45, 51));
        private static readonly IBrush LabelText = new SolidColorBrush(Color.FromRgb(154, 160, 170));
        private static readonly IPen BeatPen = new Pen(new SolidColorBrush(Color.FromRgb(60, 64, 72)), 1);
        private static readonly IPen BarPen = new Pen(new SolidColorBrush(Color.FromRgb(106, 112, 124)), 1);
        private static readonly IPen RestPen = new Pen(new SolidColorBrush(Color.FromRgb(46, 49, 56)), 1);
        private static readonly IPen TopPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 52, 60)), 1);
        private static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);

        private enum Gesture
        {
            None,
            Draw,
            Rest
        }

        /// <summary>
        /// Current pointer gesture; None means no stroke is in progress.
        /// </summary>
        private Gesture _gesture;
        /// <summary>
        /// Set once Editing has been raised for the current gesture, and reset on each press.
        /// </summary>
        private bool _editing;
        private bool _steps;
        /// <summary>
        /// Fixed at press: true when the stroke started in the final zone and so edits the final's
        /// curve.
        /// </summary>
        private bool _final;
        /// <summary>
        /// Previous pointer position, so each move applies the segment from it to the new position.
        /// </summary>
        private Point _last;
        /// <summary>
        /// Value shown in the tag, or null for no tag; _shownX is the pixel the tag centres on.
        /// </summary>
        private int? _shown;
        private double _shownX;

        static CurveLane()
        {
            // Snap is absent because it only affects editing, not drawing.
            AffectsRender<CurveLane>(KeyWidthProperty, MidiLoopProperty, VersionProperty, PlayheadProperty,
                ZoomProperty, ScrollOffsetProperty, SignatureProperty, NumberProperty);
        }

        public CurveLane()
        {
            // Scrolling can put grid lines and curves outside the control, so drawing is clipped.
            ClipToBounds = true;
        }

        public MidiLoop? MidiLoop { get => GetValue(MidiLoopProperty); set => SetValue(MidiLoopProperty, value); }
        public int Version { get => GetValue(VersionProperty); set => SetValue(VersionProperty, value); }
        public double Playhead { get => GetValue(PlayheadProperty); set => SetValue(PlayheadProperty, value); }
        public double KeyWidth { get => GetValue(KeyWidthProperty); set => SetValue(KeyWidthProperty, value); }
        private double GridLeft => KeyWidth + PianoRoll.KeyGap;
        public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
        public Vector ScrollOffset { get => GetValue(ScrollOffsetProperty); set => SetValue(ScrollOffsetProperty, value); }
        public TimeSignature Signature { get => GetValue(SignatureProperty); set => SetValue(SignatureProperty, value); }
        public int Snap { get => GetValue(SnapProperty); set => SetValue(SnapProperty, value); }
        public int Number { get => GetValue(NumberProperty); set => SetValue(NumberProperty, value); }
        private bool IsBend => Number == MidiControl.PitchBend;

        /// <summary>
        /// Levé une fois par geste, à la première retouche.
        /// </summary>
        public event Action? Editing;

        /// <summary>
        /// Tick to pixel, matching the grid; TickAt is the exact inverse. With GridLeft 60, Zoom
        /// 0.75 and no scroll, tick 96 lands at 60 + 72 = 132.
        /// </summary>
        private double X(double tick) => GridLeft + tick * Zoom - ScrollOffset.X;
        private double TickAt(double x) => (x - GridLeft + ScrollOffset.X) / Zoom;
        /// <summary>
        /// With no loop, the lane still draws a default span of one 4/4 bar.
        /// </summary>
        private int Length => MidiLoop?.LengthTicks ?? Timing.TicksPerBar;

        /// <summary>
        /// Value 0 maps to the bottom inset line and the controller maximum to the top one. With
        /// height 46 and a maximum of 127, value 127 gives 46 - 3 - 40 = 3.
        /// </summary>
        private double Y(int number, int value) =>
            Bounds.Height - Inset - (double)value / MidiControl.MaxValue(number) * (Bounds.Height - 2 * Inset);

        /// <summary>
        /// La valeur à un point de la voie ; avec des paliers, arrondie de 5
        /// en 5, ou par 1/20 de la demi-course pour la hauteur.
        /// </summary>
        private int ValueAt(int number, double y, bool steps)
        {
            var max = MidiControl.MaxValue(number);
            // Inverts Y, clamping positions in the insets or outside the control to 0 or the
            // maximum.
            var raw = Math.Clamp((Bounds.Height - Inset - y) / (Bounds.Height - 2 * Inset), 0, 1) * max;
            // For pitch bend, steps are taken relative to the centre, so the centre itself is
            // always a reachable step.
            if (steps && number == MidiControl.PitchBend)
                raw = MidiControl.BendCenter + Math.Round((raw - MidiControl.BendCenter) / MidiControl.BendCenter * 20) / 20 * MidiControl.BendCenter;
            else if (steps)
                raw = Math.Round(raw / 5) * 5;
            return (int)Math.Clamp(Math.Round(raw), 0, max);
        }

        /// <summary>
        /// Ce que la molette vaut, en texte : la hauteur en pour cent autour
        /// du centre, la modulation telle quelle.
        /// </summary>
        internal static string ValueText(int number, int value)
        {
            if (number == MidiControl.PitchBend)
            {
                // The centre gives 0 and the extremes about ±100; only positive values get an
                // explicit plus sign, so 0 reads "0 %".
                var percent = (int)Math.Round((value - MidiControl.BendCenter) * 100.0 / MidiControl.BendCenter);
                return percent > 0 ? $"+{percent} %" : $"{percent} %";
            }
            return value.ToString();
        }

        public override void Render(DrawingContext context)
        {
            var bounds = Bounds;
            var length = Length;
            var finalTicks = PianoRoll.FinalZoneTicks(MidiLoop, Signature);
            // Right edge of the drawn content: the loop length plus its final zone.
            var right = X(length + finalTicks);
            // The transparent fill over the whole bounds lets the entire control receive pointer
            // input, not only the painted parts.
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            context.FillRectangle(Background, new Rect(0, 0, right, bounds.Height));

            // One line per beat through the loop end, inclusive; lines that would fall in the
            // label column are skipped.
            for (var tick = 0; tick <= length; tick += Signature.TicksPerBeat)
            {
                var x = X(tick);
                if (x < KeyWidth) continue;
                context.DrawLine(tick % Signature.TicksPerBar == 0 ? BarPen : BeatPen,
                    new Point(x, 0), new Point(x, bounds.Height));
            }

            PianoRoll.DrawFinalZone(context, X(length), Zoom, finalTicks, Signature, bounds.Height);

            var number = Number;
            // Pitch bend rests at the centre, so its resting line is drawn across the lane.
            if (IsBend)
            {
                var middle = Y(number, MidiControl.BendCenter);
                context.DrawLine(RestPen, new Point(KeyWidth, middle), new Point(right, middle));
            }

            var loop = MidiLoop;
            if (loop is not null)
            {
                var brushColor = PianoRoll.LoopBrush(loop).Color;
                var fill = new SolidColorBrush(brushColor, 0.30);
                var line = new Pen(new SolidColorBrush(brushColor), 1.5);
                // The body curve spans ticks 0 to length. The final curve is shifted by length and
                // cut at the shorter of its own length and MaxFinalTicks.
                DrawCurve(context, loop.Controls, number, 0, length, fill, line);
                if (loop.Final is { } final)
                    DrawCurve(context, final.Controls, number, length,
                        length + Math.Min(final.Length, loop.MaxFinalTicks), fill, line);
            }

            if (Playhead >= 0)
                context.DrawLine(PlayheadPen, new Point(X(Playhead), 0), new Point(X(Playhead), bounds.Height));

            if (_shown is { } shown)
            {
                var tag = PianoRoll.TagText(ValueText(number, shown), 10);
                // Centres the tag on the pointer, with 3 pixels of padding on each side, and keeps
                // it between the label column and the right edge. Math.Max keeps the upper bound
                // valid on a very narrow control.
                var tagX = Math.Clamp(_shownX - (tag.Width + 2 * 3) / 2, KeyWidth,
                    Math.Max(KeyWidth, bounds.Width - tag.Width - 2 * 3));
                PianoRoll.DrawTag(context, tag, new Point(tagX, 1));
            }

            // The label is painted after the curves, so anything scrolled under the key column is
            // covered.
            context.FillRectangle(Label, new Rect(0, 0, KeyWidth - 2, bounds.Height));
            var name = new FormattedText(IsBend ? "Hauteur" : "Modulation", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 10, LabelText);
            context.DrawText(name, new Point((KeyWidth - 2 - name.Width) / 2, (bounds.Height - name.Height) / 2));

            context.DrawLine(TopPen, new Point(0, 0.5), new Point(right, 0.5));
        }

        /// <summary>
        /// Builds a step curve that holds each value until the next matching control, starting from
        /// the rest value at origin. Points follow the array order, so the shape assumes the
        /// controls are sorted by tick. For modulation (rest 0), controls at 0→64 and 96→0 with end
        /// 192 give points (0,0) (0,0) (0,64) (96,64) (96,0) (192,0).
        /// </summary>
        private void DrawCurve(DrawingContext context, MidiControl[] controls, int number, int origin, int end,
            IBrush fill, IPen line)
        {
            var rest = MidiControl.RestValue(number);
            var value = rest;
            var points = new List<Point> { new(X(origin), Y(number, rest)) };
            foreach (var control in controls)
                if (control.Number == number && origin + control.Tick < end)
                {
                    var x = X(origin + control.Tick);
                    points.Add(new Point(x, Y(number, value)));
                    value = control.Value;
                    points.Add(new Point(x, Y(number, value)));
                }
            if (points.Count == 1) return; // Seul le repos : rien à tracer avant la première retouche.
            points.Add(new Point(X(end), Y(number, value)));
            var baseY = Y(number, rest);

            // Fills between the curve and the rest line, so a bend below the centre fills upward
            // to the middle.
            var area = new StreamGeometry();
            using (var sink = area.Open())
            {
                sink.BeginFigure(new Point(points[0].X, baseY), true);
                foreach (var point in points) sink.LineTo(point);
                sink.LineTo(new Point(points[^1].X, baseY));
                sink.EndFigure(true);
            }
            context.DrawGeometry(fill, null, area);

            var path = new StreamGeometry();
            using (var sink = path.Open())
            {
                sink.BeginFigure(points[0], false);
                foreach (var point in points.Skip(1)) sink.LineTo(point);
                sink.EndFigure(false);
            }
            context.DrawGeometry(null, line, path);
        }

        private void BeginEdit()
        {
            // Raising Editing only once per gesture lets a listener act a single time per stroke,
            // however many moves it spans.
            if (_editing) return;
            _editing = true;
            Editing?.Invoke();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (MidiLoop is not { } loop) return;

            var point = e.GetCurrentPoint(this);
            var position = point.Position;
            // La voie de gauche dit ce que sont ces deux voies — rien de
            // plus, pas de molette à corriger ici.
            if (position.X < KeyWidth)
            {
                e.Handled = true;
                return;
            }
            var tick = TickAt(position.X);
            // A press more than 24 pixels past the final zone is left unhandled, so it can reach
            // other handlers.
            if (tick >= loop.LengthTicks + PianoRoll.FinalZoneTicks(loop, Signature) + 24 / Zoom)
                return;

            _gesture = point.Properties.IsRightButtonPressed ? Gesture.Rest
                : point.Properties.IsLeftButtonPressed ? Gesture.Draw
                : Gesture.None;
            if (_gesture == Gesture.None) return;
            // The zone is fixed at press. A stroke that crosses into the other zone keeps editing
            // its first zone, and Apply clamps it there.
            _final = tick >= loop.LengthTicks;
            _editing = false;
            _steps = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            _last = position;
            // Applying the press position to itself edits the single grid step under the click.
            Apply(loop, position, position);
            // Capturing the pointer keeps moves and the release arriving even when the pointer
            // leaves the lane.
            e.Pointer.Capture(this);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var position = e.GetPosition(this);
            var onSide = position.X < KeyWidth;
            // The help tooltip exists only over the label column.
            ToolTip.SetTip(this, onSide ? IsBend ? BendHelp : ModHelp : null);
            if (!onSide) ToolTip.SetIsOpen(this, false);

            if (_gesture == Gesture.None || MidiLoop is not { } loop)
            {
                ShowHovered(onSide ? null : position.X);
                return;
            }
            // Ctrl is read again on every move, so pressing or releasing it mid-stroke switches
            // stepping.
            _steps = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            Apply(loop, _last, position);
            _last = position;
        }

        private const string Gestures = "Glisser : dessiner sur la grille · clic droit (ou glisser) : remettre à 0 à cet endroit · avec Ctrl : de 5 en 5.";

        private const string BendHelp = "Hauteur, la molette de hauteur : "
            + "de -100 à +100 % autour de la ligne du milieu "
            + "(combien de demi-tons, c'est le synthé qui le dit). "
            + "Chaque tour repart du centre, sauf avec un point sur son premier temps.\n" + Gestures;
        private const string ModHelp = "Modulation, la molette de modulation : "
            + "de 0 à 127. "
            + "Chaque tour repart de zéro, sauf avec un point sur son premier temps.\n" + Gestures;

        /// <summary>
        /// Applique le geste entre deux positions : le glisser dessine, par
        /// pas de la grille (ou de quelques pixels sans grille), le clic
        /// droit remet au repos. Les points restent dans les bornes du tour.
        /// </summary>
        private void Apply(MidiLoop loop, Point from, Point to)
        {
            // Ticks are made relative to the zone being edited; both range ends are ordered left
            // to right, so the drag direction does not matter for the range.
            var origin = _final ? loop.LengthTicks : 0;
            var end = _final ? loop.MaxFinalTicks : loop.LengthTicks;
            var fromTick = TickAt(Math.Min(from.X, to.X)) - origin;
            var toTick = TickAt(Math.Max(from.X, to.X)) - origin;
            var existing = (_final ? loop.Final?.Controls ?? [] : loop.Controls).Where(c => c.Number == Number).ToArray();
            var number = Number;
            var rest = MidiControl.RestValue(number);
            // Without a grid, about 4 pixels per point: at Zoom 0.75 this is round(5.33) = 5
            // ticks.
            var spacing = Snap > 1 ? Snap : Math.Max(1, (int)Math.Round(FreeStepPixels / Zoom));
            // Range ends are floored to the spacing and kept inside the zone. With spacing 24,
            // tick 50 becomes 48, and anything past the end becomes end - 1.
            var first = Math.Clamp((int)Math.Floor(fromTick / spacing) * spacing, 0, end - 1);
            var last = Math.Clamp((int)Math.Floor(toTick / spacing) * spacing, 0, end - 1);
            var wanted = new List<MidiControl>();
            for (var tick = first; tick <= last; tick += spacing)
            {
                var x = X(origin + tick);
                // Places each grid tick along the segment and interpolates y linearly. A segment
                // under one pixel wide uses the y of the new position.
                var ratio = Math.Abs(to.X - from.X) < 1 ? 1 : Math.Clamp((x - from.X) / (to.X - from.X), 0, 1);
                var value = _gesture == Gesture.Rest ? rest : ValueAt(number, from.Y + (to.Y - from.Y) * ratio, _steps);
                // Repeated values are dropped, so a flat stroke stores only the points where the
                // value changes.
                if (wanted.Count != 0 && wanted[^1].Value == value) continue;
                wanted.Add(new MidiControl(tick, number, value));
            }
            var controls = wanted.ToArray();
            _shown = _gesture == Gesture.Rest ? rest : ValueAt(number, to.Y, _steps);
            _shownX = to.X;
            InvalidateVisual();

            // If the range already holds exactly these points, nothing changes and Editing is not
            // raised, so moving over the same values does not count as an edit.
            var existingInRange = existing.Where(c => c.Tick >= first && c.Tick <= last);
            if (existingInRange.SequenceEqual(controls)) return;
            BeginEdit();
            // The loop receives the zone-relative range and its new points for the curve of this
            // controller.
            if (_final)
                loop.ReplaceFinalCurve(Number, first, last, controls);
            else
                loop.ReplaceCurve(Number, first, last, controls);
        }

        /// <summary>
        /// Montre la valeur de la molette sous la souris, aussi dans la zone
        /// finale ; rien sans position ou sans point posé.
        /// </summary>
        private void ShowHovered(double? x)
        {
            int? hovered = null;
            // Finds the value in effect at the hovered tick: the last matching control at or
            // before it, starting from rest, and only when the curve has at least one point.
            if (x is { } x2 && MidiLoop is { } loop)
            {
                var tick = TickAt(x2);
                var final = tick >= loop.LengthTicks;
                var controls = final ? loop.Final?.Controls ?? [] : loop.Controls;
                if (final) tick -= loop.LengthTicks;
                // Past the final's own length, nothing is shown.
                if (final && tick > (loop.Final?.Length ?? 0)) controls = [];
                if (MidiControl.Has(controls, Number))
                {
                    hovered = MidiControl.RestValue(Number);
                    foreach (var control in controls)
                        if (control.Number == Number && control.Tick <= tick) hovered = control.Value;
                }
            }
            // Skips the redraw when neither the value nor, while a tag is visible, its position
            // has changed.
            if (hovered == _shown && (hovered is null || x == _shownX)) return;
            _shown = hovered;
            _shownX = x ?? 0;
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _gesture = Gesture.None;
            e.Pointer.Capture(null);
            var position = e.GetPosition(this);
            // After release, the hover tag comes back only if the pointer is still inside the lane
            // and right of the label.
            ShowHovered(position.X >= KeyWidth && new Rect(Bounds.Size).Contains(position) ? position.X : null);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // During a gesture the pointer is captured, so the tag stays visible when the pointer
            // leaves the lane.
            if (_gesture == Gesture.None && _shown is not null)
            {
                _shown = null;
                InvalidateVisual();
            }
        }
    }
}
