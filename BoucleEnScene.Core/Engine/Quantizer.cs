using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Engine;

/// <summary>
/// Quantification des notes : grille, swing et force, appliqués aux positions d'origine qui restent intactes.
/// </summary>
public static class Quantizer
{
    /// <summary>Valeur idéale (en ticks) pour un point, selon la grille et le swing.</summary>
    public static double GridPoint(double tick, QuantizeSettings settings)
    {
        // A grid of zero or less is treated as one tick, which avoids a division by zero.
        int grid = Math.Max(1, settings.Grid);
        long index = (long)Math.Round(tick / grid);
        double value = index * grid;
        // Only odd grid points are pushed later; with a 120-tick grid and a swing of 0.5, the odd
        // point moves 20 ticks.
        if (settings.Swing > 0 && (index & 1) == 1) value += settings.Swing * grid / 3.0;
        return value;
    }

    /// <summary>Point ramené vers sa valeur idéale, avec la force choisie.</summary>
    public static int QuantizeTick(double tick, QuantizeSettings settings)
    {
        double point = GridPoint(tick, settings);
        // A strength of 0 keeps the tick and 1 snaps it onto the grid; values outside that range
        // are clamped. With tick 130, grid point 120 and strength 0.5, the result is 125.
        return (int)Math.Round(tick + (point - tick) * Math.Clamp(settings.Strength, 0.0, 1.0));
    }

    /// <summary>Une note quantifiée, la même pour la lecture, le moniteur et l'affichage.</summary>
    public static MidiNote Apply(MidiNote note, QuantizeSettings settings, int loopLength)
    {
        int start = QuantizeTick(note.OriginalStart, settings);
        int length = note.OriginalLength;
        if (settings.QuantizeEnds)
        {
            int end = QuantizeTick(note.OriginalStart + note.OriginalLength, settings);
            // A quantized end that falls on or before the start still leaves at least half a grid
            // step, and at least one tick.
            length = Math.Max(end - start, Math.Max(1, settings.Grid / 2));
        }
        // Wraps the start into the loop, so a note pushed past the end of the loop starts again at
        // its beginning.
        start = Mod(start, loopLength);
        // The length stays between one tick and the loop length, so a note never outlasts one
        // pass.
        return note with { Start = start, Length = Math.Clamp(length, 1, loopLength) };
    }

    /// <summary>
    /// Remainder that is never negative, for example Mod(-10, 960) gives 950. A modulo of zero
    /// throws.
    /// </summary>
    public static int Mod(long value, int modulo)
    {
        long result = value % modulo;
        return (int)(result < 0 ? result + modulo : result);
    }
}
