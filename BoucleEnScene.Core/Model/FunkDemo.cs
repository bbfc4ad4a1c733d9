namespace BoucleEnScene.Core.Model;

/// <summary>
/// The bundled sample song: an eight-track funk-soul piece with an intro, a groove,
/// a refrain, a break, a synth solo and an ending.
/// </summary>
internal static class FunkDemo
{
    private sealed record Harmony(int Root, int[] Voicing);

    // The verse vamp: Em9 → A13.
    private static readonly Harmony Em9 = new(28, [55, 59, 62, 66]);
    private static readonly Harmony A13 = new(33, [55, 59, 61, 66]);

    // The refrain: Cmaj9 → Bm7 → Am9 → D9.
    private static readonly Harmony Cmaj9 = new(36, [52, 55, 59, 62]);
    private static readonly Harmony Bm7 = new(35, [50, 54, 57, 62]);
    private static readonly Harmony Am9 = new(33, [48, 52, 55, 59]);
    private static readonly Harmony D9 = new(38, [54, 57, 60, 64]);

    // The two-chord vamp of the verse, solo and ending.
    private static readonly Harmony[] Vamp = [Em9, A13];

    // The refrain's own progression.
    private static readonly Harmony[] Chorus = [Cmaj9, Bm7, Am9, D9];

    private const int Intro = 0;
    private const int Groove = 1;
    private const int Refrain = 2;
    private const int Break = 3;
    private const int Solo = 4;
    private const int Fin = 5;

    public static Project Create()
    {
        // A 16th is 24 ticks, a bar 384.
        var project = DemoKit.Song(
            "Démo funk-soul", 104,
            ("Intro", 33),
            ("Groove", 21),
            ("Refrain", 9),
            ("Break", 5),
            ("Solo", 53),
            ("Fin", 3));

        var tracks = project.Tracks;

        // Only the drum track passes the extra trailing true argument.
        var drums   = DemoKit.Setup(tracks[0], "Batterie",      program: 0,  color: 5,  volume: 0.85f, pan: 0f, true);
        var bass    = DemoKit.Setup(tracks[1], "Basse slap",    program: 36, color: 9,  volume: 0.8f,  pan: 0f);
        var guitar  = DemoKit.Setup(tracks[2], "Guitare",       program: 27, color: 13, volume: 0.55f, pan: -0.5f);
        var clavinet = DemoKit.Setup(tracks[3], "Clavinet",      program: 7,  color: 17, volume: 0.55f, pan: 0.4f);
        var rhodes  = DemoKit.Setup(tracks[4], "Rhodes",        program: 4,  color: 37, volume: 0.65f, pan: -0.2f);
        var brass   = DemoKit.Setup(tracks[5], "Cuivres",       program: 61, color: 57, volume: 0.6f,  pan: 0.25f);
        var organ   = DemoKit.Setup(tracks[6], "Orgue",         program: 16, color: 49, volume: 0.4f,  pan: 0.1f);
        var synth   = DemoKit.Setup(tracks[7], "Synthé",        program: 81, color: 45, volume: 0.6f,  pan: 0.05f);

        // The scratched guitar opens the song and comes back in the verse, the solo and the ending.
        var scratched = DemoKit.Loop(guitar, "Guitare grattée", 2, Scratch(Vamp));

        // The intro: hi-hats with a kick, and the scratched guitar.
        drums.SetLoop(Intro, DemoKit.Loop(drums, "Charleston funk", 1, Hats()));

        guitar.SetLoop(Intro, scratched);

        // The verse: drums, bass, guitar, clavinet and organ.
        (Track Track, MidiLoop Loop)[] verse =
        [
            (drums,  DemoKit.Loop(drums, "Groove",      1, FunkBeat(openHat: false))),
            (bass,   DemoKit.Loop(bass,  "Basse slap",  2, Slap(Vamp))),
            (guitar, DemoKit.Clone(scratched, 0)),
            (clavinet, DemoKit.Loop(clavinet, "Riff clavinet", 2, ClavRiff())),
            (organ,  DemoKit.Loop(organ, "Orgue nappe",    2, Held(Vamp, 48)))
        ];

        foreach (var (track, loop) in verse)
        {
            track.SetLoop(Groove, loop);
        }

        // The refrain: the groove with an open hi-hat, the bass, the Rhodes, the horns
        // with their fall, and the guitar on the refrain chords.
        drums.SetLoop(Refrain, DemoKit.Loop(drums, "Groove ouvert", 1, FunkBeat(openHat: true)));
        bass.SetLoop(Refrain, DemoKit.Loop(bass, "Basse refrain", 4, Slap(Chorus)));
        rhodes.SetLoop(Refrain, DemoKit.Loop(rhodes, "Rhodes", 4, Anticipated(Chorus)));
        // The fall runs from tick 1464 to 1532 inside the 1536-tick loop, after the final long
        // stab that starts at 1440 (bar 3, tick 288).
        brass.SetLoop(Refrain, DemoKit.Loop(brass, "Cuivres", 4, Stabs(), Fall(1464, 1532)));
        guitar.SetLoop(Refrain, DemoKit.Loop(guitar, "Guitare refrain", 4, Scratch(Chorus)));

        // The break: drums and bass alone, two passes each, each closing on its own final beat.
        var drumsBreak = DemoKit.Loop(drums, "Break", 1, BreakBeat());
        // The crash lasts a full 384-tick bar while the kick is a single 16th, so the crash rings
        // through the whole closing bar.
        drumsBreak.Final = new FinalBeat { Notes = [DemoKit.N(0, 24, 36, 125), DemoKit.N(0, 384, 49, 125) /* crash */] };

        var bassBreak = DemoKit.Loop(bass, "Basse break", 1, BreakBass());
        bassBreak.Final = new FinalBeat { Notes = [DemoKit.N(0, 96, 28, 120), DemoKit.N(0, 96, 40, 110)] };
        foreach (var (track, loop) in new (Track Track, MidiLoop Loop)[]
                 { (drums, drumsBreak), (bass, bassBreak) })
        {
            // Each break loop plays twice before its final beat; the ending loops below use one
            // pass instead.
            loop.Passes = 2;
            track.SetLoop(Break, loop);
        }

        // The solo reuses the verse loops, the drums as they are and the others with an offset of 5.
        foreach (var (track, loop) in verse)
        {
            track.SetLoop(Solo, DemoKit.Clone(loop, track == drums ? 0 : 5));
        }

        // The synth solo on top.
        synth.SetLoop(Solo, DemoKit.Loop(synth, "Solo synthé", 4, SynthSolo(), SynthCurves()));

        // The ending: one pass each, most loops closing on a final beat.
        foreach (var (track, loop, final) in
            new (Track Track, MidiLoop Loop, FinalBeat? Final)[]
            {
                (drums,  DemoKit.Loop(drums, "Fin", 2, EndBeat()),                   DrumsFinal()),
                (bass,   DemoKit.Loop(bass,  "Basse fin", 2, Slap(Vamp)),            BassFinal()),
                (rhodes, DemoKit.Loop(rhodes, "Rhodes fin", 2, Anticipated(Vamp, last: false)),
                                                                                     RhodesFinal()),
                (brass,  DemoKit.Loop(brass, "Cuivres fin", 2, EndStabs()),          BrassFinal()),
                (guitar, DemoKit.Clone(scratched, 0), null),
                (synth,  DemoKit.Loop(synth, "Synthé fin", 2, SynthEnding()),        SynthFinal())
            })
        {
            // The scratched guitar has no final beat, so its loop keeps whatever Final it already
            // had.
            if (final is not null)
            {
                loop.Final = final;
            }
            loop.Passes = 1;
            track.SetLoop(Fin, loop);
        }


        return project;
    }

    // A kick, then sixteen closed hi-hat sixteenths accenting the "and" of each beat.
    private static IEnumerable<MidiNote> Hats()
    {
        yield return DemoKit.N(0, 24, 36, 100); // one kick under the intro
        for (var step = 0; step < 16; step++)
        {
            // step % 4 == 2 is the "and" of each beat and gets 92; other even steps get 70 and odd
            // steps 42.
            yield return DemoKit.N(step * 24, 12, 42, step % 4 == 2 ? 92 : step % 2 == 0 ? 70 : 42);
        }
    }

    // The groove: kicks, backbeat snares with ghost notes and sixteenth hi-hats; the open
    // variant swaps the fifteenth hi-hat for an open one.
    private static IEnumerable<MidiNote> FunkBeat(bool openHat)
    {
        yield return DemoKit.N(0, 24, 36, 118);
        yield return DemoKit.N(168, 24, 36, 92);
        yield return DemoKit.N(240, 24, 36, 104);
        yield return DemoKit.N(96, 24, 38, 112);
        yield return DemoKit.N(288, 24, 38, 114);
        foreach (var tick in new[] { 72, 216, 264, 360 })
        {
            // tick % 7 keeps the ghost velocities between 30 and 36; 72 gives 32, 216 gives 36,
            // 264 gives 35 and 360 gives 33.
            yield return DemoKit.N(tick, 24, 38, 30 + tick % 7); // the ghosts
        }
        for (var i = 0; i < 16; i++)
        {
            if (openHat && i == 14)
            {
                continue; // room for the open hi-hat
            }
            // Unlike Hats, the accent here falls on the downbeat of each beat (i % 4 == 0).
            yield return DemoKit.N(i * 24, 12, 42, i % 4 == 0 ? 88 : i % 2 == 0 ? 70 : 46);
        }
        if (openHat)
        {
            // Starts at 336, which is 14 × 24, the step skipped above, and lasts two 16ths to the
            // bar's end.
            yield return DemoKit.N(336, 48, 46, 82);
        }
    }

    // The break's kick and snare pattern.
    private static IEnumerable<MidiNote> BreakBeat()
    {
        foreach (var tick in new[] { 0, 72, 144 })
        {
            yield return DemoKit.N(tick, 24, 36, 116);
        }
        foreach (var tick in new[] { 96, 288 })
        {
            yield return DemoKit.N(tick, 24, 38, 114);
        }
        foreach (var tick in new[] { 240, 264, 336 })
        {
            // tick % 20 spreads the three snare hits: 240 gives 70, 264 gives 74 and 336 gives 86.
            yield return DemoKit.N(tick, 24, 38, 70 + tick % 20);
        }
        yield return DemoKit.N(360, 24, 36, 100);
    }

    // The groove bar, its first half repeated, then a descending tom fill.
    private static IEnumerable<MidiNote> EndBeat()
    {
        foreach (var note in FunkBeat(openHat: false))
        {
            yield return note;
        }
        foreach (var note in FunkBeat(false).Where(n => n.Start < 192))
        {
            // Only the first half-bar (Start < 192) is copied into the second bar at +384, leaving
            // ticks 576 to 767 free for the tom fill.
            yield return note.WithPosition(note.Start + 384, note.Length);
        }
        int[] toms = [50, 50, 47, 47, 45, 45, 41, 41];
        for (var i = 0; i < toms.Length; i++)
        {
            // Eight 16ths from 576 end exactly at 768, the end of the two-bar loop; velocities
            // climb from 80 to 115.
            yield return DemoKit.N(576 + i * 24, 24, toms[i], 80 + i * 5);
        }
    }

    private static FinalBeat DrumsFinal() => new()
    {
        Notes =
        [
            DemoKit.N(0, 24, 36, 125),
            DemoKit.N(0, 96, 49, 122),
            DemoKit.N(168, 24, 36, 115),
            DemoKit.N(168, 24, 38, 120),
            DemoKit.N(288, 24, 36, 125),
            DemoKit.N(288, 480, 57, 125),
            DemoKit.N(288, 24, 38, 118)
        ]
    };

    // The slap figure, one bar per chord: roots, octaves and fifths on the sixteenth grid.
    private static IEnumerable<MidiNote> Slap(Harmony[] chords)
    {
        (int At, int Fret, int Velocity)[] figure =
        [
            (0, 0, 118), (2, 12, 96), (3, 0, 60),
            (6, 7, 88), (7, 12, 104), (10, 0, 98),
            (12, 7, 86), (14, 12, 100)
        ];
        for (var bar = 0; bar < chords.Length; bar++)
        {
            foreach (var (at, fret, velocity) in figure)
            {
                // Each bar adds 384 and each figure step 24; for example step 7 of the second bar
                // is 384 + 168 = 552, pitch Root + 12.
                yield return DemoKit.N(bar * 384 + at * 24, 20, chords[bar].Root + fret, velocity);
            }
        }
    }

    // The break's bass line around the low E.
    private static IEnumerable<MidiNote> BreakBass()
    {
        foreach (var tick in new[] { 0, 72, 144 })
        {
            yield return DemoKit.N(tick, 22, 28, 118);
        }
        yield return DemoKit.N(96, 22, 40, 104);
        yield return DemoKit.N(240, 22, 38, 96);
        yield return DemoKit.N(264, 22, 40, 100);
        yield return DemoKit.N(288, 22, 43, 104);
        yield return DemoKit.N(336, 22, 45, 108);
        yield return DemoKit.N(360, 22, 28, 100);
    }

    // Low E hits, the last one held under a falling ramp.
    private static FinalBeat BassFinal() => new()
    {
        Notes =
        [
            DemoKit.N(0, 24, 28, 122),
            DemoKit.N(168, 24, 28, 115),
            DemoKit.N(288, 480, 28, 122)
        ],
        Controls = [.. DemoKit.Ramp(128, 384, 744, 8192, 0, 6)]
    };

    // Muted sixteenth chord scratches an octave up, accented on the "and" of each beat.
    private static IEnumerable<MidiNote> Scratch(Harmony[] chords)
    {
        for (var bar = 0; bar < chords.Length; bar++)
        {
            // Raising every voice by 12 semitones puts the scratch an octave above the Rhodes and
            // organ voicings of the same harmony.
            var voicing = chords[bar].Voicing.Select(p => p + 12).ToArray();
            for (var i = 0; i < 16; i++)
            {
                var accent = i % 4 == 2;
                // Accented scratches last a full 16th (24 ticks) at 92; the others are 8 ticks
                // with velocity 38, 42 or 46 cycling on i % 3.
                foreach (var note in DemoKit.Chord(bar * 384 + i * 24, accent ? 24 : 8,
                             voicing, accent ? 92 : 38 + i % 3 * 4))
                {
                    yield return note;
                }
            }
        }
    }

    // A two-bar clavinet riff on the sixteenth grid.
    private static IEnumerable<MidiNote> ClavRiff()
        => new (int Step, int Pitch, int Velocity)[]
        {
            (0, 64, 100), (3, 67, 90), (4, 69, 95), (6, 67, 80),
            (8, 64, 95), (11, 62, 85), (12, 64, 92), (14, 67, 88),
            (16, 69, 100), (19, 73, 88), (20, 71, 92), (22, 69, 80),
            (24, 67, 95), (27, 66, 85), (28, 64, 92), (30, 62, 88)
        }.Select(r => DemoKit.N(r.Step * 24, 22, r.Pitch, r.Velocity));

    // Each chord held for a whole bar.
    private static IEnumerable<MidiNote> Held(Harmony[] chords, int velocity)
        => chords.SelectMany((chord, bar) => DemoKit.Chord(bar * 384, 378,
            chord.Voicing, velocity));

    // Each chord pushed an eighth ahead of its bar, plus a short stroke on the and-of-2;
    // with last, the first chord comes back ahead of the loop's end.
    private static IEnumerable<MidiNote> Anticipated(Harmony[] chords, bool last = true)
    {
        for (var bar = 0; bar < chords.Length; bar++)
        {
            var voicing = chords[bar].Voicing;
            // For bar 0 this is -48, before the loop's start; that chord is not emitted below, so
            // no note starts before tick 0.
            var at = bar * 384 - 48;
            // The first chord is left out here because it already sounds from the scene's opening
            // downbeat; with last, it comes back ahead of the loop's end instead.
            if (bar > 0)
            {
                foreach (var note in DemoKit.Chord(at, 144, voicing, 88))
                {
                    yield return note;
                }
            }

            foreach (var note in DemoKit.Chord(bar * 384 + 144, 48,
                         voicing, 72))
            {
                yield return note;
            }
        }

        if (last)
        {
            // With four chords this lands at 1536 - 48 = 1488, one eighth before the loop wraps,
            // so the first chord is already sounding on the next downbeat.
            foreach (var note in DemoKit.Chord(chords.Length * 384 - 48, 144,
                         chords[0].Voicing, 88))
            {
                yield return note;
            }
        }
    }

    // Horn stabs on the refrain chords, an octave up without the lowest voice; the last
    // bar adds a longer chord.
    private static IEnumerable<MidiNote> Stabs()
    {
        for (var bar = 0; bar < 4; bar++)
        {
            // Skip(1) drops the lowest voice before the octave shift, so each stab has three
            // notes; for Cmaj9 that gives 67, 71 and 74.
            var voicing = Chorus[bar].Voicing.Skip(1).Select(p => p + 12).ToArray();
            foreach (var note in DemoKit.Chord(bar * 384 + 144, 38, voicing, 100))
            {
                yield return note;
            }

            foreach (var note in DemoKit.Chord(bar * 384 + 264, 24,
                         voicing, 90))
            {
                yield return note;
            }

            // Only the fourth bar of the refrain gets the longer closing stab, which is where the
            // fall in Create is placed.
            if (bar == 3)
            {
                foreach (var note in DemoKit.Chord(bar * 384 + 288, 92,
                             voicing, 110))
                {
                    yield return note;
                }
            }
        }
    }

    // The horns' fall.
    private static IEnumerable<MidiControl> Fall(int from, int to) => DemoKit.Ramp(128, from, to, 8192, 0, 6);

    // Two stabs per bar on the vamp chords.
    private static IEnumerable<MidiNote> EndStabs()
    {
        for (var bar = 0; bar < 2; bar++)
        {
            // Stabs over the two vamp chords, built the same way as in Stabs: lowest voice
            // dropped, the rest an octave up.
            var voicing = Vamp[bar].Voicing.Skip(1).Select(p => p + 12).ToArray();
            foreach (var note in DemoKit.Chord(bar * 384 + 144, 38,
                         voicing, 100))
            {
                yield return note;
            }

            foreach (var note in DemoKit.Chord(bar * 384 + 336, 38,
                         voicing, 96))
            {
                yield return note;
            }
        }
    }

    // The Rhodes' closing Em9 hits, the last one held over a low E with the pedal down.
    private static FinalBeat RhodesFinal() => new()
    {
        Notes =
        [
            ..DemoKit.Chord(0, 24, Em9.Voicing, 100),
            ..DemoKit.Chord(168, 24, Em9.Voicing, 96),
            ..DemoKit.Chord(288, 480, Em9.Voicing, 104),
            DemoKit.N(288, 480, 40, 96)
        ],
        Controls = [.. DemoKit.Pedal((300, 766))]
    };

    // The horns' closing Em9 hits, the last one held under the fall.
    private static FinalBeat BrassFinal()
    {
        // Same horn voicing as Stabs: lowest Em9 voice dropped, the rest an octave up.
        var voicing = Em9.Voicing.Skip(1).Select(p => p + 12).ToArray();
        return new FinalBeat
        {
            Notes =
            [
                ..DemoKit.Chord(0, 24, voicing, 118),
                ..DemoKit.Chord(168, 24, voicing, 112),
                ..DemoKit.Chord(288, 432, voicing, 122)
            ],
            Controls = [.. Fall(576, 720)]
        };
    }

    // The synth solo line.
    private static IEnumerable<MidiNote> SynthSolo()
        => [
            DemoKit.N(0, 44, 69, 96),
            DemoKit.N(48, 44, 72, 98),
            DemoKit.N(96, 144, 74, 110),
            DemoKit.N(240, 44, 72, 90),
            DemoKit.N(288, 44, 69, 92),
            DemoKit.N(336, 44, 67, 88),
            DemoKit.N(384, 192, 69, 104),
            DemoKit.N(624, 44, 76, 100),
            DemoKit.N(672, 92, 74, 96),
            DemoKit.N(768, 22, 69, 90),
            DemoKit.N(792, 22, 72, 92),
            DemoKit.N(816, 22, 74, 96),
            DemoKit.N(840, 22, 76, 100),
            DemoKit.N(864, 240, 81, 112),
            DemoKit.N(1104, 44, 79, 94),
            DemoKit.N(1152, 144, 76, 104),
            DemoKit.N(1296, 44, 74, 92),
            DemoKit.N(1344, 188, 69, 100)
        ];

    // The synth's ending line, closing on a long high B.
    private static IEnumerable<MidiNote> SynthEnding()
        => [
            DemoKit.N(192, 44, 74, 92),
            DemoKit.N(240, 44, 76, 96),
            DemoKit.N(288, 92, 79, 100),
            DemoKit.N(384, 144, 78, 104),
            DemoKit.N(528, 44, 76, 92),
            DemoKit.N(576, 92, 74, 94),
            DemoKit.N(672, 480, 83, 110)
        ];

    // The modulation swells in and the fall follows, then the modulation goes off.
    private static FinalBeat SynthFinal() => new()
    {
        Controls =
        [
            ..DemoKit.Ramp(1, 0, 192, 0, 100, 8),
            ..DemoKit.Ramp(128, 192, 360, 8192, 0, 6),
            new MidiControl(384, 1, 0)
        ]
    };

    // Bends and vibrato over the solo.
    private static IEnumerable<MidiControl> SynthCurves()
        => [
            ..DemoKit.BendUpAndBack(100, 24, 234, 2),
            ..DemoKit.Vibrato(432, 572, 90),
            ..DemoKit.Ramp(128, 864, 912, DemoKit.Bend(-2), 8192, 6),
            ..DemoKit.Vibrato(960, 1098, 110),
            ..DemoKit.Vibrato(1392, 1532, 100)
        ];
}
