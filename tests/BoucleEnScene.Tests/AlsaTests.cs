using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using BoucleEnScene.Midi.Alsa;
using Xunit;

namespace BoucleEnScene.Tests;

/// <summary>
/// Runs against the sequencer stand-in (stubs/alsa, loaded through LD_LIBRARY_PATH), whose
/// device plays a FIFO and writes what it receives to a file.
/// </summary>
public class AlsaTests
{
    // The stand-in reads the process environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public void PortManager_ReadsAndWritesTheDevicePortsThroughAlsaSeqBackend()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var fifo = Path.Combine(dir, "in.fifo");
        var file = Path.Combine(dir, "out.mid");
        setenv("ALSA_STUB_IN_FIFO", fifo, 1);
        setenv("ALSA_STUB_OUT_FILE", file, 1);

        using (var ports = new MidiPortManager(new AlsaSeqBackend("Tests")))
        {
            Assert.Contains(ports.InputPorts(), p => p.Name == "Stand-in Keys");
            Assert.Contains(ports.OutputPorts(), p => p.Name == "Stand-in Synth");

            var received = new BlockingCollection<(string Port, MidiMessage Message)>();
            ports.MessageReceived += (port, message, _) => received.Add((port, message));
            ports.SetInputs(["Stand-in Keys"]);
            // Two notes with one status: each must come back with its own status byte.
            File.WriteAllBytes(fifo, [0x90, 60, 100, 0x90, 60, 0]);
            Assert.True(received.TryTake(out var on, 5000));
            Assert.True(received.TryTake(out var off, 5000));
            Assert.Equal(("Stand-in Keys", MidiMessage.NoteOn(0, 60, 100)), on);
            Assert.True(off.Message.IsNoteOff);
            ports.SetInputs([]);

            var output = ports.GetOutput("Stand-in Synth")!;
            output.Send(MidiMessage.NoteOn(1, 64, 90));
            output.Send(MidiMessage.NoteOff(1, 64));
        }
        Assert.Equal(new byte[] { 0x91, 64, 90, 0x81, 64, 0 }, File.ReadAllBytes(file));
    }

    [Fact]
    public void AlsaSeqBackend_ReportsAPortThatExits()
    {
        using var backend = new AlsaSeqBackend("Tests");
        var gone = new BlockingCollection<Func<MidiPortInfo, bool>>();
        backend.PortsChanged += gone.Add;

        // Another client's output port is a source this backend lists, until that client closes it.
        MidiPortInfo port;
        using (var other = new AlsaSeqBackend("Other"))
        using (other.OpenOutput(Assert.Single(other.GetOutputPorts(), p => p.Name == "Stand-in Synth")))
            port = Assert.Single(backend.GetInputPorts(), p => p.Name == "Stand-in Synth");

        Assert.True(gone.TryTake(out var exited, 5000));
        Assert.True(exited(port));
        Assert.False(exited(backend.GetOutputPorts()[0]));
    }
}
