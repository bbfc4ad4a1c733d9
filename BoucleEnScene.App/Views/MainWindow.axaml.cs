using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using BoucleEnScene.App.Controls;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    private readonly HashSet<PhysicalKey> _heldKeys = [];
    private readonly HashSet<Key> _heldShortcuts = [];
    private readonly Dictionary<PhysicalKey, int> _heldNotes = [];
    private Point? _tempoDragStart;
    private double _tempoDragBpm;

    public MainWindow()
    {
        InitializeComponent();
        // The grid's item templates and the colour lists' one are built in code; the colour one is
        // the application's, so a detached panel window finds it too.
        TrackList.ItemTemplate = new FuncDataTemplate<TrackViewModel>((_, _) => BuildTrackColumn());
        SceneList.ItemTemplate = new FuncDataTemplate<SceneViewModel>((_, _) => BuildSceneRow());
        Application.Current!.Resources["ColorItem"] = ColorChoiceTemplate;
        SetupPanels();
        if (Screens.Primary is { } screen)
        {
            Width = Math.Min(Width, screen.WorkingArea.Width / screen.Scaling);
            Height = Math.Min(Height, screen.WorkingArea.Height / screen.Scaling);
        }
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnPreviewKeyUp, RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(TappedEvent, (_, e) =>
        {
            if (ViewModel is { LearnMode: false } && InGrip(e.Source, "trackheader")
                && TrackFrom(e.Source) is { } track)
                track.SelectTrackCommand.Execute(null);
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(PointerPressedEvent, OnAssociationPointerPressed, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        AddHandler(PointerPressedEvent, OnDragPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnDragPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnDragPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(ContextRequestedEvent,
            (_, e) => e.Handled |= ViewModel?.StageMode == true, RoutingStrategies.Tunnel);
        TempoBox.AddHandler(PointerWheelChangedEvent, OnTempoWheel, RoutingStrategies.Tunnel);
        TempoBox.AddHandler(PointerPressedEvent, OnTempoPressed, RoutingStrategies.Tunnel);
        TempoBox.AddHandler(PointerMovedEvent, OnTempoMoved, RoutingStrategies.Tunnel);
        TempoBox.AddHandler(PointerReleasedEvent, OnTempoReleased, RoutingStrategies.Tunnel);
        // Enter in a text box hands the focus back to the window.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && e.Source is TextBox)
                Focus();
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        GridContent.SizeChanged += (_, _) => { FitStageGrid(); FitEditor(); };
        GridScroll.SizeChanged += (_, _) => { FitStageGrid(); FitEditor(); };
        GridScroll.ScrollChanged += (_, _) => PinMasterColumn();
        GridScroll.AddHandler(PointerWheelChangedEvent, OnGridWheel, RoutingStrategies.Tunnel);
        GridContent.LayoutUpdated += (_, _) => PlaceSelection();
        EditorSplitter.DragStarted += (_, _) => _editorHeightByHand = true;
        MidiEditor.AddHandler(PointerWheelChangedEvent,
            (_, e) => PianoRoll.OnEditorWheel(e), RoutingStrategies.Tunnel);
        PianoRoll.PropertyChanged += (_, e) =>
        {
            if (e.Property == PianoRoll.RowHeightProperty)
                FitLanes();
        };
        FitLanes();
        PianoScroll.ScrollChanged += (_, _) => SyncPianoBar();
        PianoBar.ValueChanged += (_, e) => PianoScroll.Offset = PianoScroll.Offset.WithX(e.NewValue);
        PianoRoll.Preview += (pitch, on) => ViewModel?.Editor.Preview(pitch, on);
        PianoRoll.Editing += () => ViewModel?.Editor.RecordUndo(null);
        PedalLane.Editing += () => ViewModel?.Editor.RecordUndo(null);
        VelocityLane.Editing += () => ViewModel?.Editor.RecordUndo(null);
        BendLane.Editing += () => ViewModel?.Editor.RecordUndo(null);
        ModLane.Editing += () => ViewModel?.Editor.RecordUndo(null);
        Deactivated += (_, _) => { ReleaseHeldNotes(); CancelGridDrag(); };
        DataContextChanged += (_, _) =>
        {
            if (ViewModel is not { } vm) return;
            RefreshPanels();
            Classes.Set("noTrackSettings", !vm.ShowTrackSettings);
            vm.ProjectShown += ApplyWorkspace;
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(MainWindowViewModel.ShowEditor)
                    or nameof(MainWindowViewModel.ShowBrowser))
                    RefreshPanels();
                if (e.PropertyName == nameof(MainWindowViewModel.FullScreen))
                    ApplyFullScreen(vm.FullScreen);
                if (e.PropertyName == nameof(MainWindowViewModel.GridZoom))
                    ApplyGridZoom();
                if (e.PropertyName == nameof(MainWindowViewModel.ShowTrackSettings))
                    Classes.Set("noTrackSettings", !vm.ShowTrackSettings);
                if (e.PropertyName == nameof(MainWindowViewModel.StageMode))
                    ApplyStageMode(vm.StageMode, vm.ShowEditor);
                if (e.PropertyName == nameof(MainWindowViewModel.LearnMode))
                {
                    foreach (var window in PanelWindows.Prepend(this))
                        window.Classes.Set("association", vm.LearnMode);
                    UpdateAssociationLabels();
                }
            };
            vm.Tracks.CollectionChanged += (_, _) => CancelGridDrag();
            vm.Scenes.CollectionChanged += (_, _) => CancelGridDrag();
            vm.LearnTargetCleared += () => MarkAssociationTarget(null);
            vm.SelectionShown += PlaceSelection;
            vm.AssociationsChanged += () => Dispatcher.UIThread.Post(
                UpdateAssociationLabels, DispatcherPriority.Background);
            vm.Editor.Restored += () => PianoRoll.Selection = PianoRoll.NoSelection;
            vm.MovedFromOutside += (action, track) =>
                ValueSlider.Reveal(s => Assoc.GetAction(s) == action.ToString()
                    && (track < 0 || s.DataContext is TrackViewModel t && t.Index == track));
        };
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private void SyncPianoBar()
    {
        var overflow = PianoScroll.Extent.Width - PianoScroll.Viewport.Width;
        PianoBar.IsVisible = overflow > 0.5;
        PianoBar.Maximum = Math.Max(0, overflow);
        PianoBar.ViewportSize = PianoScroll.Viewport.Width;
        PianoBar.LargeChange = PianoScroll.Viewport.Width;
        PianoBar.SmallChange = 16;
        PianoBar.Value = PianoScroll.Offset.X;
    }

    private GridLength _editorHeight = new(300);
    private bool _editorHeightByHand;

    // A docked editor gets back the height it last had; a hidden or detached one
    // leaves its rows at zero height.
    private void ShowEditor(bool show)
    {
        var docked = show && _editorPanel.Window is null;
        if (!docked && MainArea.RowDefinitions[2].Height.Value > 0)
            _editorHeight = MainArea.RowDefinitions[2].Height;
        MainArea.RowDefinitions[1].Height = new GridLength(docked ? 5 : 0);
        MainArea.RowDefinitions[2].Height = docked ? _editorHeight : new GridLength(0);
        EditorSplitter.IsVisible = docked;
        EditorPanel.IsVisible = show;
        FitEditor();
    }

    private const double MinEditorHeight = 300;

    // A user drag of the splitter sets the height by hand, and it stays.
    // Otherwise the editor fills what the grid leaves, never less than MinEditorHeight.
    private void FitEditor()
    {
        if (_editorHeightByHand || !EditorPanel.IsVisible || _editorPanel.Window is not null
            || GridContent.Bounds.Height <= 0)
            return;
        var rows = MainArea.RowDefinitions;
        var grid = (GridContent.Bounds.Height + GridContent.Margin.Top + GridContent.Margin.Bottom)
                   * _gridScale;
        var available = Math.Max(MinEditorHeight, Math.Floor(
            MainArea.Bounds.Height - rows[1].Height.Value - grid));
        if (Math.Abs(rows[2].Height.Value - available) >= 1)
            rows[2].Height = new GridLength(available);
    }

    // Keys acting on the note selection of the MIDI editor, outside stage mode and text input.
    private bool HandleNoteSelectionKeys(KeyEventArgs e)
    {
        if (ViewModel is not { StageMode: false, ShowEditor: true } vm
            || !vm.Editor.IsMidi || TextInputFocused(e)
            || vm.LearnMode && _associationTarget is not null)
            return false;
        switch (e.Key)
        {
            case Key.Delete when e.KeyModifiers == KeyModifiers.None:
                if (!PianoRoll.HasSelection) return false;
                PianoRoll.DeleteSelection();
                return true;
            case Key.Escape when e.KeyModifiers == KeyModifiers.None:
                if (!PianoRoll.HasSelection) return false;
                PianoRoll.Selection = PianoRoll.NoSelection;
                return true;
            case Key.A when e.KeyModifiers == KeyModifiers.Control:
                PianoRoll.SelectAll();
                return true;
            case Key.C when e.KeyModifiers == KeyModifiers.Control:
                if (!PianoRoll.HasSelection) return false;
                PianoRoll.CopySelection();
                return true;
            case Key.X when e.KeyModifiers == KeyModifiers.Control:
                if (!PianoRoll.HasSelection) return false;
                PianoRoll.CutSelection();
                return true;
            case Key.V when e.KeyModifiers == KeyModifiers.Control
                && PianoRoll.HasClipboard:
                PianoRoll.Paste();
                return true;
            default:
                return false;
        }
    }

    private WindowState _fullScreenReturn;

    private void ApplyFullScreen(bool fullScreen)
    {
        if (fullScreen) _fullScreenReturn = WindowState;
        WindowState = fullScreen ? WindowState.FullScreen : _fullScreenReturn;
    }

    private WindowState _stageReturn;
    private KeyBinding[] _editBindings = [];

    // Stage mode enters fullscreen and sets aside every key binding but Ctrl+S,
    // so keys do not edit there; leaving it brings them back.
    private void ApplyStageMode(bool stage, bool showEditor)
    {
        CancelGridDrag();
        Classes.Set("stage", stage);
        RefreshPanels();
        if (stage)
        {
            _stageReturn = WindowState;
            WindowState = WindowState.FullScreen;
            _editBindings = [.. KeyBindings.Where(b => b.Gesture is not
                { Key: Key.S, KeyModifiers: KeyModifiers.Control })];
            foreach (var binding in _editBindings)
                KeyBindings.Remove(binding);
        }
        else
        {
            WindowState = _stageReturn;
            foreach (var binding in _editBindings)
                KeyBindings.Add(binding);
            _editBindings = [];
        }
        ApplyGridZoom();
    }

    private const double LaneHeight = 64;
    private const double PedalLaneHeight = 18;
    private const double MinLaneHeight = 32;
    private const double MinPedalLaneHeight = 12;

    private double _gridScale = 1;

    private const double MinStageRow = 30, MaxStageRow = 300;
    private const double MinStageColumn = 100, MaxStageColumn = 600;

    private object? _dragSource;
    private Point _dragStart;
    private IGridDrag? _gridDrag;
    private IPointer? _gridDragPointer;
    private Control? _associationTarget;
    private bool _associationLabelsShown;
    private Visual? _dragWindow;

    private bool _closeConfirmed;

    private const double DefaultBrowserWidth = 300, MinBrowserWidth = 160;
    private (double Mouse, double From)? _browserGrip;

    private Detachable _editorPanel = null!;
    private Detachable _browserPanel = null!;

    private Workspace _workspace = new();
    private bool _closingAll;
}
