using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Views;

/// <summary>
/// Glisser d'un fichier depuis l'explorateur sur une case de la grille :
/// un cadre sur la case visée, rouge quand la piste refuse le fichier.
/// </summary>
internal sealed class FileDrag : IGridDrag
{
    private static readonly Cursor Copying = new(StandardCursorType.DragCopy);
    private static readonly Cursor Forbidden = new(StandardCursorType.No);
    private static readonly IBrush RefusedFrame = new SolidColorBrush(Color.Parse("#FF5A5A"));

    private readonly Visual _grid;
    private readonly Canvas _layer;
    private readonly double _zoom;
    private readonly (Rect Rect, SlotViewModel Slot)[] _spots;
    private readonly string _path;
    private readonly bool _midi;
    private readonly Border _frame = new() { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3), IsVisible = false };
    private readonly Border _name;
    private (Rect Rect, SlotViewModel Slot)? _target;

    public FileDrag(Visual grid, Canvas layer, Border[] slots, string path)
    {
        _grid = grid;
        _layer = layer;
        _path = path;
        // The .mid and .midi extensions, case-insensitive, count as MIDI; every other file is
        // treated as audio.
        _midi = Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi";
        _zoom = LayerPlace.Zoom(grid, layer);
        _spots = LayerPlace.Spots(slots, grid);
        // Le nom du fichier suit le pointeur, à côté du curseur.
        _name = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E62A2E36")),
            BorderBrush = new SolidColorBrush(Color.Parse("#5A6270")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2),
            IsVisible = false,
            Child = new TextBlock { Text = Path.GetFileName(path), FontSize = 11, Foreground = Brushes.White },
        };
        // The frame stays hidden until the pointer is over a slot.
        layer.Children.AddRange(new Control[] { _frame, _name });
    }

    public void Update(Point pointer, KeyModifiers modifiers)
    {
        // The file name is hidden when the pointer leaves the layer bounds, though it keeps
        // following.
        _name.IsVisible = new Rect(_layer.Bounds.Size).Contains(pointer);
        // Offset from the pointer so the label sits beside the cursor instead of under it.
        Canvas.SetLeft(_name, pointer.X + 14);
        Canvas.SetTop(_name, pointer.Y + 12);

        _target = LayerPlace.SpotAt(_spots, _layer, _grid, pointer);
        // Une piste audio ne prend pas de MIDI (ni l'inverse) : le cadre le dit.
        var refused = _target is { Slot: { } slot } && slot.Track.IsMidi != _midi;
        _frame.BorderBrush = refused ? RefusedFrame : Brushes.White;
        // With no slot under the pointer, the frame gets an empty rect and is hidden.
        LayerPlace.Put(_grid, _layer, _frame, _target?.Rect ?? default, visible: _target is not null, _zoom);

        var cursor = refused ? Forbidden : Copying;
        if (!ReferenceEquals(_layer.Cursor, cursor)) _layer.Cursor = cursor;
    }

    /// <summary>
    /// Modifier keys change nothing for a file drop; only the pointer overload does work.
    /// </summary>
    public void Update(KeyModifiers modifiers) { }

    public void Drop(MainWindowViewModel window)
    {
        // The slot is read before Cancel, which only clears the layer and cursor.
        var slot = _target?.Slot;
        Cancel();
        // A refused drop on a wrong-kind track is still passed on.
        if (slot is not null) window.ImportAudioFile(slot, _path);
    }

    public void Cancel()
    {
        _layer.Children.Clear();
        _layer.Cursor = null;
    }
}
