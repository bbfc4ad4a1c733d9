namespace BoucleEnScene.App.ViewModels;

/** Les choix d'un champ du formulaire, en lecture seule. */
public sealed class EditorList<T>(IList<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);

/** Une valeur du domaine et l'étiquette d'interface associée. */
public sealed record Option<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
