/*
 * Handles the session's live side: computer keys, transport commands, edits to the loop grid,
 * loading and saving projects, and incoming MIDI. Every grid edit takes _modelLock, pushes a
 * GridState snapshot (RememberGrid, or CaptureGrid then PushGrid) before changing the model, then
 * tells the engine through FollowLoops, StopTrack or RefreshTracks and raises StructureChanged.
 * UndoGrid and RedoGrid move snapshots between two stacks capped at MaxGridHistory. Incoming MIDI
 * flows through OnMidi: realtime messages go to the clock, then learning, then each surface that
 * owns the port, and finally PlayLive, which picks the tracks that play the note. ReplaceProject
 * takes _saveLock and then _modelLock, resets history and fingerprints, reapplies associations and
 * migrates legacy bindings last.
 */
using System.Diagnostics;
using BoucleEnScene.Core.Audio;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Sync;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Apprentissage, clavier, instruments, transport, grille des boucles, projets et entrées MIDI.
/// </summary>
public sealed partial class LiveSession
{
    /// <summary>Fonction à associer au prochain contrôle reçu.</summary>
    public LearnTarget? LearnTarget { get; set; }

    /// <summary>Tant qu'il est armé, les signaux reçus servent d'exemple à l'apprentissage.</summary>
    public bool LearnMode { get; set; }

    /// <summary>
    /// Raised by HandleOsc only the first time a sender is refused on a port served by the
    /// Preferences OSC device, the controller that accepts only its own list of senders.
    /// </summary>
    public event Action? OscSenderRefused;

    /// <summary>
    /// Senders refused so far on a port of the Preferences OSC device, as text. The dictionary maps
    /// each refused address to the first port it was refused on, and ClearSurfaces empties it.
    /// </summary>
    public IReadOnlyList<string> RefusedOscSenders
    {
        get
        {
            // HandleOsc adds entries from the OSC receive callbacks, so reading needs the same
            // lock; the result is copied into a list before the lock is released.
            lock (_refusedOscSenders)
                return _refusedOscSenders.Where(s => IsOscOfPreferences(s.Value)).Select(s => s.Key.ToString()).ToList();
        }
    }

    /// <summary>
    /// Message of the first status whose controller accepts only its own list of senders, or null
    /// when no such controller has a status.
    /// </summary>
    public string? OscOfPreferencesState
        => ControllerStatuses.FirstOrDefault(s => s.Controller.OscAllowsOnlyItsList)?.Message;

    /// <summary>
    /// Traite une touche du clavier de l'ordinateur ; vrai si une surface l'a prise.
    /// </summary>
    public bool HandleKey(string key, bool pressed)
    {
        // Surfaces returns a copy, so the loop is not disturbed if surfaces are added or removed
        // meanwhile; the first surface that takes the key ends the search, so earlier surfaces
        // win.
        foreach (var surface in Surfaces)
            if (surface.HandleKey(key, pressed))
                return true;
        return false;
    }

    /// <summary>
    /// Hands a control action to ActionRequested subscribers; with no subscriber nothing happens.
    /// </summary>
    internal void RequestAction(ControlActionKind action)
        => ActionRequested?.Invoke(action);

    /// <summary>
    /// Lets code in the same assembly publish a text through the Message event.
    /// </summary>
    internal void Notify(string text) => Message?.Invoke(text);

    /// <summary>Piste qui reçoit le pilotage du clavier et des contrôleurs.</summary>
    public Track? LiveTarget
    {
        get
        {
            // An armed MIDI track takes priority over the selection; when several are armed, the
            // first in track order wins.
            var armed = Project.Tracks.FirstOrDefault(t => t.Kind == TrackKind.Midi && t.Armed);
            if (armed is not null)
                return armed;
            // TrackAt gives null for an out-of-range selection, so the result is null then, and
            // also when the selected track is audio.
            var track = TrackAt(SelectedTrack);
            return track?.Kind == TrackKind.Midi ? track : null;
        }
    }

    /// <summary>
    /// Run by the surface timer every 50 ms after a 100 ms delay, on a thread-pool thread. Each
    /// surface is refreshed on its own, so an exception in one is reported through Message and the
    /// others still update.
    /// </summary>
    private void UpdateSurfaces()
    {
        foreach (var surface in Surfaces)
        {
            try
            {
                surface.Update();
            }
            catch (Exception e)
            {
                Message?.Invoke(surface.Name + " : " + e.Message);
            }
        }
    }

    /// <summary>Charge une banque `.sf2` et en crée une instance par piste MIDI.</summary>
    public async Task LoadSoundFontAsync(string path)
    {
        // The bank is replaced only once loading succeeds; if it throws, the settings path, the
        // preview instrument and the track instruments are left as they were.
        SoundFont = await SoundFontBank.LoadAsync(path);
        Settings.SoundFontPath = path;
        // The preview instrument was built from the old bank; clearing it makes PreviewAsync build
        // a new one from this bank on next use.
        _previewInstrument = null;
        // Existing instances hold the old bank, so every track gets a new one from the new bank.
        foreach (var track in Project.Tracks)
        {
            // Clearing is needed first because AssignInstrument creates an instance only when none
            // exists; audio tracks end with null either way.
            track.Runtime.Instrument = null;
            AssignInstrument(track);
        }
    }

    /// <summary>
    /// Hors lecture, ramasse et compacte la mémoire laissée par un chargement, pour qu'une
    /// collecte ne tombe pas en pleine lecture.
    /// </summary>
    public void CollectLoadingGarbage()
    {
        // Forced, blocking, compacting collection of every generation; skipped while the engine
        // plays so the pause cannot fall during playback.
        if (!Engine.IsPlaying)
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>
    /// Donne à une piste MIDI une instance de la banque si elle n'en a pas, et lui applique son
    /// programme.
    /// </summary>
    public void AssignInstrument(Track track)
    {
        // Audio tracks, and every track while no bank is loaded, hold no instrument.
        if (track.Kind != TrackKind.Midi || SoundFont is null)
        {
            track.Runtime.Instrument = null;
            return;
        }

        // An existing instance is kept and only receives the program again.
        track.Runtime.Instrument ??= new SoundFontInstrument(SoundFont.SoundFont, SampleRate);
        ApplyProgram(track);
    }

    /// <summary>Aligne la voix ou le port de sortie d'une piste sur ses choix.</summary>
    public void ApplyProgram(Track track)
    {
        var instrument = track.Runtime.Instrument;
        // Drum tracks always use bank 0 with the track's program, on the track's effective
        // channel.
        var messages = SoundFontInstrument.ProgramMessages(track.EffectiveChannel,
            track.Drums ? 0 : track.Bank, track.Program);
        // For the internal instrument the sends are wrapped in a delegate given to Engine.Post
        // rather than made here; the message list is built beforehand and captured by the
        // delegate.
        if (track.Instrument == InstrumentKind.Internal && instrument is not null)
        {
            Engine.Post(() =>
            {
                foreach (var message in messages)
                    instrument.Send(message);
            });
        }
        else if (track.Instrument == InstrumentKind.External)
        {
            // External tracks send each message to the output port named by the track; when
            // GetOutput returns null the send is skipped.
            foreach (var message in messages)
                Ports.GetOutput(track.OutputPort)?.Send(message);
        }
    }

    // ------------------------------------------------------------- Transport

    public void TogglePlay()
    {
        // With an external clock, play and pause follow the incoming MIDI clock, so this toggle
        // does nothing; Stop below has no such guard.
        if (Settings.ClockMode == ClockMode.External)
            return;
        Engine.TogglePlay();
    }

    public void Stop() => Engine.Stop();

    public void SetTempo(double bpm) => Engine.SetTempo(bpm);

    public void SetSignature(TimeSignature signature) => Engine.SetSignature(signature);

    public void TapTempo()
    {
        // Tap returns null when it yields no tempo; the tempo changes only when it returns a
        // value.
        if (_tapTempo.Tap() is { } bpm)
            Engine.SetTempo(bpm);
    }

    public void ToggleMetronome() => Project.Metronome = !Project.Metronome;

    /// <summary>Active ou coupe l'overdub.</summary>
    public void ToggleOverdub() => Project.Overdub = !Project.Overdub;

    /// <summary>
    /// Coupe l'overdub s'il est actif ; sinon l'active et lance l'enregistrement de chaque piste
    /// MIDI armée à l'arrêt, dans sa première case vide à partir de la scène sélectionnée.
    /// </summary>
    public void ToggleRecord()
    {
        // With overdub on, the call only turns it off; recordings in progress are not stopped
        // here.
        if (Project.Overdub)
        {
            Project.Overdub = false;
            return;
        }

        Project.Overdub = true;

        var tracks = Project.Tracks;
        for (int index = 0; index < tracks.Count; index++)
        {
            var track = tracks[index];
            // Skips tracks that are not armed, audio tracks, and tracks already playing a slot
            // (None marks no playing slot).
            if (!track.Armed || track.Kind != TrackKind.Midi
                || track.Runtime.PlayingSlot != TrackRuntime.None)
                continue;
            // The search starts at the selected scene: with scene 2 selected, scenes 2 and 3
            // filled and 4 empty, the track records into scene 4; with no empty slot the track is
            // skipped.
            int scene = FindEmptySlot(track, SelectedScene);
            if (scene >= 0)
                StartRecording(index, scene, start: true);
        }
    }

    private int FindEmptySlot(Track track, int from)
    {
        // Math.Max turns a negative start into 0; the result is -1 when every slot from there on
        // holds a loop.
        for (int scene = Math.Max(0, from); scene < Project.Scenes.Count; scene++)
            if (track.GetLoop(scene) is null)
                return scene;
        return -1;
    }

    /// <summary>Déclenche la boucle d'une case, ou enregistre si la piste est armée.</summary>
    public void TriggerSlot(int trackIndex, int scene)
    {
        var track = TrackAt(trackIndex);
        if (track is null)
            return;

        var loop = track.GetLoop(scene);
        var runtime = track.Runtime;
        if (loop is not null)
        {
            // Stops the track when, with the transport stopped, this slot is already pending (a
            // second press cancels the launch), or when this slot is the one recording (a press
            // ends recording). Any other press on a filled slot launches its loop.
            if ((!Engine.IsPlaying && runtime.PendingSlot == scene)
                || (runtime.PlayingSlot == scene && runtime.Recording))
            {
                Engine.StopTrack(track);
            }
            else
            {
                Engine.LaunchLoop(track, scene, record: false, start: false);
            }
        }
        else if (track.Armed && track.Kind == TrackKind.Midi)
        {
            // An empty slot on an armed MIDI track starts recording with start: false, whereas
            // ToggleRecord passes start: true.
            StartRecording(trackIndex, scene, start: false);
        }
        else
        {
            // An empty slot on any other track acts as a stop button for that track.
            Engine.StopTrack(track);
        }

        // The selection moves to the pressed slot whichever branch ran.
        SelectedTrack = trackIndex;
        SelectedScene = scene;
    }

    /// <summary>Démarre l'enregistrement d'une piste MIDI vers la case demandée.</summary>
    public void StartRecording(int trackIndex, int scene, bool start = true)
    {
        var track = TrackAt(trackIndex);
        if (track is null)
            return;
        // CreateMidiLoop returns the MIDI loop already in the slot, so recording then goes into
        // it; it returns null only for a missing or audio track, and nothing is launched.
        if (CreateMidiLoop(trackIndex, scene, Project.RecordLengthBars) is null)
            return;
        Engine.LaunchLoop(track, scene, record: true, start: start);
    }

    /// <summary>Crée une boucle MIDI vide dans la case demandée.</summary>
    public MidiLoop? CreateMidiLoop(int trackIndex, int scene, int bars)
    {
        var track = TrackAt(trackIndex);
        if (track is null || track.Kind != TrackKind.Midi)
            return null;
        lock (_modelLock)
        {
            if (track.GetLoop(scene) is MidiLoop existing)
                return existing;
            // The snapshot is taken only when a new loop is really created, and before it is set.
            RememberGrid();
            // Lengths below one bar count as one: with 1920 ticks per bar, 2 bars give 3840 ticks
            // and 0 bars give 1920.
            var loop = new MidiLoop
            {
                Name = $"{track.Name} {scene + 1}",
                Color = track.Color,
                LengthTicks = Math.Max(1, bars) * Engine.ChosenSignature.TicksPerBar,
            };
            track.SetLoop(scene, loop);
            return loop;
        }
    }

    /// <summary>Installe ou retire la boucle d'une case.</summary>
    public void SetLoop(int trackIndex, int scene, Loop? loop)
    {
        var track = TrackAt(trackIndex);
        if (track is null)
            return;
        lock (_modelLock)
        {
            // Removing the loop of the playing slot stops the track first; putting a loop into a
            // playing slot does not stop it.
            if (loop is null && track.Runtime.PlayingSlot == scene)
                Engine.StopTrack(track);
            RememberGrid();
            track.SetLoop(scene, loop);
        }
    }

    public void DeleteLoop(int trackIndex, int scene)
    {
        var track = TrackAt(trackIndex);
        if (track is null || track.GetLoop(scene) is null)
            return;
        // A playing or pending slot is stopped before the model lock is taken and before the
        // snapshot.
        if (track.Runtime.PlayingSlot == scene || track.Runtime.PendingSlot == scene)
            Engine.StopTrack(track);
        lock (_modelLock)
        {
            RememberGrid();
            track.SetLoop(scene, null);
        }
    }

    public void DuplicateLoop(int trackIndex, int scene, bool clone = false)
    {
        var track = TrackAt(trackIndex);
        if (track?.GetLoop(scene) is not { } source)
            return;
        lock (_modelLock)
        {
            // The state is captured before a scene may be added, so one undo removes both the new
            // scene and the copy; it is pushed only after success, so a refused scene leaves
            // history untouched.
            var state = CaptureGrid();
            // The copy goes to the first empty slot after the source: source in scene 1, scene 2
            // full and 3 empty gives 3; with none empty a scene is appended and the last index
            // used.
            int target = FindEmptySlot(track, scene + 1);
            if (target < 0)
            {
                if (!AddSceneUnlocked())
                    return;
                target = Project.Scenes.Count - 1;
            }
            PushGrid(state);
            // A clone stays linked to its source, a duplicate is independent.
            track.SetLoop(target, clone ? source.CreateClone() : source.Duplicate());
        }
        StructureChanged?.Invoke();
    }

    /// <summary>Coupe le lien entre une boucle et ses clones.</summary>
    public void DetachLoop(int trackIndex, int scene)
    {
        var source = TrackAt(trackIndex)?.GetLoop(scene);
        if (source is null)
            return;
        // The link is cut under the model lock but with no snapshot, so grid undo does not restore
        // it.
        lock (_modelLock)
            source.Detach();
    }

    /// <summary>Déplace, ou copie si <paramref name="copy"/>, une boucle d'une case à l'autre.</summary>
    public string? MoveLoop(int fromTrack, int fromScene, int toTrack, int toScene, bool copy,
                            bool clone = false)
    {
        // Indexes are turned into objects at once, then the reference-based overload does the
        // work.
        if (TrackAt(fromTrack)?.GetLoop(fromScene) is not { } loop
            || TrackAt(toTrack) is not { } target)
            return null;
        return MoveLoop(loop, target, toScene, copy, clone);
    }

    /// <summary>
    /// Pourquoi une boucle ne peut pas aller sur une case, sans la déplacer : audio ou MIDI, et
    /// case occupée pour une copie ou un clone. <c>null</c> si elle le peut.
    /// </summary>
    public string? MoveLoopRefusal(Loop loop, Track target, int toScene, bool copy, bool clone = false)
    {
        // Refused when exactly one of the two is MIDI: the loop being MIDI must match the target
        // being a MIDI track.
        if (loop is MidiLoop != (target.Kind == TrackKind.Midi))
        {
            return loop is MidiLoop
                ? "Une boucle MIDI ne peut aller que sur une piste MIDI."
                : "Une boucle audio ne peut aller que sur une piste audio.";
        }
        // Only copies and clones need an empty slot; a plain move onto a filled slot is allowed
        // and swaps the two loops.
        if ((copy || clone) && target.GetLoop(toScene) is { } there)
        {
            return (clone ? "Clone annulé : la case contient déjà « " : "Copie annulée : la case contient déjà « ")
                + there.Name + " »." + (clone ? " Clonez sur une case vide." : " Copiez sur une case vide.");
        }
        return null;
    }

    /// <summary>
    /// Déplace, copie ou clone une boucle dans une case choisie par un glisser-déposer.
    /// <para>Clone : comme une copie, mais les deux boucles restent liées — corriger
    /// l'une corrige l'autre.</para>
    /// </summary>
    public string? MoveLoop(Loop loop, Track target, int toScene, bool copy, bool clone = false)
    {
        // From here a clone follows the copy path in every step except what is placed in the
        // target slot.
        copy |= clone;
        Track track;
        int fromScene;
        Loop? obstacle;
        lock (_modelLock)
        {
            // The loop is looked up again under the lock because the grid may have changed since
            // the drag began.
            if (FindLoop(loop) is not { } found)
                return "La boucle n'est plus dans la grille.";
            (track, fromScene) = found;
            // The unsigned cast rejects a negative scene and one past the end in a single test; an
            // invalid target returns null with no message.
            if (!Project.Tracks.Contains(target) || (uint)toScene >= (uint)Project.Scenes.Count)
                return null;
            if (track == target && fromScene == toScene)
                return null;
            if (MoveLoopRefusal(loop, target, toScene, copy, clone) is { } refusal)
                return refusal;
            // For a move the loop already at the target goes back to the source slot, so moving A
            // onto B swaps them; for a copy it is overwritten.
            obstacle = target.GetLoop(toScene);
            RememberGrid();
            target.SetLoop(toScene, clone ? loop.CreateClone() : copy ? loop.Duplicate() : loop);
            if (!copy)
                track.SetLoop(fromScene, obstacle);
        }
        // Copies leave the source slot and its playback as they were, so the engine needs no
        // update.
        if (copy)
            return null;

        // Sur la même piste, les deux cases s'échangent en gardant chacune son cycle.
        if (track == target)
        {
            // On one track the engine swaps the two slots' playback state instead of stopping
            // anything.
            Engine.SwapSlots(track, fromScene, toScene);
            return null;
        }

        var runtime = track.Runtime;
        // Across tracks, each side whose slot was playing or pending is stopped at once; the moved
        // loop is passed only when its slot was playing, and the same rule applies to the
        // displaced loop on the target.
        if (runtime.PlayingSlot == fromScene || runtime.PendingSlot == fromScene)
            Engine.StopTrackNow(track, runtime.PlayingSlot == fromScene ? loop : null);
        var targetRuntime = target.Runtime;
        if (targetRuntime.PlayingSlot == toScene || targetRuntime.PendingSlot == toScene)
            Engine.StopTrackNow(target, targetRuntime.PlayingSlot == toScene ? obstacle : null);
        return null;
    }

    /// <summary>La piste et la case d'une boucle dans la grille, ou <c>null</c> si elle n'y est plus.</summary>
    public (Track Track, int Scene)? FindLoop(Loop loop)
    {
        foreach (var track in Project.Tracks)
        {
            // Array.IndexOf matches through the loop's Equals; the first track holding it wins.
            int scene = Array.IndexOf(track.Slots, loop);
            if (scene >= 0)
                return (track, scene);
        }
        return null;
    }

    /// <summary>Importe un `.wav` ou `.aif` dans la case audio demandée.</summary>
    public async Task<AudioLoop> ImportAudioAsync(int trackIndex, int scene, string path)
    {
        var data = await AudioFileLoader.LoadAsync(path);
        // The tempo guess gets the path, the duration, the current tempo and the chosen signature.
        double bpm = AudioFileLoader.GuessBpm(path, data.DurationSeconds, Engine.Bpm, Engine.ChosenSignature);
        // Length in quarter notes, rounded and at least 1: a 4-second file at 120 bpm gives 4 ×
        // 120 / 60 = 8 quarters, that is 8 × Ppq ticks.
        int quarters = Math.Max(1, (int)Math.Round(data.DurationSeconds * bpm / 60.0));
        // Without a track at that index, colour 45 is used; SetLoop then does nothing and the loop
        // is still returned.
        var loop = new AudioLoop
        {
            Name = Path.GetFileNameWithoutExtension(path),
            FilePath = Path.GetFullPath(path),
            OriginalBpm = bpm,
            LengthTicks = quarters * Timing.Ppq,
            Data = data,
            Color = TrackAt(trackIndex)?.Color ?? 45,
        };
        SetLoop(trackIndex, scene, loop);
        return loop;
    }

    /// <summary>Lance l'écoute d'un fichier avant import.</summary>
    public async Task<string?> PreviewAsync(string path, int bank, int program, bool loop)
    {
        // The extension is lower-cased so that .MID and .Midi are also treated as MIDI files.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".mid" or ".midi")
        {
            if (SoundFont is null)
                return "Pas de SoundFont : choisissez un fichier .sf2 dans Affichage › Préférences pour écouter les boucles MIDI.";
            var midi = MidiFileIO.Import(path, Engine.ChosenSignature, out bool drums);
            _previewInstrument ??= new SoundFontInstrument(SoundFont.SoundFont, SampleRate);
            // Drum files play on channel 9 (the tenth channel, percussion in General MIDI) with
            // bank and program 0; other files use channel 0 and the chosen voice.
            int channel = drums ? 9 : 0;
            int previewBank = drums ? 0 : bank, previewProgram = drums ? 0 : program;
            // The closure captures this local, not the field, so it keeps the instrument the
            // preview was started with.
            var instrument = _previewInstrument;
            Engine.Post(() =>
            {
                foreach (var message in SoundFontInstrument.ProgramMessages(channel, previewBank, previewProgram))
                    instrument.Send(message);
            });
            Engine.PreviewMidi(midi, instrument, channel, loop);
        }
        else
        {
            Engine.PreviewAudio(await AudioFileLoader.LoadAsync(path), loop);
        }
        return null;
    }

    public void StopPreview() => Engine.StopPreview();

    public void SetPreviewLoop(bool loop) => Engine.SetPreviewLoop(loop);

    /// <summary>Change la voix de l'écoute MIDI déjà chargée.</summary>
    public void SetPreviewInstrument(int bank, int program)
    {
        if (_previewInstrument is not { } instrument)
            return;
        Engine.Post(() =>
        {
            // Only channel 0 is changed, the channel used for non-drum previews, so a drum preview
            // on channel 9 keeps its voice.
            foreach (var message in SoundFontInstrument.ProgramMessages(0, bank, program))
                instrument.Send(message);
        });
    }

    public void Tick()
    {
        // Hands the project and the current tempo to the warp service on each call.
        _warp.Update(Project, Engine.Bpm);
    }

    public Track? TrackAt(int index)
    {
        var tracks = Project.Tracks; // Instantané de la liste des pistes.
        // The unsigned cast rejects negative indexes and indexes past the end in one comparison.
        return (uint)index < (uint)tracks.Count ? tracks[index] : null;
    }

    /// <summary>Position par identité de référence.</summary>
    private static int IndexOf<T>(IReadOnlyList<T> items, T item) where T : class
    {
        // Compares by reference so that an overridden Equals cannot match a different object.
        for (int i = 0; i < items.Count; i++)
            if (ReferenceEquals(items[i], item))
                return i;
        return -1;
    }
    public Track? AddTrack(TrackKind kind)
    {
        Track track;
        lock (_modelLock)
        {
            if (Project.Tracks.Count >= Project.MaxTracks)
            {
                Message?.Invoke("Un projet a au plus 256 pistes.");
                return null;
            }
            // Colours cycle through the palette: the ninth track (count 8) gets palette[0], which
            // is 5.
            int[] palette = [5, 9, 13, 21, 33, 45, 49, 57];
            int count = Project.Tracks.Count;
            // The new track gets one slot per existing scene.
            track = new Track
            {
                Kind = kind,
                Name = $"Piste {count + 1}",
                Color = palette[count % palette.Length],
                Slots = new Loop[Project.Scenes.Count],
            };
            RememberGrid();
            Project.AddTrack(track);
        }
        // Instrument, engine refresh and event run after the lock is released.
        AssignInstrument(track);
        Engine.RefreshTracks();
        StructureChanged?.Invoke();
        return track;
    }

    public void RemoveTrack(int index)
    {
        lock (_modelLock)
        {
            // The track is resolved under the lock so the index matches the list being changed.
            if (TrackAt(index) is not { } track)
                return;
            RememberGrid();
            Project.RemoveTrack(track);
        }
        Engine.RefreshTracks();
        StructureChanged?.Invoke();
    }

    /// <summary>Déplace une piste par glisser-déposer.</summary>
    public void MoveTrack(int from, int to)
    {
        if (TrackAt(from) is { } track && TrackAt(to) is { } target)
            MoveTrack(track, target);
    }

    /// <summary>Déplace une piste par glisser-déposer, désignée par référence plutôt que par
    /// un index qui aurait pu changer entre-temps.</summary>
    public void MoveTrack(Track track, Track target)
    {
        int from, to;
        lock (_modelLock)
        {
            var tracks = Project.Tracks;
            // Both indexes are found again under the lock, by reference, so a list changed since
            // the caller looked cannot move the wrong track.
            from = IndexOf(tracks, track);
            to = IndexOf(tracks, target);
            if (from < 0 || to < 0 || from == to)
                return;
            RememberGrid();
            Project.MoveTrack(from, to);
        }
        Engine.RefreshTracks();
        // The selection is remapped through Project.MovedIndex with the same from and to as the
        // move.
        SelectedTrack = Project.MovedIndex(SelectedTrack, from, to);
        StructureChanged?.Invoke();
    }

    /// <summary>Déplace une scène par glisser-déposer.</summary>
    public void MoveScene(int from, int to)
    {
        var scenes = Project.Scenes;
        if ((uint)from < (uint)scenes.Count && (uint)to < (uint)scenes.Count)
            MoveScene(scenes[from], scenes[to]);
    }

    /// <summary>Déplace une scène par glisser-déposer, désignée par référence plutôt que par
    /// un index qui aurait pu changer entre-temps.</summary>
    public void MoveScene(Scene scene, Scene target)
    {
        int from, to;
        lock (_modelLock)
        {
            var scenes = Project.Scenes;
            from = IndexOf(scenes, scene);
            to = IndexOf(scenes, target);
            if (from < 0 || to < 0 || from == to)
                return;
            RememberGrid();
            var tracks = Project.Tracks;
            // Each track's Slots array, as it stood before the move, is kept so FollowLoops can
            // compare it with the array after.
            var before = tracks.Select(t => t.Slots).ToArray();
            Project.MoveScene(from, to);
            for (int trackIndex = 0; trackIndex < tracks.Count; trackIndex++)
                Engine.FollowLoops(tracks[trackIndex], before[trackIndex], tracks[trackIndex].Slots);
        }
        SelectedScene = Project.MovedIndex(SelectedScene, from, to);
        StructureChanged?.Invoke();
    }

    /// <summary>Supprime une scène entière. Refuse la dernière, pour ne jamais avoir une grille vide.</summary>
    public bool RemoveScene(int index)
    {
        lock (_modelLock)
        {
            // Refuses an index out of range and the removal of the only scene.
            if ((uint)index >= (uint)Project.Scenes.Count || Project.Scenes.Count == 1)
                return false;
            RememberGrid();
            var tracks = Project.Tracks;
            var before = tracks.Select(t => t.Slots).ToArray();
            Project.RemoveScene(index);
            for (int trackIndex = 0; trackIndex < tracks.Count; trackIndex++)
                Engine.FollowLoops(tracks[trackIndex], before[trackIndex], tracks[trackIndex].Slots);
        }
        // Removing an earlier scene shifts the selection down: 5 scenes, scene 3 selected,
        // removing 1 gives 2. Removing the selected last scene (4 of 5) gives 3; removing the
        // selected scene elsewhere keeps the index, which now shows the following scene.
        if (SelectedScene > index || SelectedScene >= Project.Scenes.Count)
            SelectedScene--;
        StructureChanged?.Invoke();
        return true;
    }

    public void AddScene()
    {
        lock (_modelLock)
        {
            var state = CaptureGrid();
            // The state is pushed only when the scene was really added, so a refusal at the limit
            // leaves history as it was.
            if (!AddSceneUnlocked())
                return;
            PushGrid(state);
        }
        StructureChanged?.Invoke();
    }

    /// <summary>
    /// Callers hold _modelLock; Project.Normalize runs after each added scene.
    /// </summary>
    private bool AddSceneUnlocked()
    {
        if (Project.Scenes.Count >= Project.MaxScenes)
        {
            Message?.Invoke("Un projet a au plus 1024 scènes.");
            return false;
        }
        Project.AddScene(new Scene { Name = $"Scène {Project.Scenes.Count + 1}" });
        Project.Normalize();
        return true;
    }
    /// <summary>
    /// Stopwatch timestamp of the newest undo (or redo) snapshot, 0 when the stack is empty.
    /// </summary>
    public long GridUndoTime { get { lock (_modelLock) return _gridUndo.Count > 0 ? _gridUndo[^1].Time : 0; } }

    public long GridRedoTime { get { lock (_modelLock) return _gridRedo.Count > 0 ? _gridRedo[^1].Time : 0; } }

    /// <summary>
    /// Captures the track list, each track's Slots array, the scene list and a Stopwatch timestamp.
    /// </summary>
    private GridState CaptureGrid()
    {
        var tracks = Project.Tracks.ToArray();
        return new GridState(tracks,
            tracks.Select(t => t.Slots).ToArray(),
            Project.Scenes.ToArray(),
            Stopwatch.GetTimestamp());
    }

    private void RememberGrid()
    {
        PushGrid(CaptureGrid());
    }

    /// <summary>
    /// History is capped at MaxGridHistory by dropping the oldest snapshot, and any new edit clears
    /// the redo stack.
    /// </summary>
    private void PushGrid(GridState state)
    {
        _gridUndo.Add(state);
        if (_gridUndo.Count > MaxGridHistory)
            _gridUndo.RemoveAt(0);
        _gridRedo.Clear();
    }

    public bool UndoGrid() => StepGrid(_gridUndo, _gridRedo);

    public bool RedoGrid() => StepGrid(_gridRedo, _gridUndo);

    /// <summary>
    /// Pops the newest state, pushes the current grid onto the other stack directly (not through
    /// PushGrid, which would clear redo), then restores the popped one.
    /// </summary>
    private bool StepGrid(List<GridState> from, List<GridState> to)
    {
        var restoredTracks = new List<Track>();
        lock (_modelLock)
        {
            if (from.Count == 0)
                return false;
            var state = from[^1];
            from.RemoveAt(from.Count - 1);
            to.Add(CaptureGrid());

            Project.Tracks = state.Tracks;
            Project.Scenes = state.Scenes;
            for (int trackIndex = 0; trackIndex < state.Tracks.Length; trackIndex++)
            {
                var track = state.Tracks[trackIndex];
                // The track's position in the snapshot just taken: a track present now gets
                // FollowLoops from its current slots to the restored ones; a track absent now,
                // such as one whose removal is undone, is collected and gets its instrument after
                // the lock.
                int current = Array.IndexOf(to[^1].Tracks, track);
                var slots = state.Slots[trackIndex];
                track.Slots = slots;
                if (current >= 0)
                    Engine.FollowLoops(track, to[^1].Slots[current], slots);
                else
                    restoredTracks.Add(track);
            }
            Project.Normalize();
        }
        foreach (var track in restoredTracks)
            AssignInstrument(track);
        Engine.RefreshTracks();
        StructureChanged?.Invoke();
        return true;
    }

    public void ToggleLoop(int trackIndex, int scene)
    {
        var track = TrackAt(trackIndex);
        if (track?.GetLoop(scene) is null)
            return;
        var runtime = track.Runtime;
        // A press stops only while playing, and only when this slot is pending, or playing without
        // a stop already pending; otherwise it launches.
        bool stop = Engine.IsPlaying
                    && (runtime.PendingSlot == scene || (runtime.PlayingSlot == scene && !runtime.PendingStop));
        if (!stop)
        {
            Engine.LaunchLoop(track, scene);
        }
        else if (!runtime.Recording && Settings.ClockMode != ClockMode.External
                 && Project.Tracks.All(t =>
                     t == track || (t.Runtime.PlayingSlot == TrackRuntime.None && t.Runtime.PendingSlot == TrackRuntime.None)))
        {
            // When this is the only active track, not recording and on the internal clock, the
            // whole transport stops instead of just the track.
            Engine.Stop();
        }
        else
        {
            Engine.StopTrack(track);
        }
    }

    public void LaunchScene(int scene)
    {
        Engine.LaunchScene(scene);
        // The selection follows the launched scene.
        SelectedScene = scene;
    }

    public void StopTrack(int trackIndex)
    {
        if (TrackAt(trackIndex) is { } track)
            Engine.StopTrack(track);
    }

    public void StopAll() => Engine.StopAllLoops();

    // ------------------------------------------------------------- Projet

    public void NewProject(DemoStyle? demo = null)
        => ReplaceProject(demo is { } style ? Demos.Create(style) : Project.CreateDefault(), null);

    public async Task OpenProjectAsync(string path)
    {
        // The project is read, repairs are reported and audio is loaded before it replaces the
        // current one; LastProject is set only when all of that succeeds.
        var project = ProjectSerializer.Load(path, out var repairs);
        ReportRepairs(repairs);
        await LoadAudioAsync(project);
        ReplaceProject(project, path, repaired: repairs.Count > 0);
        Settings.LastProject = path;
    }

    public async Task RecoverAutosaveAsync(ProjectAutosave.Info info)
    {
        // Throws when autosave is off, before anything changes.
        var project = (Autosave ?? throw new InvalidOperationException("Sauvegarde automatique désactivée.")).Load(out var repairs);
        ReportRepairs(repairs);
        await LoadAudioAsync(project);
        ReplaceProject(project, info.ProjectPath, recovered: true);
    }

    private void ReportRepairs(IReadOnlyList<string> repairs)
    {
        if (repairs.Count > 0)
            Message?.Invoke("Projet endommagé, réparé à l'ouverture : " + string.Join(", ", repairs) + ".");
    }

    private async Task LoadAudioAsync(Project project)
    {
        // Loops that already hold data are skipped; a failed load is reported and leaves the loop
        // without data, without stopping the others.
        foreach (var loop in project.Tracks.SelectMany(t => t.Slots).OfType<AudioLoop>())
        {
            if (loop.Data is not null)
                continue;
            try
            {
                loop.Data = await AudioFileLoader.LoadAsync(loop.FilePath);
            }
            catch (Exception e)
            {
                Message?.Invoke($"Audio introuvable : {loop.FilePath} ({e.Message})");
            }
        }
    }

    public void SaveProject(string path)
    {
        lock (_saveLock)
        {
            var project = Project;
            // The project name is taken from the file name, without extension.
            project.Name = Path.GetFileNameWithoutExtension(path);
            ProjectSerializer.Save(project, path);
            ProjectPath = path;
            // The fingerprint is recorded after the save so CheckModified compares against what
            // was written; the autosave copy is then deleted.
            _savedFingerprint = ProjectSerializer.Fingerprint(project);
            IsModified = false;
            DeleteAutosave();
        }
        Settings.LastProject = path;
    }

    /// <summary>
    /// Compare l'empreinte du projet à celle du dernier enregistrement, et fait une copie
    /// automatique au plus une fois par <see cref="AutosaveInterval"/>.
    /// </summary>
    public bool CheckModified(bool autosave = true)
    {
        lock (_saveLock)
        {
            var project = Project;
            var fingerprint = ProjectSerializer.Fingerprint(project);
            // Byte-by-byte comparison with the fingerprint of the last save.
            IsModified = !fingerprint.AsSpan().SequenceEqual(_savedFingerprint);
            if (!IsModified)
            {
                // Back at the saved state, an existing autosave copy is deleted.
                if (_autosavedFingerprint.Length > 0)
                    DeleteAutosave();
            }
            else if (autosave && Autosave is { } save
                     && !fingerprint.AsSpan().SequenceEqual(_autosavedFingerprint)
                     && Stopwatch.GetElapsedTime(_lastAutosave) >= AutosaveInterval)
            {
                // Written only when autosave is on, the state differs from the last copy, and
                // AutosaveInterval has passed since the previous one.
                save.Write(project, ProjectPath);
                _autosavedFingerprint = fingerprint;
                _lastAutosave = Stopwatch.GetTimestamp();
            }
            return IsModified;
        }
    }

    /// <summary>Retire l'image du projet ouvert quand la copie automatique est désactivée.</summary>
    public void StopAutosave()
    {
        lock (_saveLock)
        {
            DeleteAutosave();
            Autosave = null;
        }
    }

    private void DeleteAutosave()
    {
        Autosave?.Delete();
        _autosavedFingerprint = [];
    }

    private void ReplaceProject(Project project, string? path, bool recovered = false, bool repaired = false)
    {
        lock (_saveLock)
        {
            lock (_modelLock)
            {
                Project = project;
                ProjectPath = path;
                _gridUndo.Clear();
                _gridRedo.Clear();
            }
            // Projet sans associations : on lui donne celles du fichier par défaut.
            if (_controllersLoaded)
                project.Associations ??= LoadDefaultAssociations();
            // A recovered project keeps its autosave copy on disk; only the remembered fingerprint
            // is reset, so the next change writes a new copy.
            if (recovered) _autosavedFingerprint = [];
            else DeleteAutosave();
            // Une image n'a pas d'emplacement connu : elle reste un projet neuf au premier Ctrl+S.
            _savedFingerprint = recovered || repaired ? [] : ProjectSerializer.Fingerprint(project);
            // Recovered or repaired projects start as modified, against an empty saved
            // fingerprint.
            IsModified = recovered || repaired;
        }
        // Instruments and the engine get the new project outside both locks.
        foreach (var track in project.Tracks)
            AssignInstrument(track);
        Engine.LoadProject(project);
        SelectedTrack = 0;
        SelectedScene = 0;
        if (_controllersLoaded)
        {
            // Associations are rebuilt under _hardwareLock only once controller files have been
            // loaded.
            lock (_hardwareLock)
                ApplyAssociations();
            AssociationsChanged?.Invoke();
        }
        // Liaisons héritées de l'ancien format : à faire après le branchement des contrôleurs.
        MoveProjectBindings();
        StructureChanged?.Invoke();
    }

    // --------------------------------------------------------- Connexions

    private void OnMidi(string port, MidiMessage message, long timestamp)
    {
        // Active Sensing : ignoré.
        if (message.Status == MidiMessage.ActiveSensing)
            return;
        // Non-realtime messages are announced before any handling, learning included; realtime and
        // song position messages never reach subscribers.
        if (!message.IsRealtime)
            MidiReceived?.Invoke(port, message);

        // Realtime and song position messages only drive the clock, and only from the chosen clock
        // port in external mode; they never reach surfaces or tracks.
        if (message.IsRealtime || message.Status == MidiMessage.SongPosition)
        {
            // En horloge externe, le port d'horloge pilote le transport.
            if (Settings.ClockMode == ClockMode.External && port == Settings.ClockInput)
                Clock.Handle(message, timestamp);
            return;
        }

        // Only note-on and control change messages are learned; other messages go on to the
        // surfaces.
        if (LearnMode && LearnTarget is not null &&
            (message.IsNoteOn || message.IsControlChange))
        {
            Learn(port, message, LearnTarget);
            return;
        }

        // Surfaces are tried in order; the first owner that handles the message ends processing.
        foreach (var surface in Surfaces)
        {
            if (!surface.OwnsInput(port))
                continue;
            if (surface.Handle(message))
                return;
        }

        // Channel messages no surface took are played on tracks.
        if (message.IsChannelMessage)
            PlayLive(message, timestamp, port);
    }

    /// <summary>Joue une note sur les pistes armées, ou à défaut sur la piste sélectionnée.</summary>
    public void PlayLive(MidiMessage message, long timestamp, string? port = null)
    {
        int channel = message.Channel;
        if (message.IsNote)
        {
            int note = message.Data1;
            // The shift is stored at note-on so the matching note-off uses it even if Octave
            // changed meanwhile: note 60 pressed at Octave 1 sounds 72, and its release still
            // targets 72 after Octave goes back to 0.
            if (message.IsNoteOn)
                _liveTranspose[channel, note] = Octave * 12;
            int shifted = note + _liveTranspose[channel, note];
            // Shifted notes outside 0–127 are dropped: note 120 at Octave 1 would be 132.
            if (shifted is < 0 or > 127)
                return;
            message = message with { Data1 = (byte)shifted };
        }

        var tracks = Project.Tracks;

        // Les pistes à entrée propre qui écoutent ce port et ce canal passent d'abord.
        if (port is not null)
        {
            // Plusieurs pistes peuvent écouter le même canal.
            bool routed = false;
            // Every MIDI track with its own input that listens to this port and channel receives
            // the message; if any does, the armed and selected tracks do not.
            for (int index = 0; index < tracks.Count; index++)
            {
                var track = tracks[index];
                if (track.Kind == TrackKind.Midi && track.HasOwnInput && track.ListensTo(port, channel))
                {
                    routed = true;
                    SendLive(track, message, timestamp);
                }
            }
            if (routed)
                return;
        }

        // Without a port, as for the computer keyboard, armed tracks with their own input are
        // included too.
        bool armed = false;
        for (int index = 0; index < tracks.Count; index++)
        {
            var track = tracks[index];
            if (track.Kind == TrackKind.Midi && track.Armed
                                            && (port is null || !track.HasOwnInput))
            {
                armed = true;
                SendLive(track, message, timestamp);
            }
        }
        // The selected MIDI track plays only when no armed track took the message.
        if (!armed && TrackAt(SelectedTrack) is { Kind: TrackKind.Midi } selected
                   && (port is null || !selected.HasOwnInput))
            SendLive(selected, message, timestamp);
    }

    private void SendLive(Track track, MidiMessage message, long timestamp)
    {
        bool sustain = message.IsControlChange && message.Data1 == MidiControl.Sustain; // Le moteur gère la pédale.
        // External tracks get the message on their own channel at their output port, except
        // sustain; the engine then receives every message, whatever the instrument.
        if (track.Instrument == InstrumentKind.External && !sustain)
            Ports.GetOutput(track.OutputPort)?.Send(message.WithChannel(track.Channel));
        Engine.SendLive(track, message, timestamp);
    }
}
