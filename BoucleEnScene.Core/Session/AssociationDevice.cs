using BoucleEnScene.Core.Mapping;

namespace BoucleEnScene.Core.Session;

/// <summary>Un appareil de la boîte de dialogue : contrôleur reconnu ou port MIDI.</summary>
public sealed record AssociationDevice(string Controller, string Port, bool Present)
{
    /// <summary>
    /// A recognized controller takes precedence over the port name for display.
    /// </summary>
    public string Name => Controller ?? Port;
}
