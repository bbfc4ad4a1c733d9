namespace BoucleEnScene.App.ViewModels;

/// <summary>
/// Services d'interface : tout ce qui dépend de la fenêtre ou du système, dont le ViewModel a besoin sans en connaître
/// l'implantation (sélecteurs de fichiers, dossiers, fenêtres secondaires...).
/// </summary>
public interface IUiServices
{
    /// <summary>Boîte de choix d'un fichier à ouvrir, et son chemin, ou null si l'utilisateur annule.</summary>
    Task<string?> PickFileToOpen(string title, string filterName, params string[] patterns);

    /// <summary>Boîte de choix d'un dossier, et son chemin, ou null si l'utilisateur annule.</summary>
    Task<string?> PickFolder(string title);

    /// <summary>Boîte de choix d'un emplacement de fichier à écrire, et son chemin, ou null si annulé.</summary>
    Task<string?> PickFileToSave(string title, string suggestedName, string extension, string filterName);

    /// <summary>Ouvre la fenêtre des paramètres.</summary>
    Task ShowSettings(SettingsViewModel settings);

    /// <summary>Ouvre la fenêtre des associations du projet.</summary>
    Task ShowAssociations(AssociationsViewModel associations);

    /// <summary>Ouvre un dossier dans l'explorateur de fichiers.</summary>
    Task OpenFolder(string path);

    /// <summary>Ouvre un fichier avec l'application associée du système.</summary>
    Task OpenFile(string path);

    /// <summary>Ouvre la fenêtre à propos.</summary>
    Task ShowAbout();

    /// <summary>Ouvre la fenêtre des raccourcis clavier.</summary>
    Task ShowShortcuts();

    /// <summary>Ferme la fenêtre.</summary>
    void Close();

    /// <summary>Demande des saisies dans une boîte, champ par champ, ou null si l'utilisateur annule.</summary>
    Task<string[]?> AskFields(string title, params FormField[] fields);

    /// <summary>
    /// Une question à boutons, dans la fenêtre, et l'indice du choix, ou -1 si on la ferme sans choisir.
    /// </summary>
    Task<int> Ask(string title, string message, params string[] choices);
}
