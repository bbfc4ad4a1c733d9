/*
 * Checks that stretching a two-second 440 Hz stereo sine from 120 to 90 BPM makes it 120 / 90 =
 * 4/3 as long, within one frame, while its pitch, counted from upward zero crossings of the left
 * channel, stays within 2 Hz of 440.
 */
using BoucleEnScene.Core.Audio;
using Xunit;

namespace BoucleEnScene.Tests;

public class WarpTests
{
    [Fact]
    public void Stretch_From120To90Bpm_LengthensByFourThirdsAndKeepsThePitch()
    {
        const int rate = 44100, frames = 2 * rate;
        var samples = new float[frames * 2];
        for (int i = 0; i < frames; i++)
            samples[2 * i] = samples[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / rate);

        var stretched = WarpService.Stretch(new AudioLoopData(samples, rate), 120, 90);

        int length = stretched.Samples.Length / 2;
        Assert.InRange(length, frames * 4 / 3 - 1, frames * 4 / 3 + 1);
        // Upward zero crossings of the left channel count the periods.
        int periods = 0;
        for (int i = 1; i < length; i++)
            if (stretched.Samples[2 * i - 2] < 0 && stretched.Samples[2 * i] >= 0) periods++;
        Assert.InRange(periods * (double)rate / length, 438, 442);
        Assert.Equal(90, stretched.Bpm);
    }
}
