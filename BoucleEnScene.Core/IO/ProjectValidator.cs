using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.IO;

/// <summary>Cohérence d'un projet ou d'associations relus d'un fichier, corrigée plutôt que refusée.</summary>
public static class ProjectValidator
{
    /// <summary>Corrige le projet relu et dit ce qui l'a été, en mots courts ; une liste vide s'il était sain.</summary>
    public static IReadOnlyList<string> Repair(Project project)
    {
        var repairs = new List<string>();
        // A "null" written in a list gives a null element, which nothing downstream expects.
        int tracks = project.Tracks.Count(t => t is null);
        if (tracks > 0)
        {
            project.Tracks = project.Tracks.Where(t => t is not null).ToArray();
            repairs.Add($"{tracks} piste(s) vide(s) retirée(s)");
        }
        int scenes = project.Scenes.Count(s => s is null);
        if (scenes > 0)
        {
            project.Scenes = project.Scenes.Where(s => s is not null).ToArray();
            repairs.Add($"{scenes} scène(s) vide(s) retirée(s)");
        }
        int bindings = project.Bindings.Count(b => b is null);
        if (bindings > 0)
        {
            project.UpdateBindings(list => list.Where(b => b is not null));
            repairs.Add($"{bindings} ancienne(s) association(s) vide(s) retirée(s)");
        }
        // Null stays null: a project without associations takes the default ones later.
        if (project.Associations is { } sources)
        {
            project.Associations = CleanAssociations(sources, out int removed);
            if (removed > 0)
                repairs.Add($"{removed} association(s) illisible(s) retirée(s)");
        }
        return repairs;
    }

    /// <summary>
    /// Garde les associations qu'un contrôleur sait lire : chaque élément retiré est compté dans
    /// <paramref name="removed"/>, et une source sans nom ni port, ou vidée, disparaît.
    /// </summary>
    public static List<AssociationSource> CleanAssociations(IEnumerable<AssociationSource> sources, out int removed)
    {
        removed = 0;
        var result = new List<AssociationSource>();
        foreach (var source in sources)
        {
            if (source is null)
                continue;
            var items = (source.Items ?? []).ToList();
            // An association is kept when it compiles on its own, with exactly one action; an OSC
            // one compiles against a default osc section, as it plays on the device that holds it.
            var kept = source.Controller is null && source.Port is null ? []
                : items.Where(item => item?.Type is not null && AssociationFormat.ActionOf(item) is not null
                                      && CompiledController.ForAssociations(new ControllerDefinition { Name = "", Osc = new(), Associations = [item] }).IsValid)
                       .ToList();
            removed += items.Count - kept.Count;
            if (kept.Count > 0)
                result.Add(source.With(kept));
        }
        return result;
    }
}
