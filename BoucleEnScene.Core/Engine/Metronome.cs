namespace BoucleEnScene.Core.Engine;

/// <summary>
/// Clic de métronome synthétisé : une sinusoïde à l'enveloppe qui décroît vite, additionnée au rendu du moteur.
/// L'accent choisit la hauteur et le volume du clic.
/// </summary>
internal sealed class Metronome
{
    private readonly int _sampleRate;

    private double _phase;
    private double _frequency;
    private float _amplitude;
    /// <summary>Facteur de décroissance par échantillon, pour une constante de temps de 25 ms.</summary>
    private readonly float _decay;

    public Metronome(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Multiplying by this every sample shrinks the amplitude by a factor e every 0.025 s; at
        // 48000 Hz that is 1200 samples, a factor of about 0.99917.
        _decay = (float)Math.Exp(-1.0 / (0.025 * _sampleRate));
        Volume = 0.35f;
    }

    public float Volume { get; set; }

    /// <summary>Déclenche un clic, avec son accent.</summary>
    public void Trigger(int accent)
    {
        // Accent 2 gives the highest and loudest click and accent 1 a middle one; any other value,
        // including negative ones, falls to the plain click.
        _frequency = accent switch { 2 => 1760, 1 => 1540, _ => 1320 };
        _amplitude = Volume * accent switch { 2 => 1f, 1 => .85f, _ => .65f };
        // Restarting the phase at zero makes every click begin at a zero crossing of the sine, so
        // its start does not jump.
        _phase = 0;
    }

    /// <summary>Additionne le clic en cours aux deux canaux, le même échantillon à gauche et à droite.</summary>
    public void Render(Span<float> left, Span<float> right)
    {
        // Once the decay has brought the click below this level, rendering adds nothing and
        // returns at once; the amplitude keeps its value until the next trigger.
        if (_amplitude < .0001f) return;
        // Phase step in radians per sample: 1320 Hz at 48000 Hz gives about 0.173.
        double step = 2 * Math.PI * _frequency / _sampleRate;
        // Only the length of the left span is used, so the right span must be at least as long.
        for (int i = 0; i < left.Length; i++)
        {
            float sample = (float)Math.Sin(_phase) * _amplitude;
            left[i] += sample;
            right[i] += sample;
            _phase += step;
            _amplitude *= _decay;
        }
    }
}
