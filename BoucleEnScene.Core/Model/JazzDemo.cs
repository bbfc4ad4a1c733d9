namespace BoucleEnScene.Core.Model;

/// <summary>
/// Démonstration « jazz-bossa » : une performance en sept scènes et huit instruments qui montre les changements de scène, les automations en clips, le tempo et la mesure par scène, et la fin jouée une dernière fois avant l'accord final.
/// </summary>
internal static class JazzDemo
{
    /// <summary>
    /// Voicing is an array, so record equality compares it by reference.
    /// </summary>
    private sealed record Harmony(int Root, int[] Voicing);

    /// <summary>
    /// Each Harmony pairs a bass root with a four-note voicing. Roots sit in the bass register and
    /// are transposed by code elsewhere (+7 for the fifth, +12 for the thumb and piano).
    /// </summary>
    private static readonly Harmony Cmaj7 = new(36, [52, 55, 59, 62]);
    private static readonly Harmony Dm7 = new(38, [53, 57, 60, 64]);
    private static readonly Harmony G7 = new(31, [53, 57, 59, 64]);
    private static readonly Harmony D9 = new(38, [54, 57, 60, 64]);
    private static readonly Harmony A7 = new(33, [55, 61, 64, 69]);
    private static readonly Harmony Fmaj7 = new(29, [57, 60, 64, 67]);
    private static readonly Harmony Em7 = new(28, [55, 59, 62, 66]);

    private static readonly Harmony[] IntroChords = [Dm7, G7, Dm7, G7];
    private static readonly Harmony[] ThemeA = [Cmaj7, Cmaj7, D9, D9, Dm7, G7, Cmaj7, G7];
    private static readonly Harmony[] WaltzChords = [Dm7, G7, Cmaj7, A7];
    private static readonly Harmony[] Ending = [Dm7, G7];
    private static readonly Harmony[] Ballad = [Fmaj7, Fmaj7, Em7, A7, Dm7, G7, Cmaj7, Cmaj7];
    private static readonly TimeSignature Waltz = new(3, 4);
    /// <summary>
    /// Waltz clip times are multiples of this value, so they stay aligned to the 3/4 bars of the
    /// scene.
    /// </summary>
    private static readonly int WaltzBar = Waltz.TicksPerBar;

    private const int Intro = 0, ThemeAScene = 1, ThemeBScene = 2, SoloScene = 3, ValseScene = 4, BalladeScene = 5, Fin = 6;

    /// <summary>Construit le projet de démonstration.</summary>
    public static Project Create()
    {
        // The scene order here must match the index constants, because every SetLoop call below
        // addresses a scene by those indices.
        var project = DemoKit.Song("Démo jazz-bossa", 132, ("Intro", 29), ("Thème A", 37), ("Thème B", 45), ("Solo", 53), ("Valse", 13), ("Ballade", 49), ("Fin", 3));

        // La valse change de mesure et de vitesse, et la ballade ralentit : un tempo et un métronome par scène.
        project.Scenes[ValseScene].Bpm = 150;
        // The Valse scene takes the same time signature that its clips receive through the
        // signature argument.
        project.Scenes[ValseScene].TimeSignature = Waltz;
        project.Scenes[BalladeScene].Bpm = 72;

        var tracks = project.Tracks;
        var drums = DemoKit.Setup(tracks[0], "Batterie", 0, 5, 0.70f, 0f, true);
        var bass = DemoKit.Setup(tracks[1], "Contrebasse", 32, 9, 0.85f, 0);
        var guitar = DemoKit.Setup(tracks[2], "Guitare nylon", 24, 13, 0.70f, -0.35f);
        var piano = DemoKit.Setup(tracks[3], "Piano", 0, 37, 0.70f, 0.20f);
        var vibes = DemoKit.Setup(tracks[4], "Vibraphone", 11, 33, 0.60f, 0.35f);
        var sax = DemoKit.Setup(tracks[5], "Saxophone", 66, 57, 0.65f, -0.10f);
        var flute = DemoKit.Setup(tracks[6], "Flûte", 73, 29, 0.60f, 0.15f);
        var strings = DemoKit.Setup(tracks[7], "Cordes", 49, 49, 0.45f, -0.20f);

        // Intro : riff de guitare et basse seuls, sur deux accords en boucle.
        guitar.SetLoop(Intro, DemoKit.Loop(guitar, "Guitare intro", 4, BossaGuitar(IntroChords)));
        bass.SetLoop(Intro, DemoKit.Loop(bass, "Basse intro", 4, BossaBass(IntroChords)));

        // Thème A : la rythmique bossa entre, la flûte expose le thème.
        var themeA = new[]
        {
            (drums, DemoKit.Loop(drums, "Bossa", 2, BossaDrums())),
            (bass, DemoKit.Loop(bass, "Basse bossa", 8, BossaBass(ThemeA))),
            (guitar, DemoKit.Loop(guitar, "Guitare bossa", 8, BossaGuitar(ThemeA))),
        };
        foreach (var (track, loop) in themeA) track.SetLoop(ThemeAScene, loop);
        flute.SetLoop(ThemeAScene, DemoKit.Loop(flute, "Thème A", 8, FluteTheme(), FluteVibrato()));

        // Thème B : la rythmique du thème A reprise (transposée, sauf la batterie), le vibraphone en plus.
        foreach (var (track, loop) in themeA) track.SetLoop(ThemeBScene, DemoKit.Clone(loop, track == drums ? 0 : 5));
        vibes.SetLoop(ThemeBScene, DemoKit.Loop(vibes, "Thème B", 8, VibesTheme(), [new MidiControl(0, 1, 50)]));

        // Solo : la rythmique du thème A, le saxophone par-dessus.
        foreach (var (track, loop) in themeA) track.SetLoop(SoloScene, DemoKit.Clone(loop, 0));
        sax.SetLoop(SoloScene, DemoKit.Loop(sax, "Solo sax", 8, SaxSolo(), SaxCurves()));

        // Valse : chaque pupitre sur les mesures à 3 temps de la scène.
        drums.SetLoop(ValseScene, DemoKit.Loop(drums, "Valse", 1, WaltzDrums(), signature: Waltz));
        bass.SetLoop(ValseScene, DemoKit.Loop(bass, "Basse valse", 4, WaltzBass(), signature: Waltz));
        // In each 3/4 bar, the pedal goes down 12 ticks after beat 2 (96 + 12) and comes up 2
        // ticks before the next bar.
        piano.SetLoop(ValseScene, DemoKit.Loop(piano, "Piano valse", 4, WaltzPiano(), DemoKit.Pedal([.. Enumerable.Range(0, 4).Select(bar => (bar * WaltzBar + 96 + 12, (bar + 1) * WaltzBar - 2))]), signature: Waltz));
        vibes.SetLoop(ValseScene, DemoKit.Loop(vibes, "Vibraphone valse", 4, WaltzTune(), [new MidiControl(0, 1, 50)], signature: Waltz));

        // Ballade (72 au métronome, sans changer la mesure) : piano arpégé, cordes, basse et saxophone.
        piano.SetLoop(BalladeScene, DemoKit.Loop(piano, "Piano ballade", 4, Rolled(), BalladPedal()));
        strings.SetLoop(BalladeScene, DemoKit.Loop(strings, "Cordes ballade", 4, Runs().SelectMany(r => DemoKit.Chord(r.Start, r.Length - 8, r.Chord.Voicing, 52, 12))));
        bass.SetLoop(BalladeScene, DemoKit.Loop(bass, "Basse ballade", 4, BalladBass()));
        sax.SetLoop(BalladeScene, DemoKit.Loop(sax, "Sax ballade", 4, BalladTune(), BalladCurves()));

        // Fin : chaque boucle n'est jouée qu'une fois, puis chaque pupitre joue son dernier temps sur l'accord de do.
        foreach (var (track, loop, final) in new[]
        {
            (drums, DemoKit.Loop(drums, "Bossa fin", 2, BossaDrums()), DrumsFinal()),
            (bass, DemoKit.Loop(bass, "Basse fin", 2, BossaBass(Ending).Where(n => n.Start < 720).Append(DemoKit.N(720, 144, 36, 100))), BassFinal()),
            (guitar, DemoKit.Loop(guitar, "Guitare fin", 2, [.. BossaGuitar(Ending), .. DemoKit.Chord(720, 144, Cmaj7.Voicing, 88)]), GuitarFinal()),
            (piano, DemoKit.Loop(piano, "Piano fin", 2, [.. Held(Ending, 0, 60), .. DemoKit.Chord(720, 144, Cmaj7.Voicing, 84, 12)]), PianoFinal()),
            (flute, DemoKit.Loop(flute, "Flûte fin", 2, FluteEnding()), FluteFinal()),
            (strings, DemoKit.Loop(strings, "Cordes fin", 2, Held(Ending, 12, 50)), new FinalBeat { Notes = [.. DemoKit.Chord(288, 480, Cmaj7.Voicing, 64, 12)] }),
        })
        {
            // Setting Passes to 1 makes each ending loop play once before its FinalBeat takes
            // over. The Final and Passes values must be set before the loop is handed to the
            // track.
            loop.Final = final;
            loop.Passes = 1;
            track.SetLoop(Fin, loop);
        }

        return project;
    }

    #region Drums

    // Clave, grosse caisse et charleston sur deux mesures.
    private static IEnumerable<MidiNote> BossaDrums()
    {
        // The clave plays three hits in the first bar and two in the second, so this pattern needs
        // exactly two bars.
        int[][] clave = [[0, 6, 12], [4, 10]];
        for (var bar = 0; bar < 2; bar++)
        {
            // A bar is 4 beats of 96 ticks, which is 384. Clave and kick positions are counted in
            // sixteenths of 24 ticks.
            var at = bar * 4 * 96;
            foreach (var step in clave[bar]) yield return DemoKit.N(at + step * 24, 24, 37, 84);
            // The kick plays on beats 1 and 3, with softer pickups a sixteenth before beats 2 and
            // 4.
            foreach (var (step, velocity) in new[] { (0, 82), (6, 58), (8, 82), (14, 58) }) yield return DemoKit.N(at + step * 24, 24, 36, velocity);
            // The hi-hat plays every eighth (48 ticks), with on-beat hits louder than off-beat
            // ones.
            for (var i = 0; i < 8; i++) yield return DemoKit.N(at + i * 48, 24, 42, i % 2 == 0 ? 46 : 32);
        }
    }

    // Le thème A à la flûte, sur huit mesures.
    private static IEnumerable<MidiNote> FluteTheme() =>
    [
        DemoKit.N(0, 144, 76, 92), DemoKit.N(144, 48, 74, 84), DemoKit.N(192, 186, 71, 88), DemoKit.N(384, 282, 74, 92),
        DemoKit.N(672, 90, 76, 86), DemoKit.N(768, 144, 78, 94), DemoKit.N(912, 48, 76, 84), DemoKit.N(960, 186, 74, 88),

        DemoKit.N(1152, 282, 72, 90), DemoKit.N(1440, 90, 74, 84), DemoKit.N(1536, 144, 77, 94), DemoKit.N(1680, 48, 76, 84),
        DemoKit.N(1728, 186, 74, 88), DemoKit.N(1920, 144, 77, 92), DemoKit.N(2064, 48, 74, 84), DemoKit.N(2112, 186, 71, 88),

        DemoKit.N(2304, 570, 72, 92),
        DemoKit.N(2880, 48, 74, 82), DemoKit.N(2928, 48, 76, 84), DemoKit.N(2976, 90, 77, 88),
    ];

    // Un coup de vibrato dans chaque note tenue, plus appuyé sur la dernière note longue.
    private static IEnumerable<MidiControl> FluteVibrato() =>
        DemoKit.Vibrato(480, 664, 60).Concat(DemoKit.Vibrato(1248, 1432, 60)).Concat(DemoKit.Vibrato(2400, 2872, 70));

    // Le thème B au vibraphone, sur le même rythme que le thème A.
    private static IEnumerable<MidiNote> VibesTheme() =>
    [
        DemoKit.N(0, 90, 69, 90), DemoKit.N(96, 90, 72, 88), DemoKit.N(192, 186, 76, 94), DemoKit.N(384, 282, 74, 92),
        DemoKit.N(672, 90, 72, 84), DemoKit.N(768, 144, 71, 90), DemoKit.N(912, 48, 74, 84), DemoKit.N(960, 186, 77, 94),

        DemoKit.N(1152, 282, 76, 92), DemoKit.N(1440, 90, 74, 84), DemoKit.N(1536, 144, 70, 90), DemoKit.N(1680, 48, 72, 84),
        DemoKit.N(1728, 186, 74, 90), DemoKit.N(1920, 144, 76, 92), DemoKit.N(2064, 48, 74, 84), DemoKit.N(2112, 186, 70, 88),

        DemoKit.N(2304, 570, 69, 92),
        DemoKit.N(2880, 48, 67, 82), DemoKit.N(2928, 48, 69, 84), DemoKit.N(2976, 90, 74, 88),
    ];

    #endregion

    #region Bossa

    private static IEnumerable<MidiNote> BossaBass(Harmony[] chords)
    {
        for (var bar = 0; bar < chords.Length; bar++)
        {
            var at = bar * 4 * 96;
            var root = chords[bar].Root;
            // The root sounds on beat 1, with a soft pickup on the "and" of beat 2 (96 + 48 =
            // 144). The fifth on beat 3 follows the same pattern.
            yield return DemoKit.N(at, 136, root, 100);
            yield return DemoKit.N(at + 96 + 48, 42, root, 70);
            yield return DemoKit.N(at + 192, 136, root + 7, 92);
            yield return DemoKit.N(at + 288 + 48, 42, root + 7, 70);
        }
    }

    private static IEnumerable<MidiNote> BossaGuitar(Harmony[] chords)
    {
        // The two comp rhythms alternate by bar parity. Hits are in sixteenths, and step % 4 == 0
        // marks hits that fall on a beat, which are played louder.
        int[][] hits = [[0, 3, 6, 10, 12], [2, 6, 10, 13]];
        for (var bar = 0; bar < chords.Length; bar++)
        {
            var at = bar * 4 * 96;
            // The thumb plays the root one octave above the bass, then its fifth on beat 3.
            var thumb = chords[bar].Root + 12;
            yield return DemoKit.N(at, 88, thumb, 84);
            yield return DemoKit.N(at + 192, 88, thumb + 7, 78);
            foreach (var step in hits[bar % 2])
                foreach (var note in DemoKit.Chord(at + step * 24, 44, chords[bar].Voicing, step % 4 == 0 ? 70 : 62))
                    yield return note;
        }
    }

    #endregion

    #region Swung solo saxophone

    // Des lignes de croches sur les mesures 1, 3, 5 et 6, et des notes tenues entre elles.
    private static IEnumerable<MidiNote> SaxSolo()
    {
        int[][] lines =
        [
            [67, 69, 71, 72, 74, 76, 74, 72], [],
            [66, 69, 72, 74, 76, 74, 72, 69], [],
            [69, 72, 74, 77, 76, 74, 72, 69], [71, 74, 77, 79, 77, 74, 71, 67],
        ];
        // Empty lines produce no notes. Their bars are filled by the held notes listed below.
        for (var bar = 0; bar < lines.Length; bar++)
            for (var i = 0; i < lines[bar].Length; i++)
                yield return DemoKit.N(bar * 4 * 96 + i * 48, 42, lines[bar][i], i % 2 == 0 ? 96 : 80);
        foreach (var note in new MidiNote[]
        {
            DemoKit.N(384, 144, 71, 96), DemoKit.N(528, 42, 69, 82), DemoKit.N(576, 186, 67, 92),

            DemoKit.N(1152, 282, 74, 100), DemoKit.N(1440, 90, 72, 86), DemoKit.N(2304, 234, 76, 104), DemoKit.N(2544, 42, 74, 86), DemoKit.N(2592, 90, 72, 90),
            DemoKit.N(2688, 186, 71, 96), DemoKit.N(2880, 184, 74, 104),
        })
            yield return note;
    }

    // Chaque phrase s'attaque par en dessous, les notes tenues vibrent, et la dernière note tombe à la fin du solo.
    private static IEnumerable<MidiControl> SaxCurves() =>
        Scoop(0).Concat(Scoop(1152)).Concat(Scoop(2304))
            .Concat(DemoKit.Vibrato(624, 760, 70)).Concat(DemoKit.Vibrato(1248, 1432, 80)).Concat(DemoKit.Vibrato(2400, 2536, 80))
            .Concat(DemoKit.Ramp(128, 2976, 3062, 8192, 0, 6));

    /// <summary>
    /// This ramp runs from one semitone below over 24 ticks back to 8192, which is the centre
    /// of the 14-bit pitch bend range, so the note ends in tune.
    /// </summary>
    private static IEnumerable<MidiControl> Scoop(int at) => DemoKit.Ramp(128, at, at + 24, DemoKit.Bend(-1), 8192, 4);

    #endregion

    #region Valse

    private static IEnumerable<MidiNote> WaltzDrums()
    {
        yield return DemoKit.N(0, 24, 36, 62); yield return DemoKit.N(0, 48, 51, 86);
        yield return DemoKit.N(96, 48, 51, 70);
        yield return DemoKit.N(160, 32, 51, 52); yield return DemoKit.N(192, 48, 51, 72);
        // The pedal hi-hat (44) plays on beats 2 and 3 of the 3/4 bar.
        yield return DemoKit.N(96, 24, 44, 60); yield return DemoKit.N(192, 24, 44, 55);
    }

    /// <summary>
    /// The root is held almost two beats and the fifth falls on beat 3, with every offset counted
    /// from a WaltzBar boundary.
    /// </summary>
    private static IEnumerable<MidiNote> WaltzBass() => WaltzChords.SelectMany((chord, bar) => new MidiNote[]
    {
        DemoKit.N(bar * WaltzBar, 184, chord.Root, 100), DemoKit.N(bar * WaltzBar + 192, 88, chord.Root + 7, 80),
    });

    /// <summary>
    /// The piano comps on beats 2 and 3, leaving beat 1 to the bass.
    /// </summary>
    private static IEnumerable<MidiNote> WaltzPiano() => WaltzChords.SelectMany((chord, bar) =>
        DemoKit.Chord(bar * WaltzBar + 96, 88, chord.Voicing, 70).Concat(DemoKit.Chord(bar * WaltzBar + 192, 88, chord.Voicing, 62)));

    // L'air de la valse au vibraphone, sur quatre mesures.
    private static IEnumerable<MidiNote> WaltzTune() =>
    [
        DemoKit.N(0, 186, 77, 92), DemoKit.N(192, 90, 76, 84), DemoKit.N(WaltzBar, 186, 74, 90), DemoKit.N(WaltzBar + 192, 90, 71, 82),
        DemoKit.N(2 * WaltzBar, 280, 72, 92), DemoKit.N(3 * WaltzBar, 90, 73, 86), DemoKit.N(3 * WaltzBar + 96, 90, 76, 88), DemoKit.N(3 * WaltzBar + 192, 88, 79, 92),
    ];

    #endregion

    #region Ballade

    // Regroupe les accords répétés de la ballade en une seule tenue.
    private static IEnumerable<(Harmony Chord, int Start, int Length)> Runs()
    {
        // The loop advances by jumping i to end rather than by i++, so each run is yielded once.
        for (var i = 0; i < Ballad.Length;)
        {
            var end = i + 1;
            while (end < Ballad.Length && Ballad[end] == Ballad[i]) end++;
            yield return (Ballad[i], i * 2 * 96, (end - i) * 2 * 96);
            i = end;
        }
    }

    // La fondamentale une octave plus haut, puis l'accord égrené de bas en haut.
    private static IEnumerable<MidiNote> Rolled() => Runs().SelectMany(r => r.Chord.Voicing.Select((pitch, i) => DemoKit.N(r.Start + 8 + i * 8, r.Length - 16 - i * 8, pitch, 66 + i * 3)).Prepend(DemoKit.N(r.Start, r.Length - 8, r.Chord.Root + 12, 76)));

    // La pédale se relève juste avant chaque changement d'accord.
    private static IEnumerable<MidiControl> BalladPedal() => DemoKit.Pedal([.. Runs().Select(r => (r.Start + 12, r.Start + r.Length - 2))]);

    // Cordes et basse tiennent chaque accord sur toute sa durée.
    private static IEnumerable<MidiNote> BalladBass() => Runs().Select(r => DemoKit.N(r.Start, r.Length - 8, r.Chord.Root, 92));
    /// <summary>
    /// Each chord is held for a full 4/4 bar minus 8 ticks, so consecutive chords do not overlap.
    /// The shift value transposes the whole voicing.
    /// </summary>
    private static IEnumerable<MidiNote> Held(Harmony[] chords, int shift, int velocity) => chords.SelectMany((chord, bar) => DemoKit.Chord(bar * 4 * 96, 4 * 96 - 8, chord.Voicing, velocity, shift));

    // L'air de la ballade au saxophone.
    private static IEnumerable<MidiNote> BalladTune() =>
    [
        DemoKit.N(0, 90, 69, 84), DemoKit.N(96, 90, 72, 86), DemoKit.N(192, 186, 76, 92),
        DemoKit.N(384, 144, 74, 88), DemoKit.N(528, 42, 71, 80), DemoKit.N(576, 186, 73, 90),
        DemoKit.N(768, 144, 72, 86), DemoKit.N(912, 42, 69, 78), DemoKit.N(960, 186, 71, 88),
        DemoKit.N(1152, 374, 72, 92),
    ];

    private static IEnumerable<MidiControl> BalladCurves() => DemoKit.Vibrato(240, 376, 70).Concat(DemoKit.Vibrato(624, 760, 70)).Concat(Scoop(1152)).Concat(DemoKit.Vibrato(1248, 1524, 90));

    #endregion

    #region Final (une strette de bossa, à l'arrêt sur de gros accords)

    // La flûte descend vers la dernière note, tenue jusqu'au bout.
    private static IEnumerable<MidiNote> FluteEnding() =>
    [
        DemoKit.N(0, 90, 74, 86), DemoKit.N(96, 90, 77, 90), DemoKit.N(192, 186, 76, 88), DemoKit.N(384, 90, 74, 84),
        DemoKit.N(480, 90, 71, 82), DemoKit.N(576, 138, 67, 80), DemoKit.N(720, 720, 76, 92),
    ];

    // La modulation monte doucement sur la note tenue, puis retombe à zéro.
    private static FinalBeat FluteFinal() => new()
    {
        Controls = [.. DemoKit.Ramp(1, 96, 648, 20, 90, 8), new MidiControl(672, 1, 0)],
    };

    // Un dernier coup avant l'accord final, puis la cymbale qui résonne.
    private static FinalBeat DrumsFinal() => new() { Notes = [DemoKit.N(168, 24, 37, 92), DemoKit.N(288, 24, 36, 84), DemoKit.N(288, 480, 51, 80), DemoKit.N(288, 96, 53, 70)] };
    private static FinalBeat BassFinal() => new() { Notes = [DemoKit.N(168, 24, 36, 96), DemoKit.N(288, 480, 36, 104)] };

    /// <summary>
    /// The guitar plays a short chord stab at 168, then a C bass note at 288. The chord itself
    /// enters 12 ticks later and ends at the same tick, 768.
    /// </summary>
    private static FinalBeat GuitarFinal() => new()
    {
        Notes = [.. DemoKit.Chord(168, 24, Cmaj7.Voicing, 84), DemoKit.N(288, 480, 48, 84), .. DemoKit.Chord(300, 468, Cmaj7.Voicing, 80)],
    };

    // Le piano plaque l'accord final, égrené une octave plus haut, pédale enfoncée.
    private static FinalBeat PianoFinal() => new()
    {
        Notes = [.. DemoKit.Chord(168, 24, Cmaj7.Voicing, 80, 12), DemoKit.N(288, 480, 36, 84), DemoKit.N(288, 480, 48, 80),
            .. Cmaj7.Voicing.Select((pitch, i) => DemoKit.N(294 + i * 6, 474 - i * 6, pitch + 12, 72 + i * 3)),
            DemoKit.N(324, 444, 81, 78)],
        Controls = [.. DemoKit.Pedal([(300, 766)])],
    };

    #endregion
}
