using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BoucleEnScene.App.Controls;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    /// A window of its own for a panel: the panel's content, the main window's shortcuts
    /// and handlers, and its place.
    Window CreatePanelWindow(Detachable panel, WindowPlace? saved, Size size, PixelPoint at)
    {
        var window = new Window
        {
            Icon = Icon,
            Background = Background,
            DataContext = DataContext,
            MinWidth = 280,
            MinHeight = 200,
            Content = panel.Content,
            Focusable = true,
        };
        var editor = panel == _editorPanel;
        if (editor)
            window.Bind(Window.TitleProperty,
                new Avalonia.Data.Binding("Editor.Title") { StringFormat = "Éditeur — {0}" });
        else
            window.Title = "Modèles";

        // the main window's association look and its shortcuts
        window.Classes.Set("association", Classes.Contains("association"));
        // The shortcuts are copied, not shared, so they work while the panel's window has focus.
        foreach (var binding in KeyBindings)
            window.KeyBindings.Add(new KeyBinding
            { Gesture = binding.Gesture, Command = binding.Command, CommandParameter = binding.CommandParameter });
        // Tunneling handlers see keys before the focused control can handle them, as in the main
        // window.
        window.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        window.AddHandler(KeyUpEvent, OnPreviewKeyUp, RoutingStrategies.Tunnel);
        window.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Enter in a text box moves focus to the window, which commits the edit and frees the
            // keys for shortcuts again.
            if (e.Key == Key.Enter && e.Source is TextBox) window.Focus();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // handledEventsToo lets association and drag handling see presses that a control inside
        // has already handled.
        window.AddHandler(PointerPressedEvent, OnAssociationPointerPressed, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        window.AddHandler(PointerPressedEvent, OnDragPointerPressed, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        window.AddHandler(PointerMovedEvent, OnDragPointerMoved, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        window.AddHandler(PointerReleasedEvent, OnDragPointerReleased, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        window.AddHandler(DoubleTappedEvent, OnDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Notes held from the keyboard are released when the window loses focus, because their
        // key-up events would reach another window.
        window.Deactivated += (_, _) => ReleaseHeldNotes();

        PlaceWindow(window, saved, size, at);

        window.PositionChanged += (_, _) => KeepPlace(panel, window);
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty || e.Property == WindowStateProperty)
                KeepPlace(panel, window);
            // The check against panel.Window keeps a window the panel has already left from
            // changing that panel's fullscreen dot.
            if (e.Property == WindowStateProperty && panel.Window == window)
                ShowFullScreen(panel);
        };

        window.Closing += (_, _) =>
        {
            // Closing every panel window, or a window the panel has already left, must not dock
            // the panel or change the workspace; only the close button on the current window does
            // that.
            if (_closingAll || panel.Window != window) return;
            // the close button: the panel comes back, and the workspace remembers it
            BringBack(panel, window);
            // Detached is cleared after BringBack so the workspace records the panel as docked
            // before the panels are shown again.
            panel.PlaceIn(_workspace).Detached = false;
            ShowDetached(panel);
            RefreshPanels();
        };

        return window;
    }

    /// The window lets go of the panel, which goes back into its home at its own index.
    static void BringBack(Detachable panel, Window window)
    {
        // The window drops its content before the content goes back into its home, so the content
        // has only one parent at a time.
        panel.Window = null;
        window.Content = null;
        LetGo(window);
        // Index is capped at the child count, so a home that lost children still takes the
        // content, at its end. For example, index 3 with 2 children inserts at 2.
        panel.Home.Children.Insert(
            Math.Min(panel.Index, panel.Home.Children.Count),
            panel.Content);
    }

    /// The window lays itself out once more, without the panel's content.
    static void LetGo(Window window) => window.UpdateLayout();

    /// The window's place: the saved one when a screen still carries it
    /// (maximized comes back maximized), else the given place and size.
    void PlaceWindow(Window window, WindowPlace? saved, Size size, PixelPoint at)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // The saved place counts only when a point 60 pixels right of and 20 below its top-left
        // corner lies in some screen's working area. For example, a window saved at (-1900, 10) on
        // an unplugged left screen falls back to the given place.
        if (saved is not null && Screens.All.Any(s =>
                s.WorkingArea.Contains(new PixelPoint(saved.X + 60, saved.Y + 20))))
        {
            window.Position = new PixelPoint(saved.X, saved.Y);
            window.Width = saved.Width;
            window.Height = saved.Height;
            // Maximize is set after position and size, so the window maximizes on the screen
            // holding its saved place.
            if (saved.Maximized) window.WindowState = WindowState.Maximized;
        }
        else
        {
            window.Position = at;
            window.Width = size.Width;
            window.Height = size.Height;
        }
    }

    /// The window's place and size go back into its panel, in the workspace being edited.
    void KeepPlace(Detachable panel, Window window)
    {
        // A hidden window, one not shown as this panel's, or a fullscreen or minimized one keeps
        // nothing, so the saved place stays the last normal or maximized one and neither state is
        // ever stored.
        if (panel.Window != window || !window.IsVisible
            || window.WindowState is WindowState.FullScreen or WindowState.Minimized)
            return;
        var place = (panel.PlaceIn(_workspace).Window ??= new WindowPlace());
        place.Maximized = window.WindowState == WindowState.Maximized;
        // When maximized, position and size are the maximized ones; only the flag is kept so that
        // restoring finds the last normal rectangle.
        if (window.WindowState != WindowState.Normal) return;  // the place a maximize hides
        place.X = window.Position.X;
        place.Y = window.Position.Y;
        place.Width = window.ClientSize.Width;
        place.Height = window.ClientSize.Height;
    }

    /// The Éditer shortcut: shown and raised, windowed or docked alike; refused in
    /// En scène.
    void OpenEditor()
    {
        var vm = ViewModel;
        // Nothing opens in En scène or before a view model exists.
        if (vm is null || vm.StageMode) return;
        vm.ShowEditor = true;
        var editor = _editorPanel.Window;
        if (editor is null) return;
        // A minimized window is restored first, since activating it alone may leave it minimized.
        if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal;
        editor.Activate();
    }

    /// The fullscreen toggle of a window; pressing it again gives the former state back.
    void TogglePanelFullScreen(Window window)
    {
        var panel = Panels.FirstOrDefault(p => p.Window == window);
        if (panel is null) return;
        // Leaving fullscreen gives back the state saved when it was entered.
        if (window.WindowState == WindowState.FullScreen)
            window.WindowState = panel.FullScreenReturn;
        else
        {
            // The state before fullscreen is kept so that a second press restores normal or
            // maximized alike.
            panel.FullScreenReturn = window.WindowState;
            window.WindowState = WindowState.FullScreen;
        }
    }

    /// The dot carries whether the panel's window is in fullscreen.
    static void ShowFullScreen(Detachable panel) =>
        panel.FullScreenButton.Classes.Set("on", panel.Window?.WindowState == WindowState.FullScreen);

    /// Shows and hides the panels and their windows as the view model says, and keeps
    /// that in the workspace.
    void RefreshPanels()
    {
        var vm = ViewModel;
        if (vm is null) return;

        // En scène hides the editor whatever ShowEditor says, yet the workspace keeps the shown
        // flags from the view model, so leaving En scène brings them back.
        ShowEditor(vm.ShowEditor && !vm.StageMode);
        _workspace.Editor.Shown = vm.ShowEditor;
        _workspace.Browser.Shown = vm.ShowBrowser;
        foreach (var panel in Panels)
        {
            var window = panel.Window;
            if (window is null) continue;
            // Panel windows follow the same rule: hidden in En scène, otherwise shown as their
            // flag says.
            var shown = !vm.StageMode && (panel == _editorPanel ? vm.ShowEditor : vm.ShowBrowser);
            if (shown && !window.IsVisible)
            {
                // Show comes first because a hidden window does not take a maximized state; the
                // saved place then maximizes it again.
                window.Show();
                var place = panel.PlaceIn(_workspace).Window;
                if (place is { Maximized: true })
                    window.WindowState = WindowState.Maximized;
            }
            else if (!shown && window.IsVisible)
                window.Hide();
        }
    }

    /// A workspace comes shown (open, or undo which restores it): every remembered place
    /// comes back and every panel goes where the workspace says.
    void ApplyWorkspace()
    {
        var vm = ViewModel;
        if (vm is null) return;
        var w = vm.Session.Project.Workspace;
        // A project without a workspace gets a copy of the current one, so its panels keep their
        // present layout and the copy is not shared with the former project.
        if (w is null) { vm.Session.Project.Workspace = _workspace = _workspace.Copy(); RefreshPanels(); return; }
        _workspace = w;
        // A saved docked height marks the height as set by hand; without one the editor height
        // follows the automatic fit.
        if (w.Editor.DockedSize is { } height)
        {
            _editorHeight = new GridLength(height);
            _editorHeightByHand = true;
        }
        else
            _editorHeightByHand = false;
        vm.ShowEditor = w.Editor.Shown;
        vm.ShowBrowser = w.Browser.Shown;
        vm.GridZoom = w.GridZoom;
        ApplyGridZoom();
        foreach (var panel in Panels)
        {
            var place = panel.PlaceIn(w);
            var detach = place.Detached;
            // Only a window that already exists and stays detached takes the workspace's place;
            // its current size and position are the fallback when no screen still holds the saved
            // place.
            if (panel.Window is { } window && detach)
                PlaceWindow(window, place.Window, window.ClientSize, window.Position);
            SetDetached(panel, detach);
            // Detached is written back after SetDetached, so the workspace holds the state the
            // panel really took.
            place.Detached = detach;
            ShowDetached(panel);
        }
        RefreshPanels();
    }

    void ClosePanelWindows()
    {
        // This flag keeps each Closing handler from docking its panel while everything shuts.
        _closingAll = true;
        // The list is copied because closing a window can change PanelWindows while it is being
        // enumerated.
        foreach (var window in PanelWindows.ToList()) window.Close();
    }

    IEnumerable<Visual> AssociationRoots =>
        PanelWindows.Cast<Visual>().Prepend(this);

    /// The computer keyboard as a piano: semitones above the base note.
    static readonly Dictionary<PhysicalKey, int> PianoKeys = new()
    {
        [PhysicalKey.A] = 0,
        [PhysicalKey.W] = 1,
        [PhysicalKey.S] = 2,
        [PhysicalKey.E] = 3,
        [PhysicalKey.D] = 4,
        [PhysicalKey.F] = 5,
        [PhysicalKey.T] = 6,
        [PhysicalKey.G] = 7,
        [PhysicalKey.Y] = 8,
        [PhysicalKey.H] = 9,
        [PhysicalKey.U] = 10,
        [PhysicalKey.J] = 11,
        [PhysicalKey.K] = 12,
        [PhysicalKey.O] = 13,
        [PhysicalKey.L] = 14,
        [PhysicalKey.P] = 15,
        [PhysicalKey.Semicolon] = 16,
    };

    static readonly IBrush AssociationLabelBack = new SolidColorBrush(Color.Parse("#B57CFF"));

    void IUiServices.Close() => base.Close();

    void OnTrackHeaderTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is { LearnMode: false } && InGrip(e.Source, "trackheader"))
            TrackFrom(e.Source)?.SelectTrackCommand.Execute(null);
    }

    /// <summary>
    /// In En scène context menus are swallowed, so a stray right click during a performance opens
    /// nothing.
    /// </summary>
    void OnContextRequested(object? sender, ContextRequestedEventArgs e) =>
        e.Handled |= ViewModel?.StageMode ?? false;

    void OnKeyDownInTextBox(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.Source is TextBox) Focus();
    }

    void OnMainAreaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        FitStageGrid();
        FitEditor();
    }

    void OnEditorPanelSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        FitStageGrid();
        FitEditor();
    }

    void OnGridScrollChanged(object? sender, ScrollChangedEventArgs e) => PinMasterColumn();

    void OnGridLayoutUpdated(object? sender, EventArgs e) => PlaceSelection();

    void OnEditorSplitterDragDelta(object? sender, VectorEventArgs e) => _editorHeightByHand = true;

    void OnEditorPointerWheel(object? sender, PointerWheelEventArgs e) => PianoRoll.OnEditorWheel(e);

    void OnPianoRollPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == PianoRoll.RowHeightProperty) FitLanes();
    }

    void OnPianoScrollChanged(object? sender, ScrollChangedEventArgs e) => SyncPianoBar();

    void OnPianoBarValueChanged(object? sender, RangeBaseValueChangedEventArgs e) =>
        PianoScroll.Offset = PianoScroll.Offset.WithX(e.NewValue);

    void OnPianoPreview(int pitch, bool on) => ViewModel?.Editor.Preview(pitch, on);

    void OnPedalLaneEdit() => ViewModel?.Editor.RecordUndo(null);

    void OnModLaneEdit() => ViewModel?.Editor.RecordUndo(null);

    void OnBendLaneEdit() => ViewModel?.Editor.RecordUndo(null);

    void OnVelocityLaneEdit() => ViewModel?.Editor.RecordUndo(null);

    void OnPianoRollEdit() => ViewModel?.Editor.RecordUndo(null);

    void OnWindowDeactivated(object? sender, EventArgs e)
    {
        ReleaseHeldNotes();
        CancelGridDrag();
    }

    void OnDataContextChanged(object? sender, EventArgs e)
    {
        var vm = ViewModel;
        if (vm is null) return;
        RefreshPanels();
        Classes.Set("noTrackSettings", !vm.ShowTrackSettings);
        vm.ProjectShown += ApplyWorkspace;
        // This handler and the others below are added each time a non-null data context arrives.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "ShowEditor" or "ShowBrowser")
                RefreshPanels();
            if (e.PropertyName == "FullScreen")
                ApplyFullScreen(vm.FullScreen);
            if (e.PropertyName == "GridZoom")
                ApplyGridZoom();
            if (e.PropertyName == "ShowTrackSettings")
                Classes.Set("noTrackSettings", !vm.ShowTrackSettings);
            if (e.PropertyName == "StageMode")
                ApplyStageMode(vm.StageMode, vm.ShowEditor);
            if (e.PropertyName == "LearnMode")
            {
                foreach (var window in PanelWindows.Prepend<Window>(this))
                    window.Classes.Set("association", vm.LearnMode);
                UpdateAssociationLabels();
            }
        };
        vm.Tracks.CollectionChanged += (_, _) => CancelGridDrag();
        vm.Scenes.CollectionChanged += (_, _) => CancelGridDrag();
        vm.LearnTargetCleared += () => MarkAssociationTarget(null);
        vm.SelectionShown += PlaceSelection;
        // Labels are refreshed at background priority, after the associations' layout settles.
        vm.AssociationsChanged += () =>
            Dispatcher.UIThread.Post(UpdateAssociationLabels, DispatcherPriority.Background);
        vm.Editor.Restored += () => PianoRoll.Selection = PianoRoll.NoSelection;
        // A negative track matches sliders for any track; otherwise only the slider of that track
        // index is revealed.
        vm.MovedFromOutside += (action, track) =>
            ValueSlider.Reveal(slider =>
                Assoc.GetAction(slider) == action.ToString()
                && (track < 0 || slider.DataContext is TrackViewModel t && t.Index == track));
    }
}
