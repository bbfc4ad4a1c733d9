/*
 * Maps Launchpad palette indices to an RGB value and a name through a fixed table. Lookups scan
 * the table in order, and an index not in the table falls back to grey.
 */
namespace BoucleEnScene.Core.Model;

/// <summary>
/// The launcher pads' colours, as indices into the Launchpad palette.
/// </summary>
public static class LoopColors
{
    /// <summary>Grey, the loop's colour until it is named otherwise.</summary>
    public const int Grey = 1;

    /// <summary>
    /// Fourteen entries, each holding a palette index, an RGB value, a name and a key.
    /// </summary>
    public static readonly Choice[] Choices =
    [
        new(5,  0xFF4040, "Rouge", "red"),          new(9,  0xFF8A1F, "Orange", "orange"),   new(13, 0xFFE81F, "Jaune", "yellow"),    new(17, 0xA8F51F, "Citron vert", "lime"),
        new(21, 0x34D94A, "Vert", "green"),         new(29, 0x1FE0B0, "Menthe", "mint"),     new(33, 0x1FCFF0, "Cyan", "cyan"),       new(37, 0x2E9BFF, "Ciel", "sky"),
        new(45, 0x4A5BFF, "Bleu", "blue"),          new(49, 0x8A4AFF, "Violet", "violet"),   new(53, 0xD84AFF, "Magenta", "magenta"), new(57, 0xFF4AA0, "Rose", "pink"),
        new(3,  0xE8E8E8, "Blanc", "white"),        new(Grey, 0x808080, "Gris", "grey"),
    ];

    /// <summary>
    /// An unlisted index, for example 2, returns 0x808080, the same value as Grey's entry.
    /// </summary>
    public static uint ToRgb(int index) => Find(index)?.Rgb ?? 0x808080;
    /// <summary>
    /// Returns the first match, or null when no entry has that index.
    /// </summary>
    public static Choice? Find(int index) => Choices.FirstOrDefault(c => c.Index == index);

    public sealed record Choice(int Index, uint Rgb, string Name, string Key);
}
