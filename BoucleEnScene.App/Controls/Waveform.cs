/*
 * Draws an audio loop as a dark panel with beat and bar lines, a peak waveform tinted by the
 * loop's color and scaled by its gain, and an optional white playhead line. Changing the
 * signature, loop or playhead triggers a redraw. Peaks are cached and recomputed only when the
 * audio object or the column count changes.
 */
using Avalonia;
using Avalonia.Media;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Controls;

/// <summary>Waveform of an audio loop.</summary>
public sealed class Waveform : Avalonia.Controls.Control
{
    public static readonly StyledProperty<AudioLoop?> AudioLoopProperty =
        AvaloniaProperty.Register<Waveform, AudioLoop?>(nameof(AudioLoop));
    /// <summary>
    /// Position in ticks; the default -1 hides the playhead line.
    /// </summary>
    public static readonly StyledProperty<double> PlayheadProperty =
        AvaloniaProperty.Register<Waveform, double>(nameof(Playhead), -1);
    private float[]? _peaks;
    /// <summary>
    /// Audio object the cached peaks were computed from, compared by reference.
    /// </summary>
    private object? _peaksSource;
    public static readonly StyledProperty<TimeSignature> SignatureProperty =
        AvaloniaProperty.Register<Waveform, TimeSignature>(nameof(Signature), TimeSignature.Common);
    private static readonly IBrush Background = new SolidColorBrush(Color.FromRgb(28, 30, 35));
    private static readonly IPen BarPen = new Pen(new SolidColorBrush(Color.FromRgb(80, 85, 96)), 1);

    static Waveform()
    {
        AffectsRender<Waveform>(SignatureProperty, AudioLoopProperty, PlayheadProperty);
    }

    public TimeSignature Signature { get => GetValue(SignatureProperty); set => SetValue(SignatureProperty, value); }

    public AudioLoop? AudioLoop { get => GetValue(AudioLoopProperty); set => SetValue(AudioLoopProperty, value); }
    public double Playhead { get => GetValue(PlayheadProperty); set => SetValue(PlayheadProperty, value); }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Background, bounds);

        var loop = AudioLoop;
        if (loop?.Data is not { } audio || bounds.Width < 2) return;

        int ticks = loop.LengthTicks;
        // Each beat gets a short line from 80% height down; ticks that are a multiple of
        // TicksPerBar get a full-height line.
        for (int tick = 0; tick <= ticks; tick += Signature.TicksPerBeat)
        {
            double x = (double)tick / ticks * bounds.Width;
            context.DrawLine(BarPen,
                new Point(x, tick % Signature.TicksPerBar == 0 ? 0 : bounds.Height * 0.8),
                new Point(x, bounds.Height));
        }

        // Loop length in seconds at its original tempo: ticks / Ppq gives beats, times 60 / bpm,
        // so 8 beats at 120 bpm is 4 seconds.
        double loopSeconds = (double)ticks / Timing.Ppq * 60.0 / loop.OriginalBpm;
        // Shorter audio fills only its share of the width, so 2 s of audio in a 4 s loop on 300
        // pixels gives 150 columns; longer audio is capped at full width.
        double coverage = Math.Min(1.0, audio.DurationSeconds / loopSeconds);
        int columns = (int)(bounds.Width * coverage);
        if (!ReferenceEquals(_peaksSource, audio) || _peaks?.Length != columns)
        {
            _peaks = audio.GetPeaks(Math.Max(1, columns));
            _peaksSource = audio;
        }

        var rgb = LoopColors.ToRgb(loop.Color);
        // Unpacks a 0xRRGGBB value; each byte cast keeps the low 8 bits of its shift.
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        var pen = new Pen(brush);
        double mid = bounds.Height / 2;
        for (int column = 0; column < _peaks.Length; column++)
        {
            // Gain-scaled peaks are clamped to 1 so lines stay inside the control; the half-pixel
            // offset centres each line on its column.
            double amplitude = Math.Min(1f, _peaks[column] * loop.Gain) * mid;
            context.DrawLine(pen, new Point(column + 0.5, mid - amplitude), new Point(column + 0.5, mid + amplitude));
        }

        if (Playhead >= 0)
        {
            // Uses the same tick-to-x scale as the beat lines.
            double playheadX = Playhead / ticks * bounds.Width;
            context.DrawLine(new Pen(Brushes.White, 1.5), new Point(playheadX, 0), new Point(playheadX, bounds.Height));
        }
    }
}
