using BoucleEnScene.Core.Control;

namespace BoucleEnScene.Core.Model;

/// <summary>Groupe d'affectations provenant d'un même périphérique et d'un même port.</summary>
public sealed class AssociationSource
{
    /// <summary>Identité stable du gabarit utilisé au moment de l'apprentissage.</summary>
    public string? Controller { get; set; }

    /// <summary>Port système ayant fourni les affectations.</summary>
    public string? Port { get; set; }

    /// <summary>Affectations associées à cette source.</summary>
    public List<ControlDefinition> Items { get; set; } = new();

    /// <summary>Crée une copie d'un groupe avec de nouvelles affectations.</summary>
    public AssociationSource With(List<ControlDefinition> items)
        => new()
        {
            Controller = Controller,
            Port = Port,
            Items = items,
        };
}
