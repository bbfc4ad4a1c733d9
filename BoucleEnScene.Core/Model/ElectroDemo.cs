namespace BoucleEnScene.Core.Model;

/// Démo qui enchaîne les sections d'une électro-house complète : intro, groove, build-up
/// qui monte, drop puissant, break, second drop et fin.
internal static class ElectroDemo
{
    /// <summary>
    /// These indices must follow the order of the sections passed to DemoKit.Song below, since
    /// SetLoop addresses sections by position.
    /// </summary>
    private const int Intro = 0, Groove = 1, Montee = 2, Drop = 3, Break = 4, Drop2 = 5, Fin = 6;

    public static Project Create()
    {
        // Seven sections, listed in the same order as the constants Intro through Fin.
        var project = DemoKit.Song("Démo électro-house", 124,
            ("Intro", 37), ("Groove", 21), ("Montée", 13), ("Drop", 5),
            ("Break", 49), ("Drop 2", 57), ("Fin", 3));
        // Setup is called on tracks[0] through tracks[7], so the project must provide at least
        // eight tracks.
        var tracks = project.Tracks;

        var drums = DemoKit.Setup(tracks[0], "Batterie", 0, 5, 0.85f, 0f, true);
        var bass = DemoKit.Setup(tracks[1], "Basse synthé", 38, 9, 0.8f);
        var padTrack = DemoKit.Setup(tracks[2], "Nappe", 89, 49, 0.55f);
        var stabs = DemoKit.Setup(tracks[3], "Stabs", 90, 13, 0.55f, pan: 0.3f);
        var arp = DemoKit.Setup(tracks[4], "Arpège", 80, 33, 0.45f, pan: -0.35f);
        var lead = DemoKit.Setup(tracks[5], "Lead", 81, 57, 0.6f);
        var pluck = DemoKit.Setup(tracks[6], "Pluck", 46, 29, 0.6f, pan: 0.2f);
        var riser = DemoKit.Setup(tracks[7], "Riser", 95, 3, 0.5f);

        // --- Intro : kick et charley sous la nappe. ---
        var pad = DemoKit.Loop(padTrack, "Nappe", 4, Pad());
        drums.SetLoop(Intro, DemoKit.Loop(drums, "Kick et charley", 1, KickAndHats()));
        padTrack.SetLoop(Intro, pad);

        // --- Groove : batterie house, basse offbeat, stabs, la nappe continue. ---
        var stabLoop = DemoKit.Loop(stabs, "Stabs", 4, Stabs());
        drums.SetLoop(Groove, DemoKit.Loop(drums, "House", 1, HouseBeat()));
        bass.SetLoop(Groove, DemoKit.Loop(bass, "Basse offbeat", 4, OffbeatBass(Progression)));
        stabs.SetLoop(Groove, stabLoop);
        padTrack.SetLoop(Groove, DemoKit.Clone(pad, 0));

        // --- Build-up : le riser fait monter la tension, puis l'impact. ---
        var impact = DemoKit.Loop(drums, "Montée", 4, BuildUp());
        impact.Final = new FinalBeat { Notes = new[] { DemoKit.N(0, 384, 49, 120), DemoKit.N(0, 24, 36, 120) } };
        var buildUpLoops = new[]
        {
            impact,
            DemoKit.Loop(riser, "Riser", 4, new[]
            {
                DemoKit.N(0, 1530, 57, 90), DemoKit.N(0, 1530, 64, 80),
            }, RiserCurves()),
            DemoKit.Loop(arp, "Arpège montée", 4, Arpeggio(Rise, 40, 18)),
            DemoKit.Loop(bass, "Basse montée", 4, PumpingBass()),
        };
        // This array is paired by index with buildUpLoops, so both must list the same tracks in the
        // same order.
        var buildUpTracks = new[] { drums, riser, arp, bass };
        for (var i = 0; i < buildUpLoops.Length; i++)
        {
            // Each build-up loop plays once, so the section lasts four bars before moving on.
            buildUpLoops[i].Passes = 1;
            buildUpTracks[i].SetLoop(Montee, buildUpLoops[i]);
        }

        // --- Drop : le kick et la basse roulante prennent le relais,
        // le lead et l'arpège posent le phrasé mélodique. ---
        var drop = DemoKit.Loop(drums, "Drop", 4, DropBeat());
        foreach (var (track, loop) in new[]
        {
            (drums, drop), (bass, DemoKit.Loop(bass, "Basse roulante", 4, RollingBass())),
            (lead, DemoKit.Loop(lead, "Lead", 4, LeadHook(), LeadCurves())),
            (arp, DemoKit.Loop(arp, "Arpège", 4, Arpeggio(Progression, 70, 0))),
            (stabs, DemoKit.Clone(stabLoop, 0)),
        })
        {
            track.SetLoop(Drop, loop);
            // Drop 2 gets its own clone of each drop loop. Drums pass 0 to Clone and every other
            // track passes 3.
            track.SetLoop(Drop2, DemoKit.Clone(loop, track == drums ? 0 : 3));
        }

        // --- Break : on ne garde que mélodie et atmosphère, le pluck répond à la nappe. ---
        padTrack.SetLoop(Break, DemoKit.Clone(pad, 0));
        pluck.SetLoop(Break, DemoKit.Loop(pluck, "Pluck", 4, Plucked(Progression),
            DemoKit.PedalEachBar(4)));
        riser.SetLoop(Break, DemoKit.Loop(riser, "Souffle", 4, new[]
        {
            DemoKit.N(0, 1530, 69, 64), DemoKit.N(0, 1530, 76, 56),
        }, DemoKit.Ramp(1, 0, 1440, 0, 110, 24).Append(new(1534, 1, 0))));

        // --- Fin : le kick s'efface, la basse plonge, accord égrené, coup final. ---
        var ending = new (Track Track, MidiLoop Loop, FinalBeat Final)[]
        {
            (drums, DemoKit.Loop(drums, "Fin", 2, EndBeat()), new FinalBeat { Notes = new[]
                { DemoKit.N(0, 768, 49, 118), DemoKit.N(0, 24, 36, 122) } }),
            (bass, DemoKit.Loop(bass, "Basse fin", 2, OffbeatBass(Ending)), SubDrop()),
            (padTrack, DemoKit.Loop(padTrack, "Nappe fin", 2, Held(Ending, 66)), new FinalBeat
            {
                Notes = DemoKit.Chord(0, 768, Am.Triad, 80).Append(DemoKit.N(0, 768, 81, 70)).ToArray(),
            }),
            (pluck, DemoKit.Loop(pluck, "Pluck fin", 2, Plucked(Ending),
                DemoKit.PedalEachBar(2)), OffbeatFinal()),
        };
        // Every ending loop is two bars long, plays twice and then sounds its own final beat.
        foreach (var (track, loop, final) in ending)
        {
            loop.Final = final;
            loop.Passes = 2;
            track.SetLoop(Fin, loop);
        }
        return project;
    }

    // --- Patterns ---

    // Kick et charley en contretemps : l'intro, sans basse ni mélodie.
    private static IEnumerable<MidiNote> KickAndHats()
    {
        // The grid is 96 ticks per beat. The kick sits on each beat and the open hat on the
        // half-beat, for example ticks 0 and 48, then 96 and 144.
        for (var beat = 0; beat < 4; beat++)
        {
            yield return DemoKit.N(beat * 96, 24, 36, 118);
            yield return DemoKit.N(beat * 96 + 48, 48, 46, 74);
        }
    }

    // Beat house complet sur une mesure : kick, charley ouvert en contretemps, charley fermé, clap.
    private static IEnumerable<MidiNote> HouseBeat(int at = 0)
    {
        for (var beat = 0; beat < 4; beat++)
        {
            yield return DemoKit.N(at + beat * 96, 24, 36, 120);
            yield return DemoKit.N(at + beat * 96 + 48, 48, 46, 80);
            // Closed hats fall on sixteenths 0, 1 and 3 of each beat. Step 2 is left out because
            // the open hat already sits at +48.
            foreach (var step in new[] { 0, 1, 3 })
                yield return DemoKit.N(at + beat * 96 + step * 24, 12, 42, step == 0 ? 52 : 36);
        }
        // Claps land on beats 2 and 4, at 96 and 288 ticks into the bar.
        yield return DemoKit.N(at + 96, 24, 39, 102);
        yield return DemoKit.N(at + 288, 24, 39, 106);
    }

    // Drop : une cymbale ouvre le saut, puis quatre mesures de house.
    private static IEnumerable<MidiNote> DropBeat()
    {
        // The crash is held for a full bar of 384 ticks, on top of the first house bar.
        yield return DemoKit.N(0, 384, 49, 118);
        for (var bar = 0; bar < 4; bar++)
            foreach (var note in HouseBeat(bar * 384)) yield return note;
    }

    // Build-up : deux mesures de house puis deux mesures de caisse claire en crescendo
    // (croches puis doubles croches) sur un kick en noires, la vélocité montant à chaque coup.
    private static IEnumerable<MidiNote> BuildUp()
    {
        // The build-up has two house bars covering ticks 0 to 767, then snares over bars 3 and 4.
        for (var bar = 0; bar < 2; bar++)
            foreach (var note in HouseBeat(bar * 384)) yield return note;
        // There are eight eighths, 48 ticks apart, from 768 to 1104, with velocity rising from 60
        // to 88.
        for (var eighth = 0; eighth < 8; eighth++)
            yield return DemoKit.N(768 + eighth * 48, 24, 38, 60 + eighth * 4);
        // There are sixteen sixteenths from 1152 to 1512, with velocity rising from 80 to 125, so
        // the highest stays under 127.
        for (var sixteenth = 0; sixteenth < 16; sixteenth++)
            yield return DemoKit.N(1152 + sixteenth * 24, 24, 38, 80 + sixteenth * 3);
        // The kick is on every beat of bars 3 and 4, from tick 768 to 1440.
        for (var beat = 0; beat < 8; beat++)
            yield return DemoKit.N(768 + beat * 96, 24, 36, 116);
    }

    /// <summary>
    /// One house bar, then a second bar of kick alone with velocity falling from 118 to 88.
    /// </summary>
    private static IEnumerable<MidiNote> EndBeat()
    {
        foreach (var note in HouseBeat())
            yield return note;
        // Le kick s'éteint pendant la dernière mesure.
        for (var beat = 0; beat < 4; beat++)
            yield return DemoKit.N(384 + beat * 96, 24, 36, 118 - beat * 10);
    }

    // Basse offbeat : la fondamentale sur les contretemps du kick.
    private static IEnumerable<MidiNote> OffbeatBass(Harmony[] chords) =>
        chords.SelectMany((chord, bar) => Enumerable.Range(0, 4).Select(beat =>
            DemoKit.N(bar * 384 + beat * 96 + 48, 42, chord.Root + 12, 104)));

    // Basse roulante : double croche dynamique sous le kick du drop.
    private static IEnumerable<MidiNote> RollingBass()
    {
        for (var bar = 0; bar < 4; bar++)
            for (var beat = 0; beat < 4; beat++)
            {
                var at = bar * 384 + beat * 96;
                // Progression is indexed by bar, so the loop must not run past four bars.
                var root = Progression[bar].Root;
                // There are three sixteenths per beat, with the downbeat left to the kick. On Am
                // the root is 33, giving notes 45, 45 and 57.
                yield return DemoKit.N(at + 24, 20, root + 12, 90);
                yield return DemoKit.N(at + 48, 20, root + 12, 110);
                yield return DemoKit.N(at + 72, 20, root + 24, 86);
            }
    }

    // Basse de montée : des croches sur le La grave, puis des doubles croches
    // dans les deux dernières mesures, la vélocité montant à chaque note.
    private static IEnumerable<MidiNote> PumpingBass()
    {
        // Sixteen eighths fill the first two bars (0 to 767) with velocity 70 to 85. Then 32
        // sixteenths fill bars 3 and 4 with velocity 86 to 117.
        for (var i = 0; i < 16; i++)
            yield return DemoKit.N(i * 48, 40, 45, 70 + i);
        for (var i = 0; i < 32; i++)
            yield return DemoKit.N(768 + i * 24, 20, 45, 86 + i);
    }

    // Coup final de la basse : la sous-basse tenue plonge vers le grave.
    private static FinalBeat SubDrop() => new()
    {
        Notes = new[] { DemoKit.N(0, 768, 33, 120) },
        Controls = DemoKit.Ramp(128, 384, 744, 8192, 0, 6).ToArray(),
    };

    // Nappe : une mesure par accord, l'accord final tenu jusqu'au bout.
    private static IEnumerable<MidiNote> Pad()
    {
        // Chords last 378 of 384 ticks, leaving a short gap before the next chord.
        for (var bar = 0; bar < 3; bar++)
            foreach (var note in DemoKit.Chord(bar * 384, 378, Progression[bar].Triad, 62))
                yield return note;
        foreach (var note in DemoKit.Chord(1152, 288, G.Triad, 62))
            yield return note;
        yield return DemoKit.N(1344, 192, 64, 66);
    }

    // Nappe tenue : un accord par mesure.
    private static IEnumerable<MidiNote> Held(Harmony[] chords, int velocity) =>
        chords.SelectMany((chord, bar) =>
            DemoKit.Chord(bar * 384, 378, chord.Triad, velocity));

    // Stabs : accords brefs en contretemps, trois par mesure.
    private static IEnumerable<MidiNote> Stabs()
    {
        for (var bar = 0; bar < 4; bar++)
        {
            var triad = Progression[bar].Triad;
            foreach (var note in DemoKit.Chord(bar * 384 + 96 + 48, 32, triad, 96))
                yield return note;
            foreach (var note in DemoKit.Chord(bar * 384 + 192 + 72, 24, triad, 84))
                yield return note;
            foreach (var note in DemoKit.Chord(bar * 384 + 288 + 48, 32, triad, 92))
                yield return note;
        }
    }

    // Arpège à doubles croches sur l'accord et son octave,
    // la vélocité croissant à chaque mesure.
    private static IEnumerable<MidiNote> Arpeggio(Harmony[] chords, int velocity, int growth)
    {
        // The order uses index 3, which is the added top octave, so tones must hold four notes.
        int[] order = [0, 1, 2, 3, 2, 1];
        for (var bar = 0; bar < chords.Length; bar++)
        {
            // On Am this gives 69, 72 and 76, with the root two octaves up at 81.
            var tones = chords[bar].Triad.Select(p => p + 12).Append(chords[bar].Triad[0] + 24).ToArray();
            for (var i = 0; i < 16; i++)
                yield return DemoKit.N(bar * 384 + i * 24, 20, tones[order[i % order.Length]],
                    Math.Min(127, velocity + bar * growth + (i % 4 == 0 ? 14 : 0)));
        }
    }

    // Pluck : croches en vague sur l'accord, la troisième montée d'une octave.
    private static IEnumerable<MidiNote> Plucked(Harmony[] chords)
    {
        // The indices stay within 0 to 2, which matches the three-note triads.
        int[] order = [0, 1, 2, 1, 0, 1, 2, 1];
        for (var bar = 0; bar < chords.Length; bar++)
        {
            var tones = chords[bar].Triad.Select(p => p + 12).ToArray();
            for (var i = 0; i < 8; i++)
                yield return DemoKit.N(bar * 384 + i * 48, 48,
                    tones[order[i]] + (i == 2 ? 12 : 0), i % 2 == 0 ? 92 : 70);
        }
    }

    // Accord final égrené en contretemps, tenu à la pédale jusqu'au bout.
    private static FinalBeat OffbeatFinal() => new()
    {
        Notes = new[] { 69, 72, 76, 81 }.Select((pitch, i) =>
            DemoKit.N(i * 96 + 48, 768 - i * 96 - 48, pitch, 96 - i * 6)).ToArray(),
        Controls = DemoKit.Pedal((24, 766)).ToArray(),
    };

    // Le lead : un motif de quatre mesures.
    private static IEnumerable<MidiNote> LeadHook()
    {
        return
        [
            DemoKit.N(0, 44, 76, 100), DemoKit.N(48, 44, 76, 88),
            DemoKit.N(96, 44, 72, 96), DemoKit.N(144, 96, 74, 104),
            DemoKit.N(240, 44, 72, 90), DemoKit.N(288, 92, 69, 96),
            DemoKit.N(384, 144, 72, 106), DemoKit.N(528, 44, 69, 90),
            DemoKit.N(576, 188, 65, 98),
            DemoKit.N(768, 44, 67, 92), DemoKit.N(816, 44, 72, 96),
            DemoKit.N(864, 44, 76, 100), DemoKit.N(912, 144, 79, 110),
            DemoKit.N(1056, 92, 76, 96), DemoKit.N(1152, 240, 74, 106),
            DemoKit.N(1392, 44, 71, 90), DemoKit.N(1440, 92, 67, 92),
        ];
    }

    // Un glissé vers la note en début de deuxième mesure, un vibrato, puis un pitch bend aller-retour.
    private static IEnumerable<MidiControl> LeadCurves() =>
        DemoKit.Ramp(128, 384, 408, DemoKit.Bend(-2), 8192, 4)
            .Concat(DemoKit.Vibrato(936, 1052, 100))
            .Concat(DemoKit.BendUpAndBack(1200, 48, 1386, 2));

    private static IEnumerable<MidiControl> RiserCurves() =>
        DemoKit.Ramp(128, 0, 1440, DemoKit.Bend(-2), DemoKit.Bend(2), 24)
            .Concat(DemoKit.Ramp(1, 0, 1440, 0, 127, 24))
            .Append(new(1534, 128, 8192)).Append(new(1534, 1, 0));

    // --- Harmonie : la source unique des accords (nappe, stabs, arpège, pluck). ---

    // i - VI - III - VII en La mineur.
    private static readonly Harmony Am = new(33, [57, 60, 64]);
    /// <summary>
    /// Root is a low note. The basses add 12 or 24 to it, for example 29 becomes 41 for F.
    /// </summary>
    private static readonly Harmony F = new(29, [57, 60, 65]);
    private static readonly Harmony C = new(36, [55, 60, 64]);
    private static readonly Harmony G = new(31, [55, 59, 62]);
    /// <summary>
    /// Static initializers run in text order, so the chords must stay declared above these arrays
    /// or the arrays would hold nulls.
    /// </summary>
    private static readonly Harmony[] Progression = [Am, F, C, G];
    /// <summary>
    /// These arrays run one chord per bar: the build-up arpeggio has four bars and the ending
    /// patterns have two.
    /// </summary>
    private static readonly Harmony[] Rise = [F, G, Am, Am];
    private static readonly Harmony[] Ending = [F, G];

    private sealed record Harmony(int Root, int[] Triad);
}
