using System.Collections.Generic;
using BoucleEnScene.Core.Control;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Une action de commande telle que la boîte de dialogue la montre : sa définition, l'élément
/// matériel qui la porte et les autres éléments envoyant déjà cette même action.
/// </summary>
public sealed record AssociationRow(ControlDefinition Item, string Element,
    IReadOnlyList<string> SameAction);
