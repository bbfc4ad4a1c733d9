using System.Text.Json.Serialization;

namespace BoucleEnScene.Core.Model;

/// <summary>Where the panels and windows of the application lie, saved with the project so the next start resumes where it was left.</summary>
public sealed class Workspace
{
    public const double MinGridZoom = 0.5, MaxGridZoom = 2;

    /// <summary>The steps of the grid zoom: 50 %, 60 %, 70 %, 80 %, 90 %, 100 %, 110 %, 125 %, 150 %, 175 % and 200 %.</summary>
    public static readonly double[] GridZoomSteps = [.5, .6, .7, .8, .9, 1, 1.1, 1.25, 1.5, 1.75, 2];

    /// <summary>The editor panel.</summary>
    private PanelPlace _editor = new();

    /// <summary>The browser column.</summary>
    private PanelPlace _browser = new();

    /// <summary>The zoom of the grid.</summary>
    private double _gridZoom = 1;

    /// <summary>Where the editor panel stands — docked, or in a window of its own.</summary>
    public PanelPlace Editor { get => _editor; set => _editor = value ?? new(); }

    /// <summary>Where the browser column stands — docked, or in a window of its own.</summary>
    public PanelPlace Browser { get => _browser; set => _browser = value ?? new(); }

    /// <summary>The zoom of the grid, clamped to its range.</summary>
    public double GridZoom
    {
        get => _gridZoom;
        set => _gridZoom = ClampGridZoom(value);
    }

    /// <summary>A zoom within the range of the grid; 1 when the value is not finite.</summary>
    public static double ClampGridZoom(double zoom) => double.IsFinite(zoom) ? Math.Clamp(zoom, MinGridZoom, MaxGridZoom) : 1;

    /// <summary>The zoom step the given number of steps away from the one nearest to the given zoom.</summary>
    public static double StepGridZoom(double zoom, int steps)
    {
        // On a tie the lower step wins, because only a strictly smaller distance replaces the
        // nearest one; 1.375 therefore maps to 1.25.
        var nearest = 0;
        for (var i = 1; i < GridZoomSteps.Length; i++)
        {
            if (Math.Abs(GridZoomSteps[i] - zoom) < Math.Abs(GridZoomSteps[nearest] - zoom))
            {
                nearest = i;
            }
        }

        // The result is clamped to the ends of the table, so StepGridZoom(1, 20) gives 2 and
        // StepGridZoom(1, -20) gives 0.5.
        return GridZoomSteps[Math.Clamp(nearest + steps, 0, GridZoomSteps.Length - 1)];
    }

    /// <summary>
    /// The panels are copied deeply, so changing the copy's panels or windows leaves this workspace
    /// unchanged.
    /// </summary>
    public Workspace Copy() => new()
    {
        Editor = Editor.Copy(),
        Browser = Browser.Copy(),
        GridZoom = GridZoom
    };
}

/// <summary>Where a panel stands — docked, or in a window of its own.</summary>
public sealed class PanelPlace
{
    public const double MinSize = 120, MaxSize = 20000;

    private double? _dockedSize;

    /// <summary>Is the panel open?</summary>
    public bool Shown { get; set; } = true;

    /// <summary>Is the panel in a window of its own?</summary>
    public bool Detached { get; set; }

    /// <summary>The size of the docked panel; `null` when unknown or not finite, otherwise clamped to its range.</summary>
    public double? DockedSize
    {
        get => _dockedSize;
        // A non-finite size becomes null, meaning unknown, rather than a clamp bound; 50 becomes
        // 120.
        set => _dockedSize = value is { } size && double.IsFinite(size) ? Math.Clamp(size, MinSize, MaxSize) : null;
    }

    /// <summary>The window's place, when the panel is detached.</summary>
    public WindowPlace? Window { get; set; }

    public PanelPlace Copy() => new() { Shown = Shown, Detached = Detached, DockedSize = DockedSize, Window = Window?.Copy() };
}

/// <summary>A window's place: where it stands, its size, and whether it was maximized.</summary>
public sealed class WindowPlace
{
    private double _width = 800, _height = 500;

    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// A non-finite width falls back to the default 800 instead of a clamp bound.
    /// </summary>
    public double Width { get => _width; set => _width = double.IsFinite(value) ? Math.Clamp(value, PanelPlace.MinSize, PanelPlace.MaxSize) : 800; }
    public double Height { get => _height; set => _height = double.IsFinite(value) ? Math.Clamp(value, PanelPlace.MinSize, PanelPlace.MaxSize) : 500; }
    public bool Maximized { get; set; }

    /// <summary>
    /// A shallow clone is enough here because every field is a value type.
    /// </summary>
    public WindowPlace Copy() => (WindowPlace)MemberwiseClone();
}
