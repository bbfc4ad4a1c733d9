namespace BoucleEnScene.Midi;

/// <summary>
/// A MIDI connection port as seen by the user.
/// </summary>
/// <param name="Id">
/// Backend-specific identifier: an ALSA "client:port" address, or a device
/// name on the DryWetMIDI surface. Opaque outside the backend.
/// </param>
/// <param name="Name">What the port is called, for menus and pickers.</param>
public sealed record MidiPortInfo(string Id, string Name)
{
    /// <summary>
    /// Menus and pickers bind to the record directly, so only the display name shows; the Id stays
    /// opaque.
    /// </summary>
    public override string ToString() => Name;
}
