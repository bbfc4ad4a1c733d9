using System.IO;
using System.Text.Json;
using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Protège le travail non enregistré par une sauvegarde automatique écrite dans un dossier dédié.
/// </summary>
public sealed class ProjectAutosave
{
    private readonly string _directory;

    public ProjectAutosave(string directory) => _directory = directory;

    /// <summary>Dossier local propre à l'application.</summary>
    public static string DefaultDirectory => Path.Combine(AppInfo.DataDirectory, "autosave");

    private string ProjectFile => Path.Combine(_directory, "autosave.bes");
    private string InfoFile => Path.Combine(_directory, "autosave.json");

    /// <summary>Enregistre le projet, puis ses informations via un fichier temporaire.</summary>
    public void Write(Project project, string? projectPath)
    {
        // Creates the folder on every write, so the first autosave works even when the folder has
        // never existed.
        Directory.CreateDirectory(_directory);
        // The project is written before the info file, so an info file naming a project never
        // appears before that project has been saved.
        ProjectSerializer.Save(project, ProjectFile);
        var temp = InfoFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            new Info(projectPath, project.Name, DateTime.Now)));
        // The info is written to a temporary file and then moved over the old one, so a reader
        // never sees a half-written info file.
        File.Move(temp, InfoFile, overwrite: true);
    }

    /// <summary>Retourne la sauvegarde disponible, sans la modifier.</summary>
    public Info? Find()
    {
        try
        {
            // A backup is offered only when both files exist; a lone project or lone info file
            // counts as no backup.
            return File.Exists(ProjectFile) && File.Exists(InfoFile)
                ? JsonSerializer.Deserialize<Info>(File.ReadAllText(InfoFile))
                : null;
        }
        catch (Exception exception)
        {
            // Any read or parse failure is logged and reported as no backup, so startup is never
            // blocked by a damaged autosave.
            ErrorLog.Write("Lecture de la sauvegarde automatique", exception);
            return null;
        }
    }

    /// <summary>Charge la sauvegarde automatique.</summary>
    public Project Load(out IReadOnlyList<string> repairs)
        => ProjectSerializer.Load(ProjectFile, out repairs);

    /// <summary>Supprime la sauvegarde après une fermeture normale ou une reprise.</summary>
    public void Delete()
    {
        try
        {
            // Each file is checked separately, so deleting still works when only one of the two
            // remains.
            if (File.Exists(ProjectFile)) File.Delete(ProjectFile);
            if (File.Exists(InfoFile)) File.Delete(InfoFile);
        }
        catch (Exception exception)
        {
            ErrorLog.Write("Suppression de la sauvegarde automatique", exception);
        }
    }

    /// <summary>Informations nécessaires pour proposer la reprise de la sauvegarde.</summary>
    public sealed record Info(string? ProjectPath, string ProjectName, DateTime SavedAt);
}
