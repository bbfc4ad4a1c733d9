using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BoucleEnScene.App.ViewModels;

namespace BoucleEnScene.App.Views;

/// <summary>Where things sit, zoomed or not.</summary>
internal static class LayerPlace
{
    /// <summary>How much the ZoomBox scales its content, measured rather than stored: containers can
    /// put another transform between them, and <c>RenderTransform</c> is overwritten later rather
    /// than inverted. Everything positions itself in that space — dots, reorder ghosts, keyboard arrows.</summary>
    public static double Zoom(Visual grid, Visual layer) =>
        grid.TransformToVisual(layer)?.M11 is > 0 and var scale ? scale : 1;

    /// <summary>Where each slot sits, in the one space slots and reorder ghosts both live in.</summary>
    public static (Rect, SlotViewModel)[] Spots(Border[] slots, Visual grid) => slots
        .Select(slot => (new Rect(slot.TranslatePoint(default, grid).GetValueOrDefault(), slot.Bounds.Size), (SlotViewModel)slot.DataContext!))
        .ToArray();

    /// <summary>The slot under the pointer, found with a small margin around each cell.</summary>
    public static (Rect Rect, SlotViewModel Slot)? SpotAt((Rect, SlotViewModel)[] spots, Canvas layer, Visual grid, Point pointer)
    {
        var canvas = new Rect(layer.Bounds.Size);
        // A pointer outside the layer's own bounds never matches a slot, even if it maps onto the
        // grid.
        if (!canvas.Contains(pointer) || layer.TranslatePoint(pointer, grid) is not { } point) return null;
        foreach (var spot in spots)
        {
            var (box, _) = spot;
            // Cells are widened by 4 on the sides and 1 on top and bottom, so the first match wins
            // where neighbours' margins overlap.
            if (box.Inflate(new Thickness(4, 1)).Contains(point)) return spot;      // About people's clicks, not cell edges.
        }
        return null;
    }

    /// <summary>Lay a control over a rectangle of the grid, shown only when visible.</summary>
    public static void Put(Visual grid, Canvas layer, Control control, Rect rect, bool visible, double zoom)
    {
        control.IsVisible = visible;
        if (!visible || grid.TranslatePoint(rect.TopLeft, layer) is not { } point) return;
        Canvas.SetLeft(control, point.X);
        Canvas.SetTop(control, point.Y);
        control.Width = rect.Width;                         // The size the grid laid out.
        control.Height = rect.Height;
        Scale(control, zoom);
    }

    public static void Scale(Control control, double zoom)
    {
        control.RenderTransformOrigin = RelativePoint.TopLeft;
        // Near-1 zoom clears the transform instead of keeping an identity scale.
        control.RenderTransform = Math.Abs(zoom - 1) < 0.001 ? null : new ScaleTransform(zoom, zoom);
    }
}

/// <summary>A row of lines passing each other; everything stays in its own bed while one rises along the way.</summary>
internal sealed class LineDrag : IGridDrag
{
    private readonly Visual _grid;
    private readonly Canvas _layer;
    private readonly Control[][] _lines;
    private readonly TranslateTransform[] _shifts;          // A transform per line, so a press costs nothing.
    private readonly bool _horizontal;
    private readonly int _from;
    private readonly double _pitch;
    private readonly double _grab;
    private readonly Action<MainWindowViewModel, int> _moveTo;
    private int _to;

    public LineDrag(Visual grid, Canvas layer, Control[][] lines, int from, bool horizontal, Point press, Action<MainWindowViewModel, int> moveTo)
    {
        _grid = grid;
        _layer = layer;
        _lines = lines;
        _horizontal = horizontal;
        _from = _to = from;
        _moveTo = moveTo;
        // The pitch is the distance between the first two lines, so lines are assumed evenly
        // spaced; a single line gets a pitch of 1 so the divisions in Update stay defined.
        _pitch = lines.Length > 1 ? Along(lines[1][0].TranslatePoint(default, grid)) - Along(lines[0][0].TranslatePoint(default, grid)) : 1;
        // The grab point is kept in grid space, so the offsets in Update are measured from where
        // the press landed rather than from the line's edge.
        _grab = Along(layer.TranslatePoint(press, grid));
        _shifts = lines.Select(_ => new TranslateTransform()).ToArray();
        for (var line = 0; line < lines.Length; line++) foreach (var shown in lines[line]) shown.RenderTransform = _shifts[line];
        Lift(1);                                            // Riding above whatever it turns out to share those beds with.
        layer.Cursor = new Cursor(horizontal ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth);
    }

    /// <summary>Everything in between slides a pitch over in its own bed, and the moving one lifts along.</summary>
    public void Update(Point pointer, KeyModifiers modifiers)
    {
        if (_layer.TranslatePoint(pointer, _grid) is not { } point) return;
        // The clamp keeps the dragged line between the first and last slot; with five lines, a
        // pitch of 40 and _from 1, moved stays within -40 to 120.
        var moved = Math.Clamp(Along(point) - _grab, -_from * _pitch, (_lines.Length - 1 - _from) * _pitch);
        // Rounding swaps at half a pitch: with a pitch of 40, a move of 61 gives 2 slots over, a
        // move of 59 gives 1.
        _to = _from + (int)Math.Round(moved / _pitch);      // Past the ends of the row, it stops there.
        Show(moved);
    }

    /// <summary>Modifier keys change nothing while a line is dragged.</summary>
    public void Update(KeyModifiers modifiers)
    {
    }

    /// <summary>Shift the dragged line by the distance moved and the lines it passed by one pitch back.</summary>
    private void Show(double moved)
    {
        for (var line = 0; line < _lines.Length; line++)
        {
            // Lines between the old and new slot step one pitch toward the vacated slot; the rest
            // stay put.
            var offset = line == _from ? moved : line > _from && line <= _to ? -_pitch : line < _from && line >= _to ? _pitch : 0;
            if (_horizontal) _shifts[line].X = offset;
            else _shifts[line].Y = offset;
        }
    }

    /// <summary>Apply the move first, and clear the shifts afterwards once the grid has caught up.</summary>
    public void Drop(MainWindowViewModel window)
    {
        // A drop on the starting slot only undoes the shifts; _moveTo is not called.
        if (_to == _from) { Cancel(); return; }
        Show(_pitch * (_to - _from));                       // Snap the ghost onto the line it's taking over.
        _layer.Cursor = null;
        // The new order is applied while the shifts still hold the snapped picture, so nothing
        // jumps back before the grid lays out again.
        _moveTo(window, _to);
        // Clearing waits for a Background-priority pass so the rearranged grid is laid out before
        // the shifts come off.
        Dispatcher.UIThread.Post(Cancel, DispatcherPriority.Background);
    }

    public void Cancel()
    {
        Lift(0);
        foreach (var line in _lines) foreach (var shown in line) shown.RenderTransform = null;
        _layer.Cursor = null;
    }

    /// <summary>The coordinate along the row's direction; no point counts as zero.</summary>
    private double Along(Point? point) => point is not { } at ? 0 : _horizontal ? at.X : at.Y;

    private void Lift(int zIndex)
    {
        // The z-index goes on each control's visual parent, since that is what sits among its
        // siblings.
        foreach (var shown in _lines[_from])
            if (shown.GetVisualParent() is { } parent) parent.ZIndex = zIndex;
    }
}
