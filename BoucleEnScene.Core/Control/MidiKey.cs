namespace BoucleEnScene.Core.Control;

/// <summary>
/// Identifie un canal+numéro MIDI (note ou CC).
/// </summary>
public readonly record struct MidiKey(bool IsControlChange, int Channel, int Number);
