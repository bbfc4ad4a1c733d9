using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// At least MinBrowserWidth, even in a window narrower than MinBrowserWidth + 320. For example,
    /// a 1000-wide window allows up to 680.
    /// </summary>
    double MaxBrowserWidth => Math.Max(MinBrowserWidth, Bounds.Width - 320);

    // Les deux panneaux détachables, décrits une fois pour toutes — ce que font
    // Détacher, plein écran, la croix et le rappel au démarrage.
    IEnumerable<Detachable> Panels => [_editorPanel, _browserPanel];
    IEnumerable<Window> PanelWindows => Panels.Select(p => p.Window).OfType<Window>();

    void SetupPanels()
    {
        _editorPanel = new Detachable(EditorPanel, MainArea, EditorDetach, EditorFullScreen, EditorStage,
            w => w.Editor, new Size(1100, 460));
        _browserPanel = new Detachable(BrowserPanel, BrowserHome, BrowserDetach, BrowserFullScreen, BrowserStage,
            w => w.Browser, new Size(340, 720));
        foreach (var panel in Panels)
        {
            // A local copy, so each handler keeps its own panel.
            var target = panel;
            panel.Button.Click += (_, _) => SetDetached(target, target.Window is null);
            panel.FullScreenButton.Click += (_, _) =>
            {
                if (target.Window is { } window) TogglePanelFullScreen(window);
            };
            // Sets buttons and tooltips for the starting state, including panels that were already
            // detached when the app opened.
            ShowDetached(panel);
        }
        // La croix masque le panneau.
        EditorClose.Click += (_, _) => { if (ViewModel is { } vm) vm.ShowEditor = false; };
        BrowserClose.Click += (_, _) => { if (ViewModel is { } vm) vm.ShowBrowser = false; };
        BrowserGrip.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(BrowserGrip).Properties.IsLeftButtonPressed) return;
            // The press position and the starting width are kept together, so each move is
            // computed from the start of the drag rather than added up step by step.
            _browserGrip = (e.GetPosition(this).X, BrowserPanel.Bounds.Width);
            e.Pointer.Capture(BrowserGrip);
            e.Handled = true;
        };
        BrowserGrip.PointerMoved += (_, e) =>
        {
            if (_browserGrip is not { } grip) return;
            // The browser sits on the right, so moving the grip to the left widens it. Starting at
            // 300 and moving 50 to the left gives 350, clamped to the allowed range and rounded.
            BrowserPanel.Width = Math.Round(Math.Clamp(grip.From - (e.GetPosition(this).X - grip.Mouse),
                MinBrowserWidth, MaxBrowserWidth));
        };
        BrowserGrip.PointerReleased += (_, e) => e.Pointer.Capture(null);
        // The width is saved when capture is lost, not on release, so an interrupted drag is still
        // recorded. The null check means it is saved only once per drag.
        BrowserGrip.PointerCaptureLost += (_, _) =>
        {
            if (_browserGrip is null) return;
            _browserGrip = null;
            _workspace.Browser.DockedSize = BrowserPanel.Width;
        };
        EditorSplitter.DragCompleted += (_, _) =>
            _workspace.Editor.DockedSize = MainArea.RowDefinitions[2].Height.Value;
    }

    void SetDetached(Detachable panel, bool detach)
    {
        // Requesting the state the panel is already in does nothing, so repeated clicks cannot
        // detach a panel twice.
        if (detach == (panel.Window is not null)) return;
        var place = panel.PlaceIn(_workspace);

        if (detach)
        {
            var editor = panel == _editorPanel;
            var size = editor
                ? ClientSize
                : panel.Content.Bounds.Size;                               // son affichage, replié compris
            var at = editor
                ? Position                                                 // l'éditeur remplace la fenêtre
                : Position + new PixelPoint(80, 80);                       // les Modèles s'ouvrent en avant
            // The child index is remembered so that BringBack can put the content back at the same
            // place among its siblings.
            panel.Index = panel.Home.Children.IndexOf(panel.Content);
            panel.Home.Children.Remove(panel.Content);
            LetGo(this);
            // A measured size of 100 or less on either side, such as a collapsed panel,
            // falls back to the panel's default size.
            panel.Window = CreatePanelWindow(panel, place.Window, size.Width > 100 && size.Height > 100
                ? size : panel.DefaultSize, at);
        }
        else
        {
            var window = panel.Window!;
            BringBack(panel, window);
            window.Close();
        }

        // The workspace flag is updated after the window has been created or closed, so it always
        // matches panel.Window.
        place.Detached = detach;
        ShowDetached(panel);
        RefreshPanels();
        if (ViewModel is { LearnMode: true }) UpdateAssociationLabels(rebuild: true);
    }

    void ShowDetached(Detachable panel)
    {
        var detached = panel.Window is not null;
        var editor = panel == _editorPanel;
        string what = editor ? "l'éditeur" : "les Modèles", their = editor ? "sa" : "leur";
        panel.Button.Classes.Set("detached", detached);
        ToolTip.SetTip(panel.Button, detached
            ? $"Rattacher : remettre {what} à {their} place dans la fenêtre principale (la croix de {their} fenêtre aussi)"
            : $"Détacher : ouvrir {what} dans {their} propre fenêtre, à placer où vous voulez, sur un autre écran par exemple");
        panel.FullScreenButton.IsVisible = panel.StageButton.IsVisible = detached;
        ShowFullScreen(panel);
        if (panel != _browserPanel) return;
        BrowserGrip.IsVisible = !detached;
        // NaN lets a detached browser fill its own window. When docked, it returns to its saved
        // width, or the default one if none was saved.
        BrowserPanel.Width = detached ? double.NaN : _workspace.Browser.DockedSize ?? DefaultBrowserWidth;
    }

    // --- Glisser-déplacer ----------------------------------------------------------------

    void OnDragPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _dragSource = null;
        if (ViewModel is { LearnMode: true } or { StageMode: true }) return;
        var point = e.GetCurrentPoint(this);
        if (point.Properties is not { IsLeftButtonPressed: true }) return;
        if (InGrip(e.Source, "loopgrip") && SlotFrom(e.Source) is { HasLoop: true } loopSlot) _dragSource = loopSlot;
        else if (LibraryFileFrom(e.Source) is { } libraryFile) _dragSource = libraryFile;
        else if (InGrip(e.Source, "trackgrip") && TrackFrom(e.Source) is { } track) _dragSource = track;
        else if (InGrip(e.Source, "scenegrip") && SceneFrom(e.Source) is { } scene) _dragSource = scene;
        // The start point is measured in the window that received the press, which may be a
        // detached panel. Later moves are compared in that same window.
        _dragWindow = TopLevel.GetTopLevel(e.Source as Visual) ?? this;
        _dragStart = e.GetPosition(_dragWindow);
    }

    void OnDragPointerMoved(object? sender, PointerEventArgs e)
    {
        var held = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
        if (_gridDrag is { } drag)                                    // un geste déjà en route
        {
            if (held) drag.Update(PointerOnLayer(e), e.KeyModifiers);
            else CancelGridDrag();                                    // le bouton relâché hors de la fenêtre
            return;
        }
        if (_dragSource is not { } source || !held) return;
        var moved = e.GetPosition(_dragWindow) - _dragStart;
        // Nothing starts until the pointer has moved at least 6 pixels on one axis, so an ordinary
        // click on a grip never turns into a drag.
        if (Math.Abs(moved.X) < 6 && Math.Abs(moved.Y) < 6) return;   // attendre après un clic qui ne voulait pas déplacer quoi que ce soit
        // The source is cleared once, so a single press can start at most one gesture.
        _dragSource = null;

        // Le point où l'on a saisi, dans le calque des glissements.
        var grip = this.TranslatePoint(_dragStart, DragLayer) ?? default;
        if (source is SlotViewModel slot && slot.Track.Model.GetLoop(slot.Scene) is { } loop
            && ViewModel is { } vm)
        {
            StartGridDrag(new LoopDrag(vm, GridContent, DragLayer, SlotControls(), slot, loop, grip), e);
        }
        else if (source is SceneViewModel scene)
        {
            // Chaque rangée de scène emporte ses tranches, dans l'ordre affiché.
            var slots = SlotControls();
            // Each scene row carries its slots, matched by scene index, followed by the row border
            // itself. The rows are ordered by the index of their SceneViewModel so that positions
            // match what is shown.
            var rows = GridContent.GetVisualDescendants().OfType<Border>()
                .Where(border => border.Tag as string == "scenerow" && border.DataContext is SceneViewModel)
                .OrderBy(row => ((SceneViewModel)row.DataContext!).Index)
                .Select((row, index) => slots.Where(s => ((SlotViewModel)s.DataContext!).Scene == index)
                    .Append<Control>(row).ToArray()).ToArray();
            StartGridDrag(new LineDrag(GridContent, DragLayer, rows, scene.Index, horizontal: false, grip,
                (window, to) => window.MoveScene(scene.Model, window.Scenes[to])), e);
        }
        else if (source is TrackViewModel track)
        {
            var columns = GridContent.GetVisualDescendants().OfType<Border>()
                .Where(border => border.Classes.Contains("column") && border.DataContext is TrackViewModel).ToArray();
            StartGridDrag(new LineDrag(GridContent, DragLayer,
                columns.OrderBy(column => ((TrackViewModel)column.DataContext!).Index)
                    .Select(column => new Control[] { column }).ToArray(),
                track.Index, horizontal: true, grip,
                (window, to) => window.MoveTrack(track.Model, window.Tracks[to])), e);
        }
        else if (source is LibraryNode file)
        {
            // Un son de la bibliothèque, vers une tranche. Parti d'une fenêtre détachée, le
            // pointeur n'est pas capturé par le calque de la fenêtre principale.
            StartGridDrag(new FileDrag(GridContent, DragLayer, SlotControls(), file.Path), e,
                _dragWindow == this);
        }
    }

    /// <summary>Le pointeur dans le calque des glissements, qu'il vienne de cette fenêtre
    /// ou d'une fenêtre détachée.</summary>
    Point PointerOnLayer(PointerEventArgs e)
    {
        var top = TopLevel.GetTopLevel(e.Source as Visual);
        // Points from a detached window go through screen coordinates to reach the drag layer of
        // the main window.
        return top is null || top == this ? e.GetPosition(DragLayer)
            : DragLayer.PointToClient(top.PointToScreen(e.GetPosition(top)));
    }

    // --- Déposé sur une tranche ----------------------------------------------------------

    void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copie si des fichiers arrivent sur une tranche ; rien sinon.
        e.DragEffects = e.Data.Contains(DataFormats.Files) && SlotFrom(e.Source) is not null
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    async void OnDrop(object? sender, DragEventArgs e)
    {
        if (ViewModel is not { } vm || SlotFrom(e.Source) is not { } slot) return;
        // Only the first dropped file is imported, and only if it has a local path.
        if (e.Data.GetFiles()?.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await vm.ImportAudioFile(slot, path);
    }

    /// <summary>Les tranches de la grille.</summary>
    Border[] SlotControls() => GridContent.GetVisualDescendants().OfType<Border>()
        .Where(border => border.Tag as string == "slot" && border.DataContext is SlotViewModel).ToArray();

    /// <summary>Un geste en route : le calque prend la souris si <paramref name="capture"/>
    /// le demande, puis le geste se place une première fois sous le pointeur.</summary>
    void StartGridDrag(IGridDrag drag, PointerEventArgs e, bool capture = true)
    {
        _gridDrag = drag;
        _gridDragPointer = e.Pointer;
        if (capture) e.Pointer.Capture(DragLayer);
        drag.Update(PointerOnLayer(e), e.KeyModifiers);
    }

    void OnDragPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _dragSource = null;
        if (_gridDrag is not { } drag || ViewModel is not { } vm) return;
        // Le lâcher peut trouver la fenêtre un cran en retard sur le dernier mouvement :
        // on recalcule à l'endroit EXACT du relâché avant de décider si le geste est net.
        drag.Update(PointerOnLayer(e), e.KeyModifiers);
        // The drag state is cleared and the pointer released before Drop, so anything Drop
        // triggers finds no gesture in progress.
        _gridDrag = null;
        _gridDragPointer = null;
        e.Pointer.Capture(null);
        drag.Drop(vm);
    }

    /// <summary>Abandonne le geste en cours et libère le pointeur.</summary>
    void CancelGridDrag()
    {
        if (_gridDrag is not { } drag) return;
        _gridDrag = null;
        drag.Cancel();
        _gridDragPointer?.Capture(null);
        _gridDragPointer = null;
    }

    // --- IUiServices ---

    public async Task<string?> PickFileToOpen(string title, string filterName, params string[] patterns)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(filterName) { Patterns = patterns }, FilePickerFileTypes.All],
        });
        // A cancelled picker or a file without a local path gives null.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickFolder(string title)
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        return result.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickFileToSave(string title, string suggestedName, string extension, string filterName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName + extension,
            DefaultExtension = extension.TrimStart('.'),
            FileTypeChoices = [new FilePickerFileType(filterName) { Patterns = ["*" + extension] }],
        });
        return file?.TryGetLocalPath();
    }

    public Task ShowSettings(SettingsViewModel settings)
        => new SettingsWindow { DataContext = settings }.ShowDialog(this);

    public Task ShowAssociations(AssociationsViewModel associations)
        => new AssociationsWindow { DataContext = associations }.ShowDialog(this);

    public async Task OpenFolder(string path)
    {
        // The folder is created first so that opening it never fails because it is missing.
        Directory.CreateDirectory(path);
        await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));
    }

    public Task<int> Ask(string title, string message, params string[] choices)
        => ChoiceDialog.Show(this, title, message, choices);

    public Task ShowAbout() => AboutDialog.Show(this);

    public Task ShowShortcuts() => ShortcutsDialog.Show(this);

    public Task<string?[]?> AskFields(string title, params FormField[] fields)
        => FormDialog.Show(this, title, fields);

    public async Task OpenFile(string path)
        => await Launcher.LaunchFileInfoAsync(new FileInfo(path));

    // Les fenêtres détachées se ferment avec la fenêtre principale.
    protected override void OnClosed(EventArgs e)
    {
        // The detached windows are closed before the base handler runs, so none of them outlives
        // the main window.
        ClosePanelWindows();
        base.OnClosed(e);
    }

    // Des changements non enregistrés : la fermeture passe d'abord par une confirmation.
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // base.OnClosing runs first so an earlier cancel is respected; once _closeConfirmed is
        // set, the second Close passes straight through instead of asking again.
        if (_closeConfirmed || e.Cancel || ViewModel is not { } vm || !vm.HasUnsavedChanges()) return;

        // The close is always cancelled while the question is pending, and the dialog is posted to
        // the UI thread so it runs after the closing event has returned. Only a confirmed answer
        // calls Close again.
        e.Cancel = true;
        // La question ne se pose pas pendant que la fenêtre se ferme : elle est posée une
        // fois la fermeture relâchée, et si l'on y répond oui, la fermeture reprend.
        Dispatcher.UIThread.Post(async () =>
        {
            if (!await vm.ConfirmDiscardChangesAsync()) return;
            _closeConfirmed = true;
            Close();
        });
    }
}
