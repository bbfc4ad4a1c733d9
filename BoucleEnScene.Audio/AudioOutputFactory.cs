/*
 * Opens the SDL audio output, or, if that throws, falls back to a silent 48000 Hz clock whose
 * description carries the error message.
 */
namespace BoucleEnScene.Audio;

public static class AudioOutputFactory
{
    public static IAudioOutput Create(int bufferFrames = 256)
    {
        try
        {
            return new Sdl3AudioOutput(bufferFrames);
        }
        catch (Exception ex)
        {
            return new SilentAudioOutput(48000, "Pas de sortie audio (" + ex.Message + ") : horloge interne");
        }
    }
}
