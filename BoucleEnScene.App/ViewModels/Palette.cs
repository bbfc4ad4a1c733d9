using Avalonia.Media;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.ViewModels;

public static class Palette
{
    public static readonly IBrush EmptySlot = new SolidColorBrush(
        Color.FromRgb(0x2A, 0x2D, 0x33));

    public static readonly IBrush Recording = new SolidColorBrush(
        Color.FromRgb(0xE5, 0x39, 0x35));

    /** Le fond de la grille, contre lequel l'intensité mélange. */
    static readonly Color Ground = Color.FromRgb(0x1F, 0x22, 0x27);

    /** Intensités retenues, étalées sur Rest (rien qui joue) et 255. */
    public const byte Rest = 140;
    /** En attente de garde sans clignotement. */
    public const byte Waiting = 110;

    /** Couleur du domaine, sans intensité. */
    public static Color ColorOf(int index)
    {
        var rgb = LoopColors.ToRgb(index);
        // Unpacks 0xRRGGBB; each byte cast keeps only the low 8 bits of the shift.
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /** Une couleur par intensité et par index, construite à la demande. */
    static readonly Dictionary<(int, byte), IBrush> Cache = [];

    /** La couleur d'index donné, mêlée au fond : 255 la donne pleine, 0 ne laisse que le fond. */
    public static IBrush Brush(int index, byte intensity = 255)
    {
        if (Cache.TryGetValue((index, intensity), out var brush)) return brush;
        var color = ColorOf(index);
        byte Mix(byte from, byte to) => (byte)(from + (to - from) * intensity / 255);
        brush = new SolidColorBrush(Color.FromRgb(
            Mix(Ground.R, color.R), Mix(Ground.G, color.G), Mix(Ground.B, color.B)));
        Cache[(index, intensity)] = brush;
        return brush;
    }
}

/** Couleur d'un domaine : l'index, un nom, et la pastille, calculée une fois par couleur. */
public sealed record ColorChoice(int Index, string Name)
{
    public IBrush Brush => Palette.Brush(Index, 255);
}
