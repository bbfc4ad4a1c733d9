using Avalonia;
using Avalonia.Controls;

namespace BoucleEnScene.App.Controls;

/// <summary>
/// Signale les éléments qui peuvent recevoir une association de raccourci ou de contrôleur MIDI.
/// </summary>
public sealed class Assoc : AvaloniaObject
{
    public static readonly AttachedProperty<string?> ActionProperty =
        AvaloniaProperty.RegisterAttached<Assoc, Control, string?>("Action");

    static Assoc()
    {
        // Adds the "assoc" style class while an action is set and removes it when the action is
        // cleared to null.
        ActionProperty.Changed.AddClassHandler<Control>((control, e) =>
            control.Classes.Set("assoc", e.NewValue is not null));
    }

    public static string? GetAction(Control control) => control.GetValue(ActionProperty);

    public static void SetAction(Control control, string? value) =>
        control.SetValue(ActionProperty, value);
}
