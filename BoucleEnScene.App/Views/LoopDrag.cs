using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BoucleEnScene.App.ViewModels;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.Views;

/// <summary>
/// Glisser d'une boucle sur la grille. Sur la case d'origine un trou et,
/// quand la cible est occupée, son contenu qui viendra y prendre place :
/// on voit l'opération avant de lâcher.
/// </summary>
internal sealed class LoopDrag : IGridDrag
{
    private static readonly Cursor Moving = new(StandardCursorType.SizeAll);
    private static readonly Cursor Forbidden = new(StandardCursorType.No);
    private static readonly IBrush RefusedFrame = new SolidColorBrush(Color.Parse("#FF5A5A"));
    private static readonly IBrush CloneFrame = new SolidColorBrush(Color.Parse("#5AB4FF"));

    /// <summary>
    /// Both holes are empty-slot replicas laid over the grid: one marks the emptied origin, the
    /// other the target whose content is shown moving back.
    /// </summary>
    private readonly Border _originHole = Hole();
    private readonly Border _targetHole = Hole();
    private readonly Border _frame = new() { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3) };

    private readonly MainWindowViewModel _window;
    private readonly Visual _grid;
    private readonly Canvas _layer;
    /// <summary>
    /// Grid-to-layer scale, applied to everything placed on the layer so replicas match the slots
    /// on screen.
    /// </summary>
    private readonly double _zoom;
    private readonly IDataTemplate _template;
    private readonly (Rect Rect, SlotViewModel Slot)[] _spots;
    private readonly SlotViewModel _origin;
    private readonly Rect _originRect;
    private readonly Loop _loop;
    // Le point saisi dans le clip, mesuré depuis son coin supérieur gauche.
    private readonly Point _grab;
    private readonly Control _held;
    private Control? _displaced;
    private SlotViewModel? _target;
    private Rect _targetRect;
    private bool _copy;
    private bool _clone;

    public LoopDrag(
        MainWindowViewModel window, Visual grid, Canvas layer, Border[] slots,
        SlotViewModel origin, Loop loop, Point press)
    {
        _window = window;
        _grid = grid;
        _layer = layer;
        _origin = origin;
        _loop = loop;
        _zoom = LayerPlace.Zoom(grid, layer);

        var sourceSlot = slots.First(slot => ReferenceEquals(slot.DataContext, origin));
        _template = sourceSlot.FindAncestorOfType<ItemsControl>()!.ItemTemplate!;
        _spots = LayerPlace.Spots(slots, grid);
        _originRect = _spots.First(spot => ReferenceEquals(spot.Slot, origin)).Rect;
        // Press point turned into grid coordinates, then made relative to the origin cell's
        // top-left corner.
        _grab = layer.TranslatePoint(press, grid).GetValueOrDefault() - _originRect.TopLeft;

        // The held replica is sized to the origin cell before scaling, so it matches the cell it
        // left.
        _held = Replica(origin);
        _held.Width = _originRect.Width;
        _held.Height = _originRect.Height;
        LayerPlace.Scale(_held, _zoom);

        _layer.Children.AddRange(new Control[] { _originHole, _targetHole, _frame, _held });
    }

    public void Update(Point pointer, KeyModifiers modifiers)
    {
        var spot = LayerPlace.SpotAt(_spots, _layer, _grid, pointer);
        var target = spot?.Slot;
        // A new target: the replica of what it holds (none on an empty or the origin cell) is
        // rebuilt, under the held clip.
        if (!ReferenceEquals(target, _target))
        {
            _target = target;
            _targetRect = spot?.Rect ?? default;
            if (_displaced is not null) _layer.Children.Remove(_displaced);
            _displaced = target is { HasLoop: true } && !ReferenceEquals(target, _origin) ? Replica(target) : null;
            if (_displaced is not null) _layer.Children.Insert(_layer.Children.IndexOf(_held), _displaced);
        }
        // The held clip follows the pointer, grabbed at the same point as at the press.
        if (_layer.TranslatePoint(pointer, _grid) is { } point)
            Place(_held, new Rect(point - _grab, _originRect.Size), visible: true);
        Update(modifiers);
    }

    public void Update(KeyModifiers modifiers)
    {
        // Control copies; Control plus Shift clones. Shift alone does nothing.
        _copy = modifiers.HasFlag(KeyModifiers.Control);
        _clone = _copy && modifiers.HasFlag(KeyModifiers.Shift);
        // Refusal is asked of the session for the current target and mode, so the preview matches
        // what a drop would do.
        var refused = _target is not null && _window.Session.MoveLoopRefusal(_loop, _target.Track.Model, _target.Scene, _copy, _clone) is not null;
        // Le contenu de la cible est déplacé ; en copie la cible reste ce qu'elle
        // était et l'origine n'est pas occupée.
        var displace = _displaced is not null && !_copy && !refused;

        // A copy leaves the origin filled, so the hole is only shown for a move.
        Place(_originHole, _originRect, visible: !_copy);
        if (_displaced is not null) Place(_displaced, _originRect, displace);
        Place(_targetHole, _targetRect, displace);
        Place(_frame, _targetRect, visible: _target is not null);
        // Red takes precedence over blue: a refused clone shows red.
        _frame.BorderBrush = refused ? RefusedFrame : _clone ? CloneFrame : Brushes.White;
        // Un refus laisse voir la partition qu'on allait écraser.
        _held.Opacity = refused ? 0.5 : 0.9;
        var cursor = refused ? Forbidden : Moving;
        // The cursor is only assigned when it changes, avoiding a reset on every pointer event.
        if (!ReferenceEquals(_layer.Cursor, cursor)) _layer.Cursor = cursor;
    }

    public void Drop(MainWindowViewModel window)
    {
        var target = _target;
        // Refusal is checked again at drop time with the final modifiers instead of trusting the
        // last preview.
        var refused = target is not null && window.Session.MoveLoopRefusal(_loop, target.Track.Model, target.Scene, _copy, _clone) is not null;
        if (target is null || refused)
        {
            // Loin de la grille ou sur un refus : le clip revient là où il est parti.
            Cancel();
        }
        else
        {
            // Le clip se pose sur la cible ; la couche n'est vidée qu'ensuite.
            Place(_held, _targetRect, visible: true);
            _held.Opacity = 1;
            _frame.IsVisible = false;
            // The layer is cleared at background priority, after the move below has run and the
            // grid has redrawn, so the clip does not flicker back to its origin.
            Dispatcher.UIThread.Post(Cancel, DispatcherPriority.Background);
        }

        // MoveLoop is still called for a refused target; only a drop away from the grid skips it.
        if (target is not null) window.MoveLoop(_loop, target, _copy, _clone);
    }

    public void Cancel()
    {
        // Removes every overlay at once; the layer holds nothing else during a drag.
        _layer.Children.Clear();
        _layer.Cursor = null;
    }

    private void Place(Control control, Rect rect, bool visible) => LayerPlace.Put(_grid, _layer, control, rect, visible, _zoom);

    /// <summary>
    /// Une copie de la case, construite avec le gabarit de la grille, sans sa marge.
    /// </summary>
    private Control Replica(SlotViewModel slot)
    {
        // Built from the grid's own item template so the held clip looks exactly like the cell.
        var control = _template.Build(slot)!;
        control.DataContext = slot;
        // The cell margin is dropped so the replica fills the measured cell rectangle.
        control.Margin = default;
        return control;
    }

    private static Border Hole() => new()
    {
        Background = Palette.EmptySlot,
        Classes = { "slot" },
    };
}
