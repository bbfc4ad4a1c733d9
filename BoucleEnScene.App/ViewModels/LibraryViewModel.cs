/*
 * The view model behind the library pane keeps a tree of root folders in step with the
 * LibraryFolders list in the settings, and plays previews through the session of the main window
 * view model. The constructor reads the preview flags, seeds the folder list on first run, builds
 * one root per folder and then fills the instrument list from the loaded SoundFont. Change hooks
 * on the observable properties write each preview choice back to the settings and save them.
 * Selecting a file plays it at once when auto-preview is on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BoucleEnScene.Core.Audio;

namespace BoucleEnScene.App.ViewModels;

/// <summary>The file-browser pane with preview.</summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;

    public ObservableCollection<LibraryNode> Roots { get; } = new();

    public ObservableCollection<PresetInfo> Instruments { get; } = new();

    [ObservableProperty] private LibraryNode? _selected;
    [ObservableProperty] private bool _autoPreview;
    [ObservableProperty] private bool _loopPreview;

    /// <summary>The instrument the preview uses, picked from the loaded SoundFont.</summary>
    [ObservableProperty] private PresetInfo? _selectedInstrument;

    public LibraryViewModel(MainWindowViewModel main)
    {
        _main = main;
        var settings = main.Session.Settings;
        // Assigning the backing fields rather than the properties keeps the change hooks from
        // firing and re-saving settings during construction.
        _autoPreview = settings.PreviewAuto;
        _loopPreview = settings.PreviewLoop;
        // First run: offer the user's Music folder.
        settings.LibraryFolders ??= Directory.Exists(
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic))
            ? [Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)]
            : [];
        // First run: also offer the bundled “Modèles” templates, once only —
        // the user may have removed the folder since.
        if (!settings.TemplatesSeeded)
        {
            // The flag is set before the folder check, so the templates are offered on one run
            // only, even when the folder is absent then.
            settings.TemplatesSeeded = true;
            string templates = Path.Combine(AppContext.BaseDirectory, "Loops", "Modeles");
            if (Directory.Exists(templates) && !settings.LibraryFolders.Contains(templates))
            {
                // Inserting at index 0 makes the templates the first root shown.
                settings.LibraryFolders.Insert(0, templates);
            }
            _main.SaveSettings();
        }
        foreach (string folder in settings.LibraryFolders)
        {
            AddRoot(folder);
        }
        // IsEmpty is computed, so it needs this explicit notice; subscribing after the initial
        // roots are added skips notices during setup.
        Roots.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
        RefreshInstruments();
    }

    public bool IsEmpty => Roots.Count == 0;

    private void AddRoot(string folder)
    {
        // Trimming the trailing separator lets "C:\Music\" yield "Music"; a bare root such as "/"
        // yields an empty name, so the full path becomes the label.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        Roots.Add(new LibraryNode(string.IsNullOrEmpty(name) ? folder : name, folder, true, true));
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        string? folder = await _main.Ui.PickFolder("Ajouter un dossier de boucles");
        if (folder is null)
        {
            return;
        }
        var settings = _main.Session.Settings;
        // A folder already in the list is ignored, so no duplicate root appears.
        if (settings.LibraryFolders.Contains(folder))
        {
            return;
        }
        settings.LibraryFolders.Add(folder);
        AddRoot(folder);
        _main.SaveSettings();
    }

    [RelayCommand]
    private void RemoveFolder()
    {
        if (Selected is null)
        {
            return;
        }
        // Finds the root that holds the selection, either the root itself or anything beneath it.
        // The separator stops "/a/b" from matching a selection under "/a/bc"; a root such as "/"
        // already ends with one.
        LibraryNode? root = Roots.FirstOrDefault(
            r => Selected.Path == r.Path
                 || Selected.Path.StartsWith(r.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
        if (root is null)
        {
            return;
        }
        // The whole root is removed even when the selection lies deep beneath it.
        Roots.Remove(root);
        _main.Session.Settings.LibraryFolders.Remove(root.Path);
        _main.SaveSettings();
    }

    [RelayCommand]
    private void Refresh()
    {
        foreach (LibraryNode root in Roots)
        {
            // The expansion state is read before Load and set again afterwards, so a refresh
            // leaves an open root open.
            bool expanded = root.IsExpanded;
            root.Load();
            root.IsExpanded = expanded;
        }
    }

    [RelayCommand]
    private void StopPreview() => _main.Session.StopPreview();

    /// <summary>
    /// This depends on both Selected and Instruments, so OnSelectedChanged and RefreshInstruments
    /// raise its change notice by hand.
    /// </summary>
    public bool CanChooseInstrument
        => Instruments.Count > 0 && Selected is { IsFolder: false } && IsMidi(Selected.Path);

    [RelayCommand]
    private Task Play() => PlaySelected();

    private Task PlaySelected()
    {
        LibraryNode? node = Selected;
        if (node is null || node.IsFolder)
        {
            return Task.CompletedTask;
        }
        // With no instrument chosen, the preview uses bank 0, program 0.
        return _main.Preview(node.Path,
            SelectedInstrument?.Bank ?? 0,
            SelectedInstrument?.Program ?? 0,
            LoopPreview);
    }

    /// <summary>Rebuilds the preview instrument list from the loaded SoundFont.</summary>
    public void RefreshInstruments()
    {
        Instruments.Clear();
        if (_main.Session.SoundFont is { } bank)
        {
            foreach (PresetInfo preset in bank.Presets)
            {
                Instruments.Add(preset);
            }
        }
        var settings = _main.Session.Settings;
        // Fallback chain: with saved bank 128, program 0, a preset matching both wins; otherwise
        // the first preset with program 0; otherwise the first preset; with no SoundFont the
        // result is null.
        SelectedInstrument = Instruments.FirstOrDefault(
                                 p => p.Bank == settings.PreviewBank && p.Program == settings.PreviewProgram)
                             ?? Instruments.FirstOrDefault(p => p.Program == settings.PreviewProgram)
                             ?? Instruments.FirstOrDefault();
        OnPropertyChanged(nameof(CanChooseInstrument));
    }

    partial void OnSelectedChanged(LibraryNode? value)
    {
        OnPropertyChanged(nameof(CanChooseInstrument));
        if (AutoPreview && value is { IsFolder: false })
        {
            // Folders never trigger playback, only files.
            PlaySelected();
        }
    }

    partial void OnAutoPreviewChanged(bool value)
    {
        _main.Session.Settings.PreviewAuto = value;
        _main.SaveSettings();
    }

    partial void OnLoopPreviewChanged(bool value)
    {
        _main.Session.Settings.PreviewLoop = value;
        // The loop flag also goes to the preview that is playing, not only to later ones.
        _main.Session.SetPreviewLoop(value);
        _main.SaveSettings();
    }

    partial void OnSelectedInstrumentChanged(PresetInfo? value)
    {
        // A null selection, as with an empty instrument list, leaves the saved bank and program
        // untouched for a later SoundFont.
        if (value is null)
        {
            return;
        }
        _main.Session.Settings.PreviewBank = value.Bank;
        _main.Session.Settings.PreviewProgram = value.Program;
        _main.Session.SetPreviewInstrument(value.Bank, value.Program);
        _main.SaveSettings();
    }

    /// <summary>
    /// The extension is lower-cased first, so "Song.MID" also counts as MIDI.
    /// </summary>
    private static bool IsMidi(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi";
}
