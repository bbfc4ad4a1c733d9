using Avalonia;
using Avalonia.Input;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

/// <summary>Déplacement accroché à la fenêtre, que la vue de session fait avancer selon la souris.</summary>
internal interface IGridDrag
{
    /// <param name="pointer">Le pointeur, dans les coordonnées de la fenêtre.</param>
    /// <param name="modifiers">Les touches tenues.</param>
    void Update(Point pointer, KeyModifiers modifiers);

    /// <param name="modifiers">Les touches tenues.</param>
    void Update(KeyModifiers modifiers);

    /// <summary>Dépose ce qui est tenu, dans la grille.</summary>
    void Drop(MainWindowViewModel window);
    /// <summary>
    /// Abandons what is held without dropping it into the grid; a drag ends through either this or
    /// Drop, which places the held items.
    /// </summary>
    void Cancel();
}
