/*
 * Builds a ready-made seven-section pop-rock demo project with eight instrument tracks. Create
 * sets up the song and its tracks through DemoKit, then fills each section slot with loops built
 * from the private note and controller generators below. Most generators read the shared chord
 * progressions, which hold one Harmony per bar. Timings assume 384 ticks per bar, 96 per beat, 48
 * per eighth and 24 per sixteenth, and every generator lays out its bars on that grid. Section
 * endings rely on FinalBeat objects, which Create attaches to loops only after building them.
 */
namespace BoucleEnScene.Core.Model;

internal static class PopRockDemo
{
    /// <summary>
    /// Section slot indexes passed to SetLoop; they follow the order of the sections given to
    /// DemoKit.Song, so Intro is slot 0 and Fin is slot 6.
    /// </summary>
    private const int Intro = 0;
    private const int Couplet = 1;
    private const int PreRefrain = 2;
    private const int Refrain = 3;
    private const int Pont = 4;
    private const int RefrainFinal = 5;
    private const int Fin = 6;

    /// <summary>
    /// One chord as pitch numbers: a single bass Root, a three-note Triad listed lowest first, and
    /// a three-note Power voicing used by the guitar parts.
    /// </summary>
    private sealed record Harmony(int Root, int[] Triad, int[] Power);

    /// <summary>
    /// Triad and Power voicings sit in different registers from Root, so each part picks the field
    /// that fits its range.
    /// </summary>
    private static readonly Harmony G = new(43, [55, 59, 62], [43, 50, 55]);
    private static readonly Harmony Em = new(40, [55, 59, 64], [40, 47, 52]);
    private static readonly Harmony C = new(36, [55, 60, 64], [48, 55, 60]);
    private static readonly Harmony D = new(38, [54, 57, 62], [50, 57, 62]);

    /// <summary>
    /// Each progression holds one Harmony per bar; the generators take their bar count from the
    /// array length, so Verse, Pre, Chorus and Bridge make 4-bar parts and Ending makes a 2-bar
    /// part.
    /// </summary>
    private static readonly Harmony[] Verse = [G, Em, C, D];
    private static readonly Harmony[] Pre = [C, D, Em, D];
    private static readonly Harmony[] Chorus = [G, D, Em, C];
    private static readonly Harmony[] Bridge = [Em, C, G, D];
    private static readonly Harmony[] Ending = [C, D];

    /// <summary>
    /// Assembles the whole arrangement; a track given no loop for a section gets none from this
    /// method, for example the choir outside the two chorus sections.
    /// </summary>
    public static Project Create()
    {
        // The number paired with each section name is its colour; 116 is the tempo.
        var project = DemoKit.Song("Démo pop-rock", 116, ("Intro", 37), ("Couplet", 21),
            ("Pré-refrain", 13), ("Refrain", 9), ("Pont", 49), ("Refrain final", 5),
            ("Fin", 3));

        // Indexes 0 to 7 assume the project returned by DemoKit.Song already holds at least eight
        // tracks.
        var tracks = project.Tracks;
        // The same DemoKit.Setup call builds all eight tracks; only the drums pass drums: true and
        // leave the last positional value at 0.
        var drums = DemoKit.Setup(tracks[0], "Batterie", 0, 5, 0.85f, 0, drums: true);
        // The third argument of each DemoKit.Loop call below matches the number of 384-tick bars
        // its notes span, for example 1 for the one-bar hi-hat groove and 4 for the progressions.
        var bass = DemoKit.Setup(tracks[1], "Basse", 33, 9, 0.80f);
        var guitar = DemoKit.Setup(tracks[2], "Guitare", 29, 13, 0.6f, -0.45f);
        var keys = DemoKit.Setup(tracks[3], "Piano", 0, 37, 0.7f, 0.25f);
        var organ = DemoKit.Setup(tracks[4], "Orgue", 18, 49, 0.5f, 0.4f);
        var strings = DemoKit.Setup(tracks[5], "Cordes", 48, 29, 0.55f, -0.25f);
        var choir = DemoKit.Setup(tracks[6], "Chœurs", 52, 57, 0.5f, 0.15f);
        var lead = DemoKit.Setup(tracks[7], "Solo", 30, 53, 0.7f, 0.1f);

        // Intro : charleston et arpèges.
        drums.SetLoop(Intro, DemoKit.Loop(drums, "Charleston", 1, HiHats()));
        // Bars are generated from Verse, so the piano intro already outlines the verse chords.
        keys.SetLoop(Intro, DemoKit.Loop(keys, "Piano arpèges", 4, Arpeggios(Verse), DemoKit.PedalEachBar(4)));
        var organPad = DemoKit.Loop(organ, "Orgue doux", 4, Held(Verse, 52));
        organ.SetLoop(Intro, organPad);

        // Couplet.
        var verseBeat = DemoKit.Loop(drums, "Beat couplet", 1, VerseBeat());
        // The same CrashFinal shape closes the verse, the build-up and the chorus beat.
        verseBeat.Final = CrashFinal();
        // The Couplet organ gets a clone of organPad rather than the same instance, so the Intro
        // and Couplet slots do not share one loop object.
        drums.SetLoop(Couplet, verseBeat);
        bass.SetLoop(Couplet, DemoKit.Loop(bass, "Basse couplet", 4, EighthBass(Verse, approach: true)));
        guitar.SetLoop(Couplet, DemoKit.Loop(guitar, "Guitare étouffée", 4, PalmMuted(Verse)));
        keys.SetLoop(Couplet, DemoKit.Loop(keys, "Piano accords", 4, HalfChords(Verse), DemoKit.PedalEachBar(4)));
        organ.SetLoop(Couplet, DemoKit.Clone(organPad));

        // Pré-refrain : montée, jouée une seule fois.
        var buildUp = DemoKit.Loop(drums, "Montée", 4, BuildUp());
        buildUp.Final = CrashFinal();
        // prepare and preTracks are paired by index, so both arrays must keep the same length and
        // order; Passes is set to 1 here before each loop is placed.
        MidiLoop[] prepare =
        [
            buildUp,
            DemoKit.Loop(bass, "Basse montée", 4, PreBass()),
            DemoKit.Loop(guitar, "Guitare montée", 4, PreGuitar()),
            DemoKit.Loop(keys, "Piano montée", 4, PreKeys()),
            DemoKit.Loop(strings, "Cordes montée", 4, Swell(Pre)),
        ];
        Track[] preTracks = [drums, bass, guitar, keys, strings];
        for (var i = 0; i < prepare.Length; i++)
        {
            prepare[i].Passes = 1;
            preTracks[i].SetLoop(PreRefrain, prepare[i]);
        }

        // Refrain : toutes les pistes.
        var chorusBeat = DemoKit.Loop(drums, "Beat refrain", 2, ChorusBeat());
        chorusBeat.Final = CrashFinal();
        // chorus and chorusTracks are paired through Zip, which stops at the shorter array, so a
        // loop added to one array without the matching track would be dropped silently.
        MidiLoop[] chorus =
        [
            chorusBeat,
            DemoKit.Loop(bass, "Basse refrain", 4, ChorusBass()),
            DemoKit.Loop(guitar, "Guitare refrain", 4, ChorusGuitar()),
            DemoKit.Loop(keys, "Piano refrain", 4, ChorusKeys()),
            DemoKit.Loop(organ, "Orgue", 4, Held(Chorus, 70)),
            DemoKit.Loop(strings, "Cordes", 4, ChorusStrings()),
            DemoKit.Loop(choir, "Chœurs", 4, ChorusChoir()),
            DemoKit.Loop(lead, "Mélodie", 4, Hook(), HookCurves()),
        ];
        Track[] chorusTracks = [drums, bass, guitar, keys, organ, strings, choir, lead];
        // The same chorus array is reused for Refrain final below, where each loop is cloned.
        foreach (var (track, loop) in chorusTracks.Zip(chorus))
            track.SetLoop(Refrain, loop);

        // Pont : demi-tempo et solo.
        drums.SetLoop(Pont, DemoKit.Loop(drums, "Demi-tempo", 1, HalfTime()));
        // The bass, organ, strings and lead loops here all span 4 bars, while the drums repeat a
        // single bar.
        bass.SetLoop(Pont, DemoKit.Loop(bass, "Basse longue", 4, LongBass()));
        organ.SetLoop(Pont, DemoKit.Loop(organ, "Orgue Leslie", 4, Held(Bridge, 72), LeslieCurve()));
        strings.SetLoop(Pont, DemoKit.Loop(strings, "Cordes pont", 4, Swell(Bridge, velocity: 52, growth: 0)));
        lead.SetLoop(Pont, DemoKit.Loop(lead, "Solo", 4, Solo(), SoloCurves()));

        // Refrain final : reprise clonée du refrain.
        foreach (var (track, loop) in chorusTracks.Zip(chorus))
            track.SetLoop(RefrainFinal, DemoKit.Clone(loop, track == drums ? 0 : 2));

        // Fin : do, ré puis accord final.
        MidiLoop[] ending =
        [
            DemoKit.Loop(drums, "Fin", 2, EndBeat()),
            DemoKit.Loop(bass, "Basse fin", 2, EndBass()),
            DemoKit.Loop(guitar, "Guitare fin", 2, EndGuitar()),
            DemoKit.Loop(keys, "Piano fin", 2, EndKeys(), DemoKit.PedalEachBar(2)),
            DemoKit.Loop(organ, "Orgue fin", 2, Held(Ending, 75)),
            DemoKit.Loop(strings, "Cordes fin", 2, Swell(Ending, velocity: 70, growth: 0)),
            DemoKit.Loop(lead, "Solo fin", 2, EndLead(), EndLeadCurve()),
        ];
        // ending, endings and endTracks are paired by index, and the loop runs over ending.Length,
        // so the other two arrays must be at least as long and in the same track order.
        FinalBeat[] endings =
        [
            DrumsFinal(), BassFinal(), GuitarFinal(), PianoFinal(),
            OrganFinal(), StringsFinal(), LeadFinal(),
        ];
        Track[] endTracks = [drums, bass, guitar, keys, organ, strings, lead];
        for (var i = 0; i < ending.Length; i++)
        {
            ending[i].Final = endings[i];
            ending[i].Passes = 2;
            // Drums stay untransposed because a drum track's pitches select kit pieces rather than
            // musical notes.
            if (endTracks[i] != drums)
                ending[i].Transpose = 2;
            endTracks[i].SetLoop(Fin, ending[i]);
        }

        return project;
    }

    // Final : crash et grosse caisse ensemble.
    private static FinalBeat CrashFinal() => new()
    {
        Notes =
        [
            DemoKit.N(0, 384, 49, 112),
            DemoKit.N(0, 24, 36, 112),
        ],
    };

    /// <summary>
    /// One-bar intro pattern: soft hits at ticks 0, 96 and 288, then eight eighth-note hi-hats with
    /// even positions accented at 72 and odd ones at 46.
    /// </summary>
    private static IEnumerable<MidiNote> HiHats()
    {
        yield return DemoKit.N(0, 24, 36, 88); // grosse caisse sourde à l'entrée
        yield return DemoKit.N(96, 24, 37, 44);
        yield return DemoKit.N(288, 24, 37, 50);
        for (var i = 0; i < 8; i++)
            // Charleston en croches, accent sur les temps.
            yield return DemoKit.N(i * 48, 24, 42, i % 2 == 0 ? 72 : 46);
    }

    /// <summary>
    /// Main hits are yielded before the ghosts and hats, so notes come out unsorted by time. Ghost
    /// snares at 168 and 216 keep velocities of 30 and below.
    /// </summary>
    private static IEnumerable<MidiNote> VerseBeat()
    {
        yield return DemoKit.N(0, 24, 36, 112);
        yield return DemoKit.N(192, 24, 36, 100);
        yield return DemoKit.N(240, 24, 36, 82);
        yield return DemoKit.N(96, 24, 38, 104);
        yield return DemoKit.N(288, 24, 38, 108);
        yield return DemoKit.N(168, 24, 38, 30); // fantôme
        yield return DemoKit.N(216, 24, 38, 26);
        // Only seven closed hats are produced (ticks 0 to 288), which leaves tick 336 free for the
        // open hat on the next line.
        for (var i = 0; i < 7; i++)
            // Charleston fermé en croches, la dernière ouverte.
            yield return DemoKit.N(i * 48, 24, 42, i % 2 == 0 ? 84 : 52);
        yield return DemoKit.N(336, 48, 46, 70);
    }

    /// <summary>
    /// Four-bar build: kick velocity climbs by 6 per bar (92, 98, 104, 110). Bars 0 and 1 use hat
    /// pitch 42, bar 2 switches to 46, and bar 3 drops the backbeat for a sixteenth roll.
    /// </summary>
    private static IEnumerable<MidiNote> BuildUp()
    {
        for (var bar = 0; bar < 4; bar++)
        {
            var at = bar * 384;
            for (var beat = 0; beat < 4; beat++)
                yield return DemoKit.N(at + beat * 96, 24, 36, 92 + bar * 6);
            if (bar < 3)
            {
                yield return DemoKit.N(at + 96, 24, 38, 98 + bar * 5);
                yield return DemoKit.N(at + 288, 24, 38, 100 + bar * 5);
                for (var eighth = 0; eighth < 8; eighth++)
                    yield return DemoKit.N(at + eighth * 48, 24, bar < 2 ? 42 : 46,
                        eighth % 2 == 0 ? 80 : 55);
            }
            else
                for (var sixteenth = 0; sixteenth < 16; sixteenth++) // roulement de caisse claire sur la dernière mesure
                    yield return DemoKit.N(at + sixteenth * 24, 24, 38, 55 + sixteenth * 4);
        }
    }

    /// <summary>
    /// Two-bar chorus groove. On bar 1 the snare at 288 is skipped and the ride stops after six
    /// eighths (up to tick 624), which clears room for the tom fill.
    /// </summary>
    private static IEnumerable<MidiNote> ChorusBeat()
    {
        yield return DemoKit.N(0, 96, 49, 110); // crash de l'amorce
        for (var bar = 0; bar < 2; bar++)
        {
            var at = bar * 384;
            var fill = bar == 1; // seconde mesure terminée par un break de toms
            yield return DemoKit.N(at, 24, 36, 118);
            yield return DemoKit.N(at + 96 + 48, 24, 36, 90);
            yield return DemoKit.N(at + 192, 24, 36, 105);
            yield return DemoKit.N(at + 96, 24, 38, 110);
            if (!fill)
                yield return DemoKit.N(at + 288, 24, 38, 112);
            for (var eighth = 0; eighth < (fill ? 6 : 8); eighth++)
                // Ride en croches.
                yield return DemoKit.N(at + eighth * 48, 24, 51, eighth % 2 == 0 ? 82 : 60);
        }
        // The fill starts at 672 = 384 + 288, the last beat of bar 1; four sixteenths at 672, 696,
        // 720 and 744 rise in velocity 92, 98, 104, 110 and end exactly at the 768-tick loop
        // boundary.
        int[] toms = [50, 47, 45, 41]; // toms du plus aigu au plus grave
        for (var i = 0; i < toms.Length; i++)
            yield return DemoKit.N(672 + i * 24, 24, toms[i], 92 + i * 6);
    }

    /// <summary>
    /// One-bar half-time feel: the snare lands only at tick 192, and quarter-note ride hits
    /// alternate velocities 80 and 60.
    /// </summary>
    private static IEnumerable<MidiNote> HalfTime()
    {
        yield return DemoKit.N(0, 24, 36, 110);
        yield return DemoKit.N(336, 24, 36, 78);
        yield return DemoKit.N(192, 24, 38, 112); // caisse sur le 3 seulement
        yield return DemoKit.N(0, 96, 53, 70);
        for (var beat = 0; beat < 4; beat++)
            yield return DemoKit.N(beat * 96, 48, 51, beat % 2 == 0 ? 80 : 60);
    }

    /// <summary>
    /// Two-bar ending groove: bar 0 is a full groove with a crash, while bar 1 keeps hats only for
    /// its first half (384 to 528) so the snare roll from 576 can take over.
    /// </summary>
    private static IEnumerable<MidiNote> EndBeat()
    {
        yield return DemoKit.N(0, 96, 49, 112);
        yield return DemoKit.N(0, 24, 36, 115);
        yield return DemoKit.N(144, 24, 36, 90);
        yield return DemoKit.N(192, 24, 36, 102);
        yield return DemoKit.N(96, 24, 38, 106);
        yield return DemoKit.N(288, 24, 38, 110);
        for (var i = 0; i < 8; i++)
            yield return DemoKit.N(i * 48, 24, 42, i % 2 == 0 ? 82 : 54);
        yield return DemoKit.N(384, 24, 36, 110);
        yield return DemoKit.N(480, 24, 38, 104);
        yield return DemoKit.N(576, 24, 36, 96);
        yield return DemoKit.N(672, 24, 36, 104);
        for (var i = 0; i < 4; i++)
            yield return DemoKit.N(384 + i * 48, 24, 42, i % 2 == 0 ? 80 : 52);
        // Eight sixteenths from tick 576 to 744 climb by 7, from velocity 60 to 109, ending right
        // at the 768-tick loop length.
        for (var i = 0; i < 8; i++) // roulement de caisse claire en crescendo
            yield return DemoKit.N(576 + i * 24, 24, 38, 60 + i * 7);
    }

    /// <summary>
    /// Three hits at ticks 0, 144 and 288, the same rhythm the bass, guitar and piano finals use,
    /// so all parts hit together.
    /// </summary>
    private static FinalBeat DrumsFinal() => new()
    {
        Notes =
        [
            DemoKit.N(0, 24, 36, 122),
            DemoKit.N(0, 144, 49, 120),
            DemoKit.N(144, 24, 36, 112),
            DemoKit.N(144, 24, 38, 118),
            DemoKit.N(144, 96, 57, 110), // seconde cymbale crash
            .. Enumerable.Range(0, 4).Select(i =>
                DemoKit.N(240 + i * 12, 12, 38, 70 + i * 12)), // roulement
            DemoKit.N(288, 24, 36, 125),
            DemoKit.N(288, 480, 49, 125),
        ],
    };

    /// <summary>
    /// Eighth-note roots at 48-tick spacing with 40-tick lengths, leaving an 8-tick gap between
    /// notes; even eighths are accented at 102 and odd ones at 76.
    /// </summary>
    private static IEnumerable<MidiNote> EighthBass(Harmony[] chords, bool approach)
    {
        for (var bar = 0; bar < chords.Length; bar++)
            for (var eighth = 0; eighth < 8; eighth++)
            {
                var root = chords[bar].Root;
                // With approach set, only eighths 6 and 7 of the last bar change. For Verse that
                // bar is D (root 38), which plays 38 six times, then 40 and 42, one semitone below
                // the G root 43 that restarts the loop.
                if (approach && bar == chords.Length - 1 && eighth >= 6)
                    root = eighth == 6 ? 40 : 42; // approche chromatique vers le sol
                yield return DemoKit.N(bar * 384 + eighth * 48, 40, root, eighth % 2 == 0 ? 102 : 76);
            }
    }

    /// <summary>
    /// Three bars of quarter notes on the Pre roots with the downbeat at 100; the fourth bar, at
    /// 1152 = 3 × 384, switches to eighths on Pre[3].Root.
    /// </summary>
    private static IEnumerable<MidiNote> PreBass()
    {
        for (var bar = 0; bar < 3; bar++)
            for (var beat = 0; beat < 4; beat++)
                yield return DemoKit.N(bar * 384 + beat * 96, 86, Pre[bar].Root, beat == 0 ? 100 : 82);
        for (var eighth = 0; eighth < 8; eighth++) // croches en crescendo sur le ré
            yield return DemoKit.N(1152 + eighth * 48, 40, Pre[3].Root, 84 + eighth * 4);
    }

    /// <summary>
    /// Root eighths with the last eighth of each bar raised 12 semitones, so bar 0 ends on 55
    /// instead of 43. Velocities are 110 on the downbeat, 96 on other even eighths and 80 on odd
    /// ones.
    /// </summary>
    private static IEnumerable<MidiNote> ChorusBass()
    {
        for (var bar = 0; bar < 4; bar++)
            for (var eighth = 0; eighth < 8; eighth++)
                yield return DemoKit.N(bar * 384 + eighth * 48, 40, Chorus[bar].Root + (eighth == 7 ? 12 : 0),
                    eighth == 0 ? 110 : eighth % 2 == 0 ? 96 : 80);
    }

    /// <summary>
    /// Bars 0 to 2 hold the Bridge roots for 368 ticks each. The last bar splits into a half-bar
    /// 38, then 40 and 42 a beat apart, the same 40-then-42 step EighthBass uses.
    /// </summary>
    private static IEnumerable<MidiNote> LongBass()
    {
        for (var bar = 0; bar < 3; bar++)
            yield return DemoKit.N(bar * 384, 368, Bridge[bar].Root, 96);
        yield return DemoKit.N(1152, 184, 38, 96);
        yield return DemoKit.N(1344, 88, 40, 84);
        yield return DemoKit.N(1440, 88, 42, 88);
    }

    /// <summary>
    /// Two bars spelled on C and D roots (36, 38) with the same 40-then-42 turnaround at the end;
    /// the Transpose of 2 set in Create applies on top.
    /// </summary>
    private static IEnumerable<MidiNote> EndBass()
    {
        for (var i = 0; i < 8; i++)
            yield return DemoKit.N(i * 48, 40, 36, i % 2 == 0 ? 104 : 80);
        for (var i = 0; i < 8; i++)
            yield return DemoKit.N(384 + i * 48, 40, i < 6 ? 38 : i == 6 ? 40 : 42,
                i % 2 == 0 ? 104 : 84);
    }

    /// <summary>
    /// The three notes stay on pitch 43 and match the drum rhythm at 0, 144 and 288. The last note
    /// lasts 480 ticks, so it ends at 768.
    /// </summary>
    private static FinalBeat BassFinal() => new()
    {
        Notes =
        [
            DemoKit.N(0, 42, 43, 118),
            DemoKit.N(144, 42, 43, 112),
            DemoKit.N(288, 480, 43, 122),
        ],
        Controls = [.. DemoKit.Ramp(128, 480, 744, 8192, 0, 6)], // glissando vers le bas
    };

    // Palm-muting : quintes en croches, accent sur les temps.
    private static IEnumerable<MidiNote> PalmMuted(Harmony[] chords)
    {
        // Each 28-tick chord is much shorter than the 48-tick eighth spacing, which is what makes
        // the strums sound choked.
        for (var bar = 0; bar < chords.Length; bar++)
            for (var eighth = 0; eighth < 8; eighth++)
                foreach (var note in DemoKit.Chord(bar * 384 + eighth * 48, 28,
                    chords[bar].Power, eighth % 2 == 0 ? 76 : 58))
                    yield return note;
    }

    /// <summary>
    /// Three bars of whole-bar Power chords, then eighth-note chords on the fourth bar climbing in
    /// velocity by 4, from 80 to 108.
    /// </summary>
    private static IEnumerable<MidiNote> PreGuitar()
    {
        for (var bar = 0; bar < 3; bar++)
            foreach (var note in DemoKit.Chord(bar * 384, 372, Pre[bar].Power, 92))
                yield return note;
        for (var eighth = 0; eighth < 8; eighth++) // quintes en croches et en crescendo sur le ré
            foreach (var note in DemoKit.Chord(1152 + eighth * 48, 38, Pre[3].Power, 80 + eighth * 4))
                yield return note;
    }

    /// <summary>
    /// Per bar, a 232-tick hit on the downbeat and a 136-tick hit at 240; they end at 232 and 376,
    /// so each leaves a short gap before the next attack.
    /// </summary>
    private static IEnumerable<MidiNote> ChorusGuitar()
    {
        for (var bar = 0; bar < 4; bar++)
        {
            foreach (var note in DemoKit.Chord(bar * 384, 232, Chorus[bar].Power, 104))
                yield return note;
            foreach (var note in DemoKit.Chord(bar * 384 + 192 + 48, 136, Chorus[bar].Power, 92))
                yield return note;
        }
    }

    /// <summary>
    /// The one-element array gives a single palm-muted C bar (0 to 383); the held D chord from 384
    /// makes the second bar of the Ending progression.
    /// </summary>
    private static IEnumerable<MidiNote> EndGuitar() => PalmMuted([C])
        .Concat(DemoKit.Chord(384, 372, D.Power, 100));

    /// <summary>
    /// G power chords on the shared final rhythm 0, 144 and 288, with the last held until tick 768.
    /// </summary>
    private static FinalBeat GuitarFinal()
    {
        var notes = new List<MidiNote>();
        notes.AddRange(DemoKit.Chord(0, 42, G.Power, 118));
        notes.AddRange(DemoKit.Chord(144, 42, G.Power, 112));
        notes.AddRange(DemoKit.Chord(288, 480, G.Power, 120));
        return new FinalBeat { Notes = [.. notes] };
    }

    // Arpèges en croches sur deux octaves.
    private static IEnumerable<MidiNote> Arpeggios(Harmony[] chords)
    {
        // Velocity per eighth position; its eight entries match the eight-step pitch pattern
        // below.
        int[] velocities = [70, 55, 58, 62, 68, 60, 56, 52];
        for (var bar = 0; bar < chords.Length; bar++)
        {
            var triad = chords[bar].Triad;
            // The pattern is built from triad[0], the lowest triad note, not from Root. For G [55,
            // 59, 62] it gives 43, 55, 59, 62, 67, 62, 59, 62.
            int[] pitches = [triad[0] - 12, triad[0], triad[1], triad[2],
                triad[0] + 12, triad[2], triad[1], triad[0] + 7];
            for (var eighth = 0; eighth < 8; eighth++)
                yield return DemoKit.N(bar * 384 + eighth * 48, 48, pitches[eighth], velocities[eighth]);
        }
    }

    /// <summary>
    /// Per bar, the root is held almost the whole bar (376 ticks) under two half-bar triads, the
    /// second softer (80, then 68).
    /// </summary>
    private static IEnumerable<MidiNote> HalfChords(Harmony[] chords)
    {
        for (var bar = 0; bar < chords.Length; bar++)
        {
            var at = bar * 384;
            yield return DemoKit.N(at, 376, chords[bar].Root, 72);
            foreach (var note in DemoKit.Chord(at, 184, chords[bar].Triad, 80))
                yield return note;
            foreach (var note in DemoKit.Chord(at + 192, 184, chords[bar].Triad, 68))
                yield return note;
        }
    }

    private static IEnumerable<MidiNote> PreKeys()
    {
        // i counts sixteen quarter notes, and i / 4 picks one Pre chord per bar. Root velocity
        // goes 70, 78, 86, 94 across the bars, and triad velocity rises from 58 to 103.
        for (var i = 0; i < 16; i++) // accords en noires en crescendo, basse à chaque mesure
        {
            var chord = Pre[i / 4];
            if (i % 4 == 0)
                yield return DemoKit.N(i * 96, 376, chord.Root, 70 + i * 2);
            foreach (var note in DemoKit.Chord(i * 96, 84, chord.Triad, 58 + i * 3))
                yield return note;
        }
    }

    /// <summary>
    /// One quarter-note root per bar under four short 48-tick triads, with the first triad of the
    /// bar at 100 and the rest at 80.
    /// </summary>
    private static IEnumerable<MidiNote> ChorusKeys()
    {
        for (var bar = 0; bar < 4; bar++)
        {
            yield return DemoKit.N(bar * 384, 96, Chorus[bar].Root, 92); // basse sur le premier temps
            for (var beat = 0; beat < 4; beat++)
                foreach (var note in DemoKit.Chord(bar * 384 + beat * 96, 48, Chorus[bar].Triad,
                    beat == 0 ? 100 : 80, shift: 12))
                    yield return note;
        }
    }

    /// <summary>
    /// Each Ending chord, C then D, is held 376 ticks with its root, one bar each.
    /// </summary>
    private static IEnumerable<MidiNote> EndKeys()
    {
        for (var bar = 0; bar < 2; bar++)
        {
            yield return DemoKit.N(bar * 384, 376, Ending[bar].Root, 80);
            foreach (var note in DemoKit.Chord(bar * 384, 376, Ending[bar].Triad, 85))
                yield return note;
        }
    }

    /// <summary>
    /// The last chord at 288 adds 31, 43 and 67, which sit whole octaves (multiples of 12) from
    /// triad notes, so the final chord is doubled across the range.
    /// </summary>
    private static FinalBeat PianoFinal()
    {
        var notes = new List<MidiNote>();
        notes.AddRange(DemoKit.Chord(0, 48, G.Triad, 112));
        notes.Add(DemoKit.N(0, 48, 43, 105));
        notes.AddRange(DemoKit.Chord(144, 48, G.Triad, 108));
        notes.Add(DemoKit.N(144, 48, 43, 100));
        notes.AddRange(DemoKit.Chord(288, 480, G.Triad, 115));
        notes.Add(DemoKit.N(288, 480, 31, 100));
        notes.Add(DemoKit.N(288, 480, 43, 105));
        notes.Add(DemoKit.N(288, 480, 67, 110));
        // Pédale tenue sur l'accord final.
        var pedal = DemoKit.Pedal((300, 766));
        return new FinalBeat { Notes = [.. notes], Controls = [.. pedal] };
    }

    // Accords tenus, une mesure chacun.
    private static IEnumerable<MidiNote> Held(Harmony[] chords, int velocity) =>
        chords.SelectMany((chord, bar) => DemoKit.Chord(bar * 384, 378, chord.Triad, velocity));

    /// <summary>
    /// Rises from 0 to 100 between ticks 768 and 1344, holds, then falls back to 0 by 1532, just
    /// before the 1536-tick loop repeats.
    /// </summary>
    private static IEnumerable<MidiControl> LeslieCurve() => // boule de Leslie qui s'accélère puis ralentit
        DemoKit.Ramp(1, 768, 1344, 0, 100, 12).Concat(DemoKit.Ramp(1, 1440, 1532, 100, 0, 12));

    /// <summary>
    /// A single G triad held for 768 ticks, the full length of the finals.
    /// </summary>
    private static FinalBeat OrganFinal() => new()
    {
        Notes = [.. DemoKit.Chord(0, 768, G.Triad, 85)],
    };

    /// <summary>
    /// Velocity grows by growth per bar: with the defaults, Pre gives 50, 61, 72, 83, while growth
    /// 0 keeps every bar at the same level.
    /// </summary>
    private static IEnumerable<MidiNote> Swell(Harmony[] chords, int velocity = 50, int growth = 11) =>
        chords.SelectMany((chord, bar) =>
            DemoKit.Chord(bar * 384, 378, chord.Triad, velocity + bar * growth, shift: 12));

    /// <summary>
    /// Bars 0 to 2 hold the Chorus triads. Bar 3 is C, matching Chorus[3], for half a bar, then a
    /// single note at 1344.
    /// </summary>
    private static IEnumerable<MidiNote> ChorusStrings()
    {
        for (var bar = 0; bar < 3; bar++)
            foreach (var note in DemoKit.Chord(bar * 384, 378, Chorus[bar].Triad, 64, shift: 12))
                yield return note;
        foreach (var note in DemoKit.Chord(1152, 192, C.Triad, 66, shift: 12))
            yield return note;
        yield return DemoKit.N(1344, 288, 74, 72);
    }

    /// <summary>
    /// Strings enter only on the last final hit at 288, holding for 480 ticks up to 768.
    /// </summary>
    private static FinalBeat StringsFinal()
    {
        var notes = new List<MidiNote>();
        notes.AddRange(DemoKit.Chord(288, 480, G.Triad, 92, shift: 12));
        notes.Add(DemoKit.N(288, 480, 79, 90));
        return new FinalBeat { Notes = [.. notes] };
    }

    // Chœur en blanches sur les accords du refrain.
    private static IEnumerable<MidiNote> ChorusChoir()
    {
        // Two half-bar chords per bar, with the second slightly softer (64, then 56).
        for (var bar = 0; bar < 4; bar++)
        {
            foreach (var note in DemoKit.Chord(bar * 384, 184, Chorus[bar].Triad, 64))
                yield return note;
            foreach (var note in DemoKit.Chord(bar * 384 + 192, 184, Chorus[bar].Triad, 56))
                yield return note;
        }
    }

    // Mélodie du refrain, 16 notes sur les 4 mesures.
    private static IEnumerable<MidiNote> Hook() =>
    [
        DemoKit.N(0, 88, 71, 95),
        DemoKit.N(96, 88, 74, 98),
        DemoKit.N(192, 42, 74, 85),
        DemoKit.N(240, 42, 76, 92),
        DemoKit.N(288, 88, 74, 90),
        DemoKit.N(384, 136, 74, 96),
        DemoKit.N(528, 42, 71, 84),
        DemoKit.N(576, 184, 69, 98),
        DemoKit.N(768, 88, 67, 92),
        DemoKit.N(864, 88, 71, 95),
        DemoKit.N(960, 42, 71, 84),
        DemoKit.N(1008, 42, 74, 92),
        DemoKit.N(1056, 88, 71, 90),
        DemoKit.N(1152, 184, 71, 100),
        DemoKit.N(1344, 88, 71, 88),
        DemoKit.N(1440, 88, 67, 86),
    ];

    /// <summary>
    /// The vibrato range lies on the long note from 576, and the bend starts 24 ticks after the
    /// held note at 1152.
    /// </summary>
    private static IEnumerable<MidiControl> HookCurves() // vibrato sur une tenue, flexion sur une autre
        => DemoKit.Vibrato(624, 764, 80).Concat(DemoKit.BendUpAndBack(1176, 48, 1332, 1));

    /// <summary>
    /// Each controller curve in SoloCurves lines up with a held note here: 96, 480, 864 and 1152.
    /// </summary>
    private static IEnumerable<MidiNote> Solo() =>
    [
        DemoKit.N(0, 42, 71, 92),
        DemoKit.N(48, 42, 74, 95),
        DemoKit.N(96, 138, 74, 105),
        DemoKit.N(240, 42, 74, 88),
        DemoKit.N(288, 88, 71, 92),
        DemoKit.N(384, 42, 67, 88),
        DemoKit.N(432, 42, 69, 90),
        DemoKit.N(480, 184, 72, 104),
        DemoKit.N(672, 88, 71, 90),
        // Remontée en doubles croches.
        DemoKit.N(768, 20, 67, 90),
        DemoKit.N(792, 20, 71, 94),
        DemoKit.N(816, 20, 74, 98),
        DemoKit.N(840, 20, 79, 102),
        DemoKit.N(864, 184, 79, 110),
        DemoKit.N(1056, 42, 78, 92),
        DemoKit.N(1104, 42, 76, 90),
        DemoKit.N(1152, 232, 74, 105),
        DemoKit.N(1392, 42, 69, 88),
        DemoKit.N(1440, 88, 66, 90),
    ];

    /// <summary>
    /// The bend from 102 sits inside the 138-tick note at 96, and the two vibratos run from 528 and
    /// 912 to the ends of the notes starting at 480 and 864. The final ramp starts from
    /// DemoKit.Bend(2) at 1152 and returns to 8192.
    /// </summary>
    private static IEnumerable<MidiControl> SoloCurves() => // flexion, deux vibratos, relâchement final
        DemoKit.BendUpAndBack(102, 48, 232, 2)
            .Concat(DemoKit.Vibrato(528, 664, 90))
            .Concat(DemoKit.Vibrato(912, 1048, 100))
            .Concat(DemoKit.Ramp(128, 1152, 1248, DemoKit.Bend(2), 8192, 6));

    /// <summary>
    /// Nothing plays before tick 288; the first two notes lead into the long note at 576.
    /// </summary>
    private static IEnumerable<MidiNote> EndLead() =>
    [
        DemoKit.N(288, 42, 74, 92),
        DemoKit.N(336, 42, 76, 95),
        DemoKit.N(384, 88, 74, 96),
        DemoKit.N(480, 88, 76, 98),
        DemoKit.N(576, 576, 79, 110), // le sol tenu jusqu'au bout
    ];

    /// <summary>
    /// Ends at 70, the value LeadFinal starts its ramp from, so the curve carries on without a
    /// jump.
    /// </summary>
    private static IEnumerable<MidiControl> EndLeadCurve() => DemoKit.Ramp(1, 672, 766, 0, 70, 8);

    /// <summary>
    /// Carries no notes, only controller events: the ramp continues 70 to 110 over ticks 0 to 360,
    /// then a 0 value at 384 resets it.
    /// </summary>
    private static FinalBeat LeadFinal() => new()
    {
        Controls =
        [
            .. DemoKit.Ramp(1, 0, 360, 70, 110, 8),
            new(384, 1, 0), // vibrato coupé à la fin
        ],
    };
}
