using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BoucleEnScene.Audio;
using BoucleEnScene.App.Controls;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;
using BoucleEnScene.Core.Mapping;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.Views;

public partial class MainWindow : Window, IUiServices
{
    private void ApplyGridZoom()
    {
        if (ViewModel is not { } vm) return;
        _workspace.GridZoom = vm.GridZoom;
        double scale = vm.StageMode ? 1 : vm.GridZoom;
        // The second test catches a transform that is out of step with the cached scale, so a
        // scale of 1 always clears the transform and any other scale always sets one.
        if (scale != _gridScale || GridScale.LayoutTransform is null != (scale == 1))
        {
            _gridScale = scale;
            GridScale.LayoutTransform = scale == 1 ? null : new ScaleTransform(scale, scale);
        }
        PinMasterColumn();
        FitEditor();
    }

    /// <summary>Ctrl+wheel zooms the grid, keeping the point under the cursor in place.</summary>
    private void OnGridWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || ViewModel is not { StageMode: false } vm) return;
        e.Handled = true;
        double ticks = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        double old = vm.GridZoom, next;
        // StepGridZoom returning the same value means the zoom is already at a limit, so nothing
        // changes and the offset is left alone.
        if (ticks == 0 || (next = Workspace.StepGridZoom(old, ticks > 0 ? 1 : -1)) == old) return;
        var cursor = e.GetPosition(GridScroll);
        var offset = GridScroll.Offset;
        vm.GridZoom = next;
        // The offset must be set only after the extent grows, or the scroll viewer clamps it to
        // the old, smaller extent.
        GridScroll.UpdateLayout();
        double r = next / old;
        // Zoom is about the cursor: a content point at offset+cursor moves to (offset+cursor)·r,
        // so subtracting the cursor keeps it under the pointer. Zooming 1.0→1.25 with offset 100
        // and cursor 200 gives 300·1.25−200 = 175. The offset is clamped at zero at the top-left
        // edge.
        GridScroll.Offset = new Vector(Math.Max(0, (offset.X + cursor.X) * r - cursor.X),
                                       Math.Max(0, (offset.Y + cursor.Y) * r - cursor.Y));
    }

    /// <summary>Scales the controller lane heights with the piano roll's row height, each with its minimum.</summary>
    private void FitLanes()
    {
        double density = PianoRoll.RowHeight / PianoRoll.NormalRowHeight;
        double h = Math.Round(Math.Max(MinLaneHeight, LaneHeight * density));
        BendLane.Height = ModLane.Height = VelocityLane.Height = h;
        PedalLane.Height = Math.Round(Math.Max(MinPedalLaneHeight, PedalLaneHeight * density));
    }

    /// <summary>Keeps the master column at the viewport's right edge when the tracks are wider than the
    /// view; not in stage mode.</summary>
    private void PinMasterColumn()
    {
        // In stage mode the overflow is zero, so the column sits in its layout position.
        double overflow = Classes.Contains("stage")
            ? 0
            : GridScroll.Extent.Width - GridScroll.Offset.X - GridScroll.Viewport.Width;
        if (MasterColumn.RenderTransform is TranslateTransform pin)
            pin.X = -Math.Max(0, overflow) / _gridScale;     // render-only shifts ignore the grid zoom
        // The pin moves the master column, so the frame, which ends at that column's right edge,
        // is placed again afterwards.
        PlaceSelection();
    }

    /// <summary>Places the row veils at the selected scene's row and puts the selection frame around it,
    /// from the grid content's left edge to the master column's right edge. The frame lives on
    /// SelectionLayer, above the cell content and the track labels. Reads the rows' live geometry.</summary>
    private void PlaceSelection()
    {
        if (ViewModel is not { } vm) return;
        int s = vm.Session.SelectedScene;
        // A selected index outside the scene list leaves cell null, which hides the veils and the
        // frame.
        var cell = s >= 0 && s < SceneList.ItemCount ? SceneList.ContainerFromIndex(s) : null;
        double? sel = cell is not null && MasterRowVeil.GetVisualParent() is { } veilParent
            ? cell.TranslatePoint(new Point(), veilParent)?.Y
            : null;
        PlaceRowVeil(MasterRowVeil, sel, cell, new Thickness(-1, 0, -1, 0));
        for (int i = 0; i < TrackList.ItemCount; i++)
            if (TrackList.ContainerFromIndex(i) is ContentPresenter { Child: Border { Child: Panel { Children.Count: >= 1 } p } } && p.Children[0] is Border tile)
                PlaceRowVeil(tile, sel, cell, new Thickness(-1, 0, -5, 0));
        // Each TranslatePoint returns null when the two visuals share no common ancestor, such as
        // before they are attached, so the frame is hidden rather than placed at the origin.
        if (cell is null || sel is null
            || cell.TranslatePoint(new Point(), SelectionLayer) is not { } top
            || GridContent.TranslatePoint(new Point(), SelectionLayer) is not { } left
            || MasterColumn.TranslatePoint(new Point(MasterColumn.Bounds.Width, 0), SelectionLayer) is not { } right)
        {
            SceneFrame.IsVisible = false;
            return;
        }
        Canvas.SetLeft(SceneFrame, left.X);
        Canvas.SetTop(SceneFrame, top.Y);
        SceneFrame.Width = Math.Max(0, right.X - left.X);
        SceneFrame.Height = cell.Bounds.Height;
        SceneFrame.IsVisible = true;
    }

    /// <summary>Places a veil over one row, at the given top and the cell's height. <paramref name="top"/>
    /// of null (no selection yet) hides it.</summary>
    private static void PlaceRowVeil(Border veil, double? top, Control? cell, Thickness sides)
    {
        veil.IsVisible = top is not null;
        // A top without a cell leaves the veil visible with its previous margin and height.
        if (top is null || cell is null) return;
        veil.Margin = new Thickness(sides.Left, top.Value, sides.Right, 0);
        veil.Height = cell.Bounds.Height;
    }

    /// <summary>Stage mode fits the grid to the window: a scale from the window height (1–3x), bounded so
    /// the minimum columns and rows still fit, then column width and row height resources that fill the
    /// viewport at that scale.</summary>
    private void FitStageGrid()
    {
        if (ViewModel is not { StageMode: true, Scenes.Count: > 0, Tracks.Count: > 0 } vm) return;
        var content = GridContent.Bounds.Size;
        var viewport = GridScroll.Bounds.Size;
        // Before the first layout the bounds are zero. Without this check the fit would divide by
        // zero.
        if (content.Width <= 0 || viewport.Width <= 0) return;

        int tracks = vm.Tracks.Count, scenes = vm.Scenes.Count;
        double col = (Resources["StageColumnWidth"] as double?) ?? MinStageColumn;
        double row = (Resources["StageRowHeight"] as double?) ?? MinStageRow;
        // The 4 and 2 here and below are the per-column and per-row extras. They are added with
        // the current resource size and taken off to get the fixed parts, and the fit formulas
        // below use the same values.
        double natural = content.Width - tracks * (col + 4);    // width excluding the columns themselves
        double fixedRows = content.Height - scenes * (row + 2);

        // At a window height of 1440 the base scale is 2. This value is then lowered so that
        // tracks of 104 px and rows at MinLaneHeight still fit the viewport.
        double scale = Math.Clamp(Bounds.Height / 720, 1, 3);
        scale = Math.Min(scale, Math.Min(viewport.Width / (natural + tracks * 104),
                                         viewport.Height / (fixedRows + scenes * MinLaneHeight)));
        double colFit = Math.Clamp((viewport.Width / scale - natural) / tracks - 4, MinStageColumn, MaxStageColumn);
        double rowFit = Math.Clamp((viewport.Height / scale - fixedRows) / scenes - 2, MinStageRow, MaxStageRow);

        // The 0.5 px tolerance stops the resource writes from starting another layout pass that
        // would call this again with the same sizes.
        if (Math.Abs(colFit - col) > 0.5)
            Resources["StageColumnWidth"] = colFit;
        if (Math.Abs(rowFit - row) > 0.5)
            Resources["StageRowHeight"] = rowFit;
    }

    /// <summary>
    /// Floating panels are their own top-levels, so focus is looked up on the top-level that owns
    /// the event source.
    /// </summary>
    private bool TextInputFocused(KeyEventArgs e) =>
        (TopLevel.GetTopLevel(e.Source as Visual) ?? this).FocusManager?.GetFocusedElement() is TextBox;

    // ── Keyboard ───────────────────────────────────────────────

    // Tunnel handler, also on floating panels, which are their own top-levels. F11 on a panel toggles
    // that panel's full screen.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifier presses during a drag reach the drag before any shortcut handling. The key
        // event is still not marked handled, so it goes on through the checks below.
        if (_gridDrag is { } drag)                    // a drag owns the modifier keys
        {
            if (e.Key == Key.Escape)
            {
                CancelGridDrag();
                e.Handled = true;
                return;
            }
            var modifier = ModifierOf(e.Key);
            if (modifier != KeyModifiers.None)
                drag.Update(e.KeyModifiers | modifier);
        }
        // F1, F11 and F12 work without modifiers even while a text box has focus, because the
        // text-focus check comes later.
        bool functionKey = e.Key is Key.F1 or Key.F11 or Key.F12, plain = e.KeyModifiers == KeyModifiers.None;
        if (functionKey && plain && ViewModel is { } preVm)
        {
            if (e.Key == Key.F11 && sender is Window window && window != this)
            {
                TogglePanelFullScreen(window);
                e.Handled = true;
                return;
            }
            IRelayCommand command = e.Key switch
            {
                Key.F1 => preVm.ShortcutsCommand,
                Key.F11 => preVm.ToggleFullScreenCommand,
                _ => preVm.ToggleStageModeCommand,
            };
            command.Execute(null);
            e.Handled = true;
            return;
        }
        if (HandleNoteSelectionKeys(e))
        {
            e.Handled = true;
            return;
        }
        // Everything below is skipped while typing in a text box, and for chords other than none
        // or Shift.
        if (ViewModel is not { } vm || TextInputFocused(e)) return;
        if (e.KeyModifiers != KeyModifiers.None && e.KeyModifiers != KeyModifiers.Shift) return;

        if (vm.LearnMode && _associationTarget is not null)
        {
            if (e.Key == Key.Escape)
                vm.CancelLearn();
            else if (e.Key is Key.Back or Key.Delete)
                vm.RemoveLearnTargetAssociations();
            else
                vm.LearnKey(e.Key.ToString());
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None && vm.Editor.IsMidi
            && EditorPanel.IsEffectivelyVisible && EditorPanel.IsPointerOver)
        {
            // _heldKeys stops auto-repeat from toggling again. The key-up handler removes the
            // entry.
            if (_heldKeys.Add(e.PhysicalKey))
                vm.ToggleEditedLoop();
            e.Handled = true;
            return;
        }
        // A shortcut is held until its key-up, so auto-repeat does not send another press. Key-up
        // sends the release only for keys recorded here.
        if (!_heldShortcuts.Contains(e.Key) && vm.HandleKey(e.Key.ToString(), true))
        {
            _heldShortcuts.Add(e.Key);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            vm.PanicCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Space)
        {
            if (_heldKeys.Add(e.PhysicalKey))
                vm.TogglePlayCommand.Execute(null);        // fires once per press; auto-repeat ignored
            e.Handled = true;
            return;
        }
        if (e.PhysicalKey == PhysicalKey.Z)
        {
            vm.OctaveDownCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.PhysicalKey == PhysicalKey.X)
        {
            vm.OctaveUpCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (PianoKeys.TryGetValue(e.PhysicalKey, out int offset))
        {
            if (_heldKeys.Add(e.PhysicalKey))
            {
                int note = 60 + offset;                    // offsets counted from middle C
                // The note is stored per key, so the key-up ends the same note even if the octave
                // changes while the key is held.
                _heldNotes[e.PhysicalKey] = note;
                vm.PlayComputerNote(note, true);
            }
            e.Handled = true;
        }
    }

    // The modifier flag a Shift or Ctrl key stands for; every other key stands for none.
    private static KeyModifiers ModifierOf(Key key) => key switch
    {
        Key.LeftShift or Key.RightShift => KeyModifiers.Shift,
        Key.LeftCtrl or Key.RightCtrl => KeyModifiers.Control,
        _ => KeyModifiers.None,
    };

    // Ends what the matching key-down started: a held shortcut or a note from the computer keyboard.
    // This is the only path that ends a MIDI note from a held computer key.
    private void OnPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        var modifier = ModifierOf(e.Key);
        if (modifier != KeyModifiers.None)
            _gridDrag?.Update(e.KeyModifiers & ~modifier);
        if (_heldShortcuts.Remove(e.Key))
        {
            ViewModel?.HandleKey(e.Key.ToString(), false);
            e.Handled = true;
            return;
        }
        if (_heldKeys.Remove(e.PhysicalKey) && ViewModel is { } vm
            && _heldNotes.Remove(e.PhysicalKey, out int note))
            vm.PlayComputerNote(note, false);
        // Every key-up is marked handled, including keys with no matching key-down.
        e.Handled = true;
    }

    /// <summary>Releases MIDI notes and shortcuts held from the computer and clears the key guards — every
    /// path where the window loses the keyboard: deactivation, and a shortcut dialog stealing it mid-hold (the
    /// dialog takes focus and no key-up reaches this window).</summary>
    private void ReleaseHeldNotes()
    {
        foreach (int note in _heldNotes.Values)
            ViewModel?.PlayComputerNote(note, false);
        foreach (var key in _heldShortcuts)
            ViewModel?.HandleKey(key.ToString(), false);
        _heldNotes.Clear();
        _heldKeys.Clear();
        _heldShortcuts.Clear();
    }

    /// <summary>Wheel steps the BPM by 1, or by 0.1 with Shift.</summary>
    private void OnTempoWheel(object? sender, PointerWheelEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.1 : 1;
        // Math.Sign makes any wheel delta, smooth or stepped, exactly one step.
        vm.Bpm += Math.Sign(e.Delta.Y + e.Delta.X) * step;
        e.Handled = true;
    }

    /// <summary>A press alone changes nothing — it may start a drag or just focus the box.</summary>
    private void OnTempoPressed(object? sender, PointerPressedEventArgs e)
    {
        // While the box has focus, pointer input goes to text editing, not dragging.
        if (ViewModel is not { } vm || TempoBox.IsFocused) return;
        _tempoDragStart = e.GetPosition(this);
        _tempoDragBpm = vm.Bpm;
    }

    private void OnTempoMoved(object? sender, PointerEventArgs e)
    {
        if (_tempoDragStart is not { } start || ViewModel is not { } vm) return;
        double dy = start.Y - e.GetPosition(this).Y;
        // Movements under 3 px still count as a click. The release handler uses the same 3 px
        // threshold.
        if (Math.Abs(dy) < 3) return;
        double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.02 : 0.25;   // BPM per pixel, finer with Shift
        // The BPM is rounded to whole numbers, or to two decimals with Shift. It is computed from
        // the drag start, not added up per move, so rounding errors do not build up.
        vm.Bpm = Math.Round(_tempoDragBpm + dy * step, e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 2 : 0);
        e.Handled = true;
    }

    private void OnTempoReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_tempoDragStart is { } start && Math.Abs(start.Y - e.GetPosition(this).Y) >= 3)
        {
            e.Handled = true;
            Focus();                                       // release the box without keeping its focus frame
        }
        // The drag state is cleared on every release, so the next move without a press does
        // nothing.
        _tempoDragStart = null;
    }

    /// <summary>The slot cell a pointer event comes from — walks up to the border tagged "slot".</summary>
    private static SlotViewModel? SlotFrom(object? source)
    {
        for (var element = source as StyledElement; element is not null; element = element.Parent)
            if (element.DataContext is SlotViewModel slot && element is Border { Tag: "slot" })
                return slot;
        return null;
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        if (LibraryFileFrom(e.Source) is { } loop)
        {
            vm.LoadIntoSelectedSlot(loop.Path);
            e.Handled = true;
            return;
        }
        // Library loads still work in stage mode. Slot editing does not.
        if (SlotFrom(e.Source) is not { } slot || vm.StageMode) return;
        if (!slot.HasLoop && slot.IsMidiTrack)
        {
            vm.CreateLoop(slot);
            OpenEditor();
        }
        else if (slot.HasLoop && InGrip(e.Source, "body") && !vm.LearnMode)
        {
            if (!slot.IsSelected) slot.SelectCommand.Execute(null);
            OpenEditor();
        }
        e.Handled = true;
    }

    /// <summary>The track header a pointer event comes from.</summary>
    private static TrackViewModel? TrackFrom(object? source)
    {
        for (var element = source as StyledElement; element is not null; element = element.Parent)
            if (element.DataContext is TrackViewModel track)
                return track;
        return null;
    }

    /// <summary>The library row a pointer event comes from — folders carry no loop payload.</summary>
    private static LibraryNode? LibraryFileFrom(object? source)
    {
        for (var element = source as StyledElement; element is not null; element = element.Parent)
            if (element.DataContext is LibraryNode { IsFolder: false } node)
                return node;
        return null;
    }

    /// <summary>The scene behind an event from anywhere in the grid — a slot (through its scene index) or a bare scene cell.</summary>
    private SceneViewModel? SceneFrom(object? source)
    {
        if (SlotFrom(source) is { } slot)
            return ViewModel?.Scenes.ElementAtOrDefault(slot.Scene);
        for (var element = source as StyledElement; element is not null; element = element.Parent)
            if (element.DataContext is SceneViewModel scene)
                return scene;
        return null;
    }

    /// <summary>Whether an event's source sits inside a control tagged with the given grip name, such as a slot's "body".</summary>
    private static bool InGrip(object? source, string grip)
    {
        for (var element = source as StyledElement; element is not null; element = element.Parent)
            if (element is Control { Tag: string tag } && tag == grip)
                return true;
        return false;
    }

    // Learn mode intercepts clicks on any control that carries [assoc], before other handling.
    private void OnAssociationPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is not { LearnMode: true } vm) return;
        for (var element = e.Source as StyledElement; element is not null; element = element.Parent)
            if (element is Control control && Assoc.GetAction(control) is not null)
            {
                // The first [assoc] ancestor wins. If its action does not parse, the click goes
                // through unhandled.
                if (TargetOf(control) is not { } target) return;
                vm.StartLearn(target);
                MarkAssociationTarget(control);
                e.Handled = true;
                return;
            }
    }

    /// <summary>The LearnTarget of a [assoc]-marked control — its data context gives the track and scene.</summary>
    private static LearnTarget? TargetOf(Control control)
    {
        if (!Enum.TryParse(Assoc.GetAction(control), out BindingAction action)) return null;
        var (track, scene) = control.DataContext switch
        {
            SlotViewModel slot => (slot.Track.Index, slot.Scene),
            SceneViewModel sceneVm => (-1, sceneVm.Index),
            TrackViewModel trackVm => (trackVm.Index, -1),
            _ => (-1, -1),
        };
        return new LearnTarget(action, track, scene);
    }

    private void UpdateAssociationLabels()
    {
        UpdateAssociationLabels(false);
    }

    private void UpdateAssociationLabels(bool rebuild)
    {
        // One more pass runs after learn mode ends, and it removes the labels shown while it was
        // on.
        if (ViewModel is not { } vm || (!vm.LearnMode && !_associationLabelsShown)) return;
        _associationLabelsShown = vm.LearnMode;
        // ToList takes a snapshot before any adorner is changed.
        foreach (var control in AssociationRoots.SelectMany(root => root.GetVisualDescendants())
            .OfType<Control>().Where(c => Assoc.GetAction(c) is not null).ToList())
        {
            string? label = vm.LearnMode && TargetOf(control) is { } target
                ? vm.Session.AssociationLabel(target)
                : null;
            if (rebuild)
                AdornerLayer.SetAdorner(control, null);
            // The label text is kept in the adorner's Tag, so a label that has not changed keeps
            // its existing adorner.
            if (!rebuild && AdornerLayer.GetAdorner(control)?.Tag as string == label) continue;
            AdornerLayer.SetAdorner(control, label is null ? null : AssociationLabel(label));
        }
    }

    private static Border AssociationLabel(string text)
    {
        return new Border
        {
            Tag = text,
            Background = AssociationLabelBack,
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(2, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock { Text = text, FontSize = 9, LineHeight = 10, Foreground = Brushes.Black },
        };
    }

    private void MarkAssociationTarget(Control? control)
    {
        // Only one control carries the target class at a time. Passing null clears it.
        _associationTarget?.Classes.Set("assocTarget", false);
        _associationTarget = control;
        control?.Classes.Set("assocTarget", true);
    }
}
