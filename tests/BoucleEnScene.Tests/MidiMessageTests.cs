/*
 * Checks that MidiMessage.TryParse refuses a first byte with no status bit or a message missing a
 * data byte, and reads velocity zero as note-off.
 */
using BoucleEnScene.Midi;
using Xunit;

namespace BoucleEnScene.Tests;

public class MidiMessageTests
{
    [Fact]
    public void TryParse_RejectsRunningStatusAndShortMessages()
    {
        Assert.False(MidiMessage.TryParse(new byte[] { 0x3C, 0x64 }, out _));
        Assert.False(MidiMessage.TryParse(new byte[] { 0x90, 0x3C }, out _));
        Assert.True(MidiMessage.TryParse(new byte[] { 0x90, 0x3C, 0x00 }, out var off));
        Assert.True(off.IsNoteOff);
        Assert.False(off.IsNoteOn);
    }
}
