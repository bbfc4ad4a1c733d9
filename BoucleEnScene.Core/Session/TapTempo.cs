using System.Diagnostics;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Fournit un tempo intuitif en calculant la moyenne des intervalles récents.
/// L'horodatage est fourni de façon explicite pour garder la logique déterministe dans les tests.
/// </summary>
public sealed class TapTempo
{
    private const int MaxTaps = 8;

    // Un délai d'inactivité trop bas interdit des tempos raisonnablement lents. Deux secondes
    // permettent d'interrompre volontairement une séquence sans couper un premier temps long.
    private static readonly long ResetAfter = Stopwatch.Frequency * 2;

    private readonly List<long> _taps = new();

    public double? Tap(long? timestamp = null)
    {
        var now = timestamp ?? Stopwatch.GetTimestamp();
        // A gap longer than two seconds since the last tap starts a new sequence, so an old tap
        // never slows the new tempo.
        if (_taps.Count > 0 && now - _taps[^1] > ResetAfter) _taps.Clear();
        _taps.Add(now);
        // Only the last eight taps are kept, so the tempo follows changes instead of averaging the
        // whole session.
        if (_taps.Count > MaxTaps) _taps.RemoveAt(0);
        // Three taps give two intervals, the fewest averaged before a tempo is returned.
        if (_taps.Count < 3) return null;
        // Span between the first and last tap divided by the interval count; taps half a second
        // apart give 0.5 s, i.e. 120 BPM.
        var seconds = (_taps[^1] - _taps[0]) / (double)Stopwatch.Frequency / (_taps.Count - 1);
        // Equal or decreasing timestamps give no tempo rather than infinity or a negative value.
        return seconds <= 0 ? null : 60 / seconds;
    }
}
