namespace BoucleEnScene.Core.Model;

/// <summary>
/// Projets de démonstration produits par programme, sans dépendre d'un fichier externe.
/// </summary>
public static class Demos
{
    /// <summary>Démonstration retenue au premier lancement.</summary>
    public const DemoStyle Default = DemoStyle.PopRock;

    public static Project Create(DemoStyle style) => style switch
    {
        DemoStyle.PopRock => PopRockDemo.Create(),
        DemoStyle.Funk => FunkDemo.Create(),
        DemoStyle.Electro => ElectroDemo.Create(),
        DemoStyle.Jazz => JazzDemo.Create(),
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };
}

/// <summary>
/// Primitives communes de composition : la musique des démos est écrite en motifs nommés
/// qu'on assemble.
/// </summary>
internal static class DemoKit
{
    // Durées en ticks.
    public const int Q = Timing.Ppq;   // noire
    public const int E = 48;   // croche
    public const int S = 24;   // double croche
    public const int Bar = Timing.TicksPerBar; // mesure à 4/4

    // Percussions General MIDI.
    public const int Kick = 36;
    public const int SideStick = 37;
    public const int Snare = 38;
    public const int Clap = 39;
    public const int FloorTom = 41;
    public const int ClosedHat = 42;
    public const int LowTom = 45;
    public const int PedalHat = 44;
    public const int OpenHat = 46;
    public const int MidTom = 47;
    public const int HighTom = 50;
    public const int Crash = 49;
    public const int Ride = 51;
    public const int RideBell = 53;
    public const int Tambourine = 54;
    public const int Crash2 = 57;

    /// <summary>
    /// Crée un projet dont les scènes portent les noms et couleurs donnés.
    /// </summary>
    public static Project Song(string name, double bpm, params (string Name, int Color)[] scenes)
    {
        var project = Project.CreateDefault();
        project.Name = name;
        project.Bpm = bpm;
        // Scenes are added only when the default project has fewer than requested; extra default
        // scenes are kept, not removed.
        for (var i = project.Scenes.Count; i < scenes.Length; i++) project.AddScene(new Scene());
        for (var i = 0; i < scenes.Length; i++)
        {
            project.Scenes[i].Name = scenes[i].Name;
            project.Scenes[i].Color = scenes[i].Color;
        }
        // Track slots are extended only after scenes are added, so each track has a slot for every
        // scene.
        foreach (var t in project.Tracks) t.EnsureSlots(scenes.Length); // scènes ajoutées ci-dessus
        return project;
    }

    public static Track Setup(Track track, string name, int program, int color,
        float volume = 0.8f, float pan = 0f, bool drums = false)
    {
        track.Name = name;
        track.Program = program;
        track.Drums = drums;
        track.Color = color;
        track.Volume = volume;
        track.Pan = pan;
        return track;
    }

    /// <summary>
    /// Fabrique une boucle longue du nombre de mesures donné, à partir de notes et de contrôles.
    /// </summary>
    public static MidiLoop Loop(Track track, string name, int bars, IEnumerable<MidiNote> notes,
        IEnumerable<MidiControl>? controls = null, TimeSignature? signature = null)
        => new()
        {
            Name = name,
            Color = track.Color,
            LengthTicks = bars * (signature ?? TimeSignature.Common).TicksPerBar,
            Notes = notes.ToArray(),
            Controls = controls?.ToArray() ?? Array.Empty<MidiControl>(),
        };

    /// <summary>
    /// Variation d'une boucle : même matériau, autre hauteur.
    /// </summary>
    public static MidiLoop Clone(MidiLoop loop, int semitones = 0)
    {
        var clone = (MidiLoop)loop.CreateClone();
        clone.Transpose = semitones;
        return clone;
    }

    /// <summary>
    /// Crée une note au moyen de la fabrique <see cref="MidiNote.Create"/>.
    /// </summary>
    public static MidiNote N(int start, int length, int pitch, int velocity) =>
        MidiNote.Create(start, length, pitch, velocity);

    /// <summary>
    /// The shift is added to every pitch, so one chord shape can be reused at another pitch.
    /// </summary>
    public static IEnumerable<MidiNote> Chord(int start, int length,
        int[] chord, int velocity, int shift = 0) =>
        chord.Select(pitch => N(start, length, pitch + shift, velocity));

    /// <summary>
    /// Appuis de pédale de maintien, chacun entre un début et une fin en ticks.
    /// </summary>
    public static IEnumerable<MidiControl> Pedal(params (int Start, int End)[] ranges) =>
        ranges.SelectMany(r => new[] { MidiControl.Pedal(r.Start, true), MidiControl.Pedal(r.End, false) });

    /// <summary>
    /// Pédale enfoncée peu après le début de chaque mesure et relâchée juste avant sa fin.
    /// </summary>
    public static IEnumerable<MidiControl> PedalEachBar(int bars)
        => Pedal(Enumerable.Range(0, bars)
            .Select(bar => (bar * Bar + 12, (bar + 1) * Bar - 2)).ToArray());

    /// <summary>
    /// Pitch bend en demi-tons, relatif à un bend de ±2 demi-tons (valeur 8192 = neutre).
    /// </summary>
    public static int Bend(double semitones) =>
        Math.Clamp((int)Math.Round(MidiControl.BendCenter + (semitones / 2.0) * 8192), 0, MidiControl.MaxBend);

    /// <summary>Rampe linéaire d'un contrôleur continu entre deux instants.</summary>
    public static IEnumerable<MidiControl> Ramp(int number, int from, int to, int fromValue, int toValue, int step = 6)
    {
        // Interpolates with integer division; with from equal to to no step runs, so there is no
        // division by zero, and only the final value is emitted.
        for (var tick = from; tick < to; tick += step)
            yield return new MidiControl(tick, number, fromValue + (toValue - fromValue) * (tick - from) / (to - from));
        // The target value is always emitted at the end tick, even when the step does not land on
        // it.
        yield return new MidiControl(to, number, toValue);
    }

    /// <summary>
    /// Bend ascendant puis redescente : un glissando complet en quelques lignes de composition.
    /// </summary>
    public static IEnumerable<MidiControl> BendUpAndBack(int start, int rise, int end, double semitones) =>
        Ramp(MidiControl.PitchBend, start, start + rise, MidiControl.BendCenter, Bend(semitones), 6)
            .Concat(Ramp(MidiControl.PitchBend, end - rise, end, Bend(semitones), MidiControl.BendCenter));

    /// <summary>Modulation croissante jusqu'à la fin de la note, puis remise à zéro.</summary>
    public static IEnumerable<MidiControl> Vibrato(int start, int end, int depth) =>
        Ramp(MidiControl.Modulation, start, end - S, 0, depth, 8).Append(new MidiControl(end, MidiControl.Modulation, 0));
}
