using BoucleEnScene.Midi.Alsa;
using BoucleEnScene.Midi.DryWet;

namespace BoucleEnScene.Midi;

public static class MidiBackendFactory
{
    /// <summary>
    /// Picks the backend for the host. ALSA exposes actual ports and
    /// connections - it is how Linux MIDI works. Windows and macOS reach MIDI
    /// through DryWetMIDI's multimedia API and CoreMIDI respectively.
    /// </summary>
    public static IMidiBackend Create(string clientName = "Boucle en Scène")
    {
        // Linux is tested before the other hosts, so it always gets ALSA even though DryWetMIDI is
        // referenced too.
        if (OperatingSystem.IsLinux()) return new AlsaSeqBackend(clientName);
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) return new DryWetMidiBackend();
        // Any other OS still gets a working backend with no ports rather than an exception.
        return new NullMidiBackend();
    }
}
