using System.Collections.Generic;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// L'état d'une source dans la boîte de dialogue d'association : si elle est branchée, la
/// consigne ou l'état qu'on attend de l'utilisateur, et ce qu'elle peut porter, avec l'état
/// courant de chaque association.
/// </summary>
public sealed record AssociationSourceState(AssociationSource Source, bool Present, string State,
    IReadOnlyList<AssociationRow> Rows)
{
    /// <summary>
    /// The controller name is preferred, and the port name is used only when no controller is
    /// recognized, as in AssociationDevice.
    /// </summary>
    public string Name => Source.Controller ?? Source.Port;
}
