using BoucleEnScene.Core.Mapping;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Une association apprise : le contrôleur, l'élément physique et la cible.
/// </summary>
public sealed record LearnedAssociation(string Controller, string Element, LearnTarget Target,
    bool Endless);
