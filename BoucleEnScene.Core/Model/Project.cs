namespace BoucleEnScene.Core.Model;

/// <summary>
/// Everything that is saved.
/// </summary>
public sealed class Project
{
    public const int DefaultTrackCount = 8;
    public const int DefaultSceneCount = 5;
    public const int MaxTracks = 256;
    public const int MaxScenes = 1024;

    /// <summary>
    /// Tracks and scenes are replaced wholesale (rather than mutated) whenever they change, so
    /// that a snapshot read by the realtime playback thread never observes a collection still
    /// being edited. The element objects themselves can be mutated directly.
    /// </summary>
    public IReadOnlyList<Track> Tracks
    {
        get => Volatile.Read(ref _tracks);
        // Copying with ToArray means a caller keeping the list it passed cannot change the
        // published snapshot.
        set => Volatile.Write(ref _tracks, (value ?? Array.Empty<Track>()).ToArray());
    }

    public IReadOnlyList<Scene> Scenes
    {
        get => Volatile.Read(ref _scenes);
        set => Volatile.Write(ref _scenes, (value ?? Array.Empty<Scene>()).ToArray());
    }

    /// <summary>Where the panels and windows lie, and the grid zoom.</summary>
    public Workspace? Workspace { get; set; }

    /// <summary>Bars captured by a punch-in; the length of every loop it produces.</summary>
    public int RecordLengthBars
    {
        get => _recordLengthBars;
        set => _recordLengthBars = Math.Clamp(value, 1, 64);
    }

    public QuantizeSettings RecordQuantize
    {
        get => _recordQuantize;
        set => _recordQuantize = value ?? new QuantizeSettings();
    }

    public bool Metronome { get; set; }
    public bool MetronomeWhileRecording { get; set; }
    public float MetronomeVolume
    {
        get => _metronomeVolume;
        set => _metronomeVolume = Bounds.Clamp(value, 0f, 1f, _metronomeVolume);
    }

    /// <summary>Bars of metronome sounded after pressing record, before the first note counts.</summary>
    public const int MaxCountInBars = 2;

    /// <summary>Default off, for projects saved before the count-in existed.</summary>
    public int CountInBars
    {
        get => _countInBars;
        set => _countInBars = Math.Clamp(value, 0, MaxCountInBars);
    }

    /// <summary>
    /// Whether a recording layers onto the take already there. Off by default.
    /// </summary>
    public bool Overdub { get; set; }

    public IReadOnlyList<Mapping.MidiBinding> Bindings
    {
        get => Volatile.Read(ref _bindings);
        set => Volatile.Write(ref _bindings, (value ?? Array.Empty<Mapping.MidiBinding>()).ToArray());
    }

    /// <summary>
    /// The MIDI play-side associations, or <c>null</c> when there are none.
    /// Replaced wholesale, the <see cref="Bindings"/> rule again: the realtime thread's snapshot
    /// must never see a collection still being edited.
    /// </summary>
    public IReadOnlyList<AssociationSource>? Associations
    {
        get => Volatile.Read(ref _associations);
        // Null stays null, unlike the other lists, which turn null into an empty array.
        set => Volatile.Write(ref _associations, value?.ToArray());
    }

    /// <summary>
    /// One blank project: eight tracks, the first a drum kit, five scenes, 120 BPM.
    /// </summary>
    public static Project CreateDefault()
    {
        // Eight colours for eight default tracks; the modulo only matters if the track count
        // grows.
        int[] colors = [5, 9, 13, 21, 33, 45, 49, 57];   // a row of the Launchpad's spectrum
        return new Project
        {
            Tracks = Enumerable.Range(0, DefaultTrackCount).Select(i => new Track
            {
                Name = i == 0 ? "Batterie" : $"Piste {i + 1}",
                Color = colors[i % colors.Length],
                Drums = i == 0,
                Program = i == 0 ? 0 : (i - 1) * 8,
                Slots = new Loop[DefaultSceneCount],
            }).ToArray(),
            Scenes = Enumerable.Range(0, DefaultSceneCount).Select(i => new Scene { Name = $"Scène {i + 1}" }).ToArray(),
        };
    }

    public void AddTrack(Track track)
    {
        // Appending through Replace keeps the add from being lost if another edit publishes at the
        // same time.
        Replace(ref _tracks, tracks => [.. tracks, track]);
    }

    public void RemoveTrack(Track track)
    {
        Replace(ref _tracks, tracks => tracks.Where(t => t != track).ToArray());
    }

    /// <summary>
    /// Indices are not checked; an out-of-range from or to throws from the list calls inside Moved.
    /// </summary>
    public void MoveTrack(int from, int to) => Replace(ref _tracks, tracks => Moved(tracks, from, to));

    /// <summary>
    /// Moves a scene row. Row indices are scene addresses (<see cref="Loop"/> slots, playback,
    /// MIDI learn), so the tracks' slots must move in the same breath as the scene itself.
    /// </summary>
    public void MoveScene(int from, int to)
    {
        // Scenes and slots are published separately, so a reader between the two can see the new
        // scene order with the old slots.
        Replace(ref _scenes, scenes => Moved(scenes, from, to));
        // A track added before Normalize may be short of rows: it takes one slot per scene first.
        foreach (var track in Tracks)
        {
            track.EnsureSlots(Scenes.Count);
            track.Slots = Moved(track.Slots, from, to);
        }
    }

    private static T[] Moved<T>(T[] items, int from, int to)
    {
        var list = items.ToList();
        // Removing first then inserting at to gives the final index to, matching MovedIndex.
        var item = list[from];
        list.RemoveAt(from);
        list.Insert(to, item);
        return list.ToArray();
    }

    /// <summary>
    /// The <see cref="Moved{T}"/> permutation applied to an index: where the item that was at
    /// <paramref name="index"/> lands. <paramref name="from"/> itself moves to <paramref name="to"/>;
    /// if it moves up, the items between close ranks below it; if it moves down, they move up.
    /// </summary>
    public static int MovedIndex(int index, int from, int to)
    {
        if (index == from) return to;
        // Example: from 1 to 3, items at 2 and 3 shift to 1 and 2.
        if (from < to && index > from && index <= to) return index - 1;
        // Example: from 3 to 1, items at 1 and 2 shift to 2 and 3.
        if (to < from && index >= to && index < from) return index + 1;
        return index;
    }

    public void AddScene(Scene scene) => Replace(ref _scenes, scenes => [.. scenes, scene]);

    /// <summary>Scene removal shifts row slots up, so the clips drop with the row.</summary>
    public void RemoveScene(int index)
    {
        // A track shorter than the removed index is left alone, since it has no slot at that row.
        Replace(ref _scenes, scenes => scenes.Where((_, i) => i != index).ToArray());
        foreach (var track in Tracks)
            if (index < track.Slots.Length)
                track.Slots = track.Slots.Where((_, i) => i != index).ToArray();
    }

    public void UpdateBindings(Func<IReadOnlyList<Mapping.MidiBinding>, IEnumerable<Mapping.MidiBinding>> change)
    {
        // The change function may run more than once if another edit publishes between the read
        // and the swap, so it must have no side effects.
        Replace(ref _bindings, bindings => change(bindings).ToArray());
    }

    /// <summary>
    /// Publishes a new version of a snapshot array. Later versions build on the one currently
    /// published, so an edit landing while a previous one is in flight is not lost.
    /// </summary>
    private static void Replace<T>(ref T[] field, Func<T[], T[]> change)
    {
        T[] current;
        // Retries until no other writer replaced the array between the read and the
        // compare-exchange.
        do
            current = Volatile.Read(ref field);
        while (Interlocked.CompareExchange(ref field, change(current), current) != current);
    }

    /// <summary>
    /// Ensures the project is self-consistent after loading: every track's slots match the
    /// current scene count (a track added later starts with none).
    /// </summary>
    public void Normalize()
    {
        // Run after loading, once Tracks and Scenes are set, so every track's slots are sized to
        // the scene count.
        var sceneCount = Scenes.Count;
        foreach (var track in Tracks)
            track.EnsureSlots(sceneCount);
    }

    private string _name = "Sans titre";
    private double _bpm = Timing.DefaultBpm;
    /// <summary>
    /// The project's time signature. Defaults to <see cref="TimeSignature.Common"/>.
    /// </summary>
    public TimeSignature TimeSignature { get; set; } = TimeSignature.Common;
    private float _masterVolume = 0.8f;
    private float _masterPan;
    private Track[] _tracks = Array.Empty<Track>();
    private Scene[] _scenes = Array.Empty<Scene>();
    private int _recordLengthBars = 2;
    private float _metronomeVolume = 0.35f;
    private QuantizeSettings _recordQuantize = new();
    private int _countInBars;
    private Mapping.MidiBinding[] _bindings = Array.Empty<Mapping.MidiBinding>();
    private AssociationSource[]? _associations;

    public string Name
    {
        get => _name;
        set => _name = value ?? "";
    }

    public double Bpm
    {
        get => _bpm;
        set => _bpm = Timing.ClampBpm(value);
    }

    public float MasterVolume
    {
        get => _masterVolume;
        set => _masterVolume = Bounds.Clamp(value, 0f, 1f, _masterVolume);
    }

    public float MasterPan
    {
        get => _masterPan;
        set => _masterPan = Bounds.Clamp(value, -1f, 1f, _masterPan);
    }

    /// <summary>The grid a loop launch waits for. Defaults to one bar.</summary>
    public LaunchQuantization LaunchQuantization { get; set; } = LaunchQuantization.Bar;

    /// <summary>Whether a recording lands on this project's grid. On by default.</summary>
    public bool QuantizeOnRecord { get; set; } = true;
}
