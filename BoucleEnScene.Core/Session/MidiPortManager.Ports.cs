using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Session;

public sealed partial class MidiPortManager
{
    /// <summary>Ports de la machine d'où lire. Une erreur du backend est signalée et donne une liste vide.</summary>
    public IReadOnlyList<MidiPortInfo> InputPorts() => Safe(Backend.GetInputPorts);

    /// <summary>Ports de la machine où écrire. Une erreur du backend est signalée et donne une liste vide.</summary>
    public IReadOnlyList<MidiPortInfo> OutputPorts() => Safe(Backend.GetOutputPorts);
}
