namespace BoucleEnScene.Core.Mapping;

/// <summary>What a learning session assigns the incoming MIDI event to.</summary>
public sealed record LearnTarget(BindingAction Action, int Track = -1, int Scene = -1)
{
    /// <summary>Is this a continuous action, driven by a controller's value?</summary>
    public bool IsContinuous => Control.AssociationFormat.Action(this).IsContinuous;
}

/// <summary>The association of a MIDI event with an action.</summary>
public sealed class MidiBinding
{
    /// <summary>The port's name (`null` = any port).</summary>
    public string? Port { get; set; }
    /// <summary>The channel (0-15).</summary>
    public int Channel { get; set; }
    /// <summary>Note (`false`) or controller (`true`).</summary>
    public bool IsController { get; set; }
    /// <summary>The note or controller.</summary>
    public int Number { get; set; }
    /// <summary>The action the binding triggers.</summary>
    public BindingAction Action { get; set; }
    /// <summary>The track the action applies to (`-1` = none given).</summary>
    public int Track { get; set; } = -1;
    /// <summary>The scene the action applies to (`-1` = none given).</summary>
    public int Scene { get; set; } = -1;
    /// <summary>The key the binding refers to, if any.</summary>
    public string? Key { get; set; }
    /// <summary>For a continuous action: is the controller relative rather than absolute?</summary>
    public bool Relative { get; set; }
}
