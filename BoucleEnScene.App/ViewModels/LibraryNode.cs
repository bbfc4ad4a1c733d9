using System.Collections.ObjectModel;
using System.IO;
using BoucleEnScene.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoucleEnScene.App.ViewModels;

/// <summary>
/// Une entrée de la bibliothèque : dossier ou fichier, déployé à la demande. Boucles
/// (.mid) et autres media (.wav, .mp3, .ogg, .flac) ; un dossier peut en contenir.
/// </summary>
public sealed partial class LibraryNode : ObservableObject
{
    /// <summary>Extensions affichées, en minuscules pour comparer.</summary>
    public static readonly string[] LoopExtensions = [".mid", ".midi", ".wav", ".mp3", ".ogg", ".flac"];

    private static readonly LibraryNode Placeholder = new("…", string.Empty, false, false);

    private bool _loaded;

    [ObservableProperty] private bool _isExpanded;

    public LibraryNode(string name, string path, bool isFolder, bool isRoot)
    {
        Name = name;
        Path = path;
        IsFolder = isFolder;
        IsRoot = isRoot;
        if (isFolder)
            Children.Add(Placeholder);
    }

    public string Name { get; }
    public string Path { get; }
    public bool IsFolder { get; }
    public bool IsRoot { get; }
    public bool IsMidi => !IsFolder
        && System.IO.Path.GetExtension(Path).ToLowerInvariant() is ".mid" or ".midi";

    /// <summary>Enfants chargés à l'ouverture : une entrée fictive tant qu'on n'a pas lu le dossier.</summary>
    public ObservableCollection<LibraryNode> Children { get; } = new();

    public string Icon => IsFolder ? "▤" : IsMidi ? "♬" : "♪";

    public void Load()
    {
        // Set before reading so that a failed read is not retried on every reopen; the folder
        // stays empty until Load is called again.
        _loaded = true;
        Children.Clear();
        try
        {
            var directory = new DirectoryInfo(Path);
            // Folders first, then files, each sorted by name without regard to case; folders whose
            // names begin with a dot are left out.
            foreach (var folder in directory.EnumerateDirectories()
                         .Where(d => !d.Name.StartsWith('.'))
                         .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                Children.Add(new LibraryNode(folder.Name, folder.FullName, true, false));
            foreach (var file in directory.EnumerateFiles()
                         .Where(f => LoopExtensions.Contains(f.Extension.ToLowerInvariant()))
                         .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                Children.Add(new LibraryNode(file.Name, file.FullName, false, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Un dossier illisible ou disparu : on l'affiche vide.
        }
    }

    partial void OnIsExpandedChanged(bool value)
    {
        // Only the first opening reads the disk; closing and reopening keeps the children already
        // loaded.
        if (value && !_loaded)
            Load();
    }
}
