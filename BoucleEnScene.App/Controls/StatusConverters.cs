using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace BoucleEnScene.App.Controls;

/// <summary>
/// Deux valeurs en clair : un libellé selon qu'un booléen est vrai ou non (MIDI/Audio).
/// </summary>
public sealed class BoolText(string whenTrue, string whenFalse) : IValueConverter
{
    /// <summary>Voie d'entrée d'une piste : MIDI ou Audio.</summary>
    public static readonly BoolText TrackKind = new("MIDI", "AUDIO");

    /// <summary>
    /// Only a boxed true picks whenTrue; false, null or any other type all fall back to whenFalse.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? whenTrue : whenFalse;

    /// <summary>
    /// One-way only: these converters are meant for display bindings and cannot write back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Un booléen en pinceau : rouge/vert pour une erreur, allumé/éteint pour le temps.</summary>
public sealed class BoolBrush(IBrush whenTrue, IBrush whenFalse) : IValueConverter
{
    private readonly IBrush _whenTrue = whenTrue;
    private readonly IBrush _whenFalse = whenFalse;

    /// <summary>
    /// Red when the bound flag is true (an error), green when it is false.
    /// </summary>
    public static readonly BoolBrush Error = new(
        new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)),
        new SolidColorBrush(Color.FromRgb(0x8A, 0xD4, 0x8A)));

    /// <summary>Le temps de la lecture : vert quand il bat, éteint sinon.</summary>
    public static readonly BoolBrush Beat = new(
        new SolidColorBrush(Color.FromRgb(0x43, 0xC4, 0x63)),
        new SolidColorBrush(Color.FromRgb(0x33, 0x36, 0x3D)));

    /// <summary>
    /// Same rule as BoolText: anything but a boxed true, including null, gives the "off" brush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? _whenTrue : _whenFalse;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
