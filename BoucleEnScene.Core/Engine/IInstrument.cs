using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Engine;

/// <summary>
/// An instrument that can be played by MIDI tracks and processed for monitoring. The internal
/// SoundFont synthesizer implements it.
/// </summary>
public interface IInstrument
{
    void Send(MidiMessage message);
    /// <summary>
    /// Fills the two channel spans with one block of output.
    /// </summary>
    void Render(Span<float> left, Span<float> right);
    void AllNotesOff();
}
