using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Engine;

/// <summary>
/// The running bar of the transport: where it began, its number and the signature it counts with. Bars follow
/// one another on the ticks the engine processes; the bar after the running one takes <see cref="Next"/>, which
/// the engine sets before every tick. A count-in or a scene's signature restarts a bar where it falls.
/// </summary>
internal sealed class BarClock
{
    /// <summary>The signature the next bar will count with.</summary>
    public TimeSignature Next { get; set; } = TimeSignature.Common;

    /// <summary>The signature of the running bar.</summary>
    public TimeSignature Signature { get; private set; } = TimeSignature.Common;

    /// <summary>The tick on which the running bar began.</summary>
    public long BarStart { get; private set; }

    /// <summary>The number of the running bar, counted from the last reset's grid.</summary>
    public long BarIndex { get; private set; }

    /// <summary>Places the clock on the grid at <paramref name="tick"/>: tick 0 is the downbeat of bar 0 and the
    /// bars up to <paramref name="tick"/> count with <see cref="Next"/>.</summary>
    public void Reset(long tick)
    {
        Signature = Next;
        BarIndex = Math.DivRem(tick, Signature.TicksPerBar, out long offset);
        if (offset < 0) BarIndex--;
        BarStart = BarIndex * Signature.TicksPerBar;
    }

    /// <summary>Called on every processed tick: a tick that reaches the end of the running bar begins the
    /// next one, with <see cref="Next"/>.</summary>
    public void Advance(long tick)
    {
        while (tick >= BarStart + Signature.TicksPerBar)
        {
            BarStart += Signature.TicksPerBar;
            BarIndex++;
            Signature = Next;
        }
    }

    /// <summary>A bar of <paramref name="signature"/> begins at <paramref name="tick"/>. On the running bar's own
    /// start only the signature changes, since that bar has just begun.</summary>
    public void RestartBar(long tick, TimeSignature signature)
    {
        if (tick != BarStart)
        {
            BarStart = tick;
            BarIndex++;
        }
        Signature = signature;
    }

    /// <summary>Whether a launch quantized to <paramref name="quantization"/> takes effect on
    /// <paramref name="tick"/>, once <see cref="Advance"/> has seen that tick.</summary>
    public bool IsBoundary(LaunchQuantization quantization, long tick) => quantization switch
    {
        LaunchQuantization.None => true,
        // Beats are counted from the bar's own start.
        LaunchQuantization.Beat => tick >= BarStart && (tick - BarStart) % Signature.TicksPerBeat == 0,
        _ => tick == BarStart && BarIndex % BarsOf(quantization) == 0,
    };

    /// <summary>The first tick after <paramref name="tick"/> on which a launch quantized to
    /// <paramref name="quantization"/> takes effect.</summary>
    public long NextBoundary(LaunchQuantization quantization, long tick)
    {
        if (quantization == LaunchQuantization.None) return tick + 1;
        long start = BarStart;
        long index = BarIndex;
        TimeSignature signature = Signature;
        if (quantization == LaunchQuantization.Beat)
        {
            // A bar is a whole number of beats, so the next beat is at the latest the next bar's start.
            if (tick < start) return start;
            int beat = signature.TicksPerBeat;
            return start + ((tick - start) / beat + 1) * beat;
        }
        // The bars after the running one count with Next.
        int bars = BarsOf(quantization);
        while (start <= tick || index % bars != 0)
        {
            start += signature.TicksPerBar;
            index++;
            signature = Next;
        }
        return start;
    }

    private static int BarsOf(LaunchQuantization quantization) => quantization switch
    {
        LaunchQuantization.TwoBars => 2,
        LaunchQuantization.FourBars => 4,
        _ => 1,
    };
}
