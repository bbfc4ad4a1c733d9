using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.ViewModels;

/// <summary>Property editor for a MIDI or audio loop, with its own undo history.</summary>
public sealed partial class LoopEditorViewModel : ObservableObject
{
    /// <summary>
    /// Resolutions of [Q]. The 1/16 note is the default.
    /// Stored as ticks (1/96 of a quarter note).
    /// </summary>
    public static readonly Option<int>[] SnapChoices =
    [
        new(96, "1/4"),
        new(48, "1/8"),
        new(24, "1/16"),
        new(12, "1/32"),
        new(32, "1/8 T"),
        new(16, "1/16 T"),
        new(1, "Libre"),
    ];

    private readonly MainWindowViewModel _main;

    public LoopEditorViewModel(MainWindowViewModel main)
    {
        _main = main;
        Snap = SnapChoices[2];
    }

    public int TrackIndex { get; private set; } = -1;
    public int Scene { get; private set; } = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MidiLoop), nameof(AudioLoop), nameof(IsMidi), nameof(IsAudio),
        nameof(HasLoop), nameof(Name), nameof(LengthBeats), nameof(LengthBars), nameof(Passes),
        nameof(Transposition), nameof(CanTranspose), nameof(Color), nameof(OriginalBpm), nameof(IsWarp),
        nameof(Gain), nameof(Title))]
    private Loop? loop;

    /// <summary>
    /// The undo and redo availability is re-evaluated because each loop's content has its own
    /// history.
    /// </summary>
    partial void OnLoopChanged(Loop? value)
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    public MidiLoop? MidiLoop => Loop as MidiLoop;
    public AudioLoop? AudioLoop => Loop as AudioLoop;
    public bool IsMidi => Loop is MidiLoop;
    public bool IsAudio => Loop is AudioLoop;
    public bool HasLoop => Loop is not null;
    public IReadOnlyList<ColorChoice> Colors => _main.ColorChoices;

    [ObservableProperty] private string cloneInfo = "";
    [ObservableProperty] private double playhead = -1;   // beats, relative to the loop in progress
    [ObservableProperty] private int loopVersion;        // bumps when the notes or the pedal change
    [ObservableProperty] private bool pedalHeld;         // live sustain pedal
    [ObservableProperty] private UInt128 liveKeys;       // live keys, in the editor's view (+transposition ⇒ shift; -transposition ⇒ unshift)
    [ObservableProperty] private Option<int> snap;

    public string Title => Loop is null ? "Sélectionnez une boucle (double-clic sur un slot vide d'une piste MIDI pour en créer une)"
        : $"{NameOr(_main.Session.Project.Scenes.ElementAtOrDefault(Scene)?.Name, $"Scène {Scene + 1}")} - {NameOr(_main.Session.TrackAt(TrackIndex)?.Name, $"Piste {TrackIndex + 1}")}";
    private static string NameOr(string? name, string fallback) => string.IsNullOrWhiteSpace(name) ? fallback : name;
    public void RefreshTitle() => OnPropertyChanged(nameof(Title));

    /// <summary>Text typed in a box, shown once more before the stored value replaces it.</summary>
    private readonly Dictionary<string, string> _typed = [];

    // —— Name ——

    public string Name
    {
        get => Loop?.Name ?? "";
        set
        {
            if (Loop is null || Loop.Name == value) return;
            RecordUndo("name");
            Loop.Name = value;
            OnPropertyChanged();
        }
    }

    // —— Signature ——

    public TimeSignature Signature => _main.TimeSignature;

    // —— Length ——

    public double LengthBars
    {
        // The value is rounded to three decimals for display; with 384 ticks per bar, 96 ticks
        // shows as 0.25.
        get => Loop is null ? 0 : Math.Round((double)Loop.LengthTicks / Signature.TicksPerBar, 3);
        set
        {
            if (Loop is null || value <= 0) return;
            // The bar count converts to whole ticks, so a fraction finer than one tick is lost.
            var ticks = (int)Math.Round(value * Signature.TicksPerBar);
            if (ticks == Loop.LengthTicks) return;
            RecordUndo("length");
            Loop.LengthTicks = ticks;
            LoopVersion++;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LengthBeats));
        }
    }

    /// <summary>The length depends on the signature: it is redisplayed when it changes.</summary>
    public void NotifySignatureChanged()
    {
        OnPropertyChanged(nameof(Signature));
        OnPropertyChanged(nameof(LengthBars));
    }

    public double LengthBeats
    {
        get => Loop is null ? 0 : (double)Loop.LengthTicks / Timing.Ppq;
        set
        {
            if (Loop is null || value <= 0) return;
            // 96 ticks make one beat, so 1.5 beats gives 144 ticks.
            var ticks = (int)Math.Round(value * Timing.Ppq);
            if (ticks == Loop.LengthTicks) return;
            RecordUndo("length");
            Loop.LengthTicks = ticks;
            LoopVersion++;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LengthBars));
        }
    }

    // —— Number of passes ——

    /// <summary>Number of loops before the end (<c>null</c> = infinite). Empty, "∞" or "0" mean infinite;
    /// anything else that is not a positive number keeps the current value.</summary>
    public string Passes
    {
        get => _typed.GetValueOrDefault(nameof(Passes)) ?? Loop?.Passes?.ToString() ?? "";
        set
        {
            if (Loop is null) return;
            var typed = value?.Trim() ?? "";
            // "0" counts as infinite as well; an unparsable or negative entry keeps the current
            // value.
            var passes = typed is "" or "∞" or "0" ? null
                : int.TryParse(typed, out var n) && n > 0 ? n : Loop.Passes;
            if (passes != Loop.Passes)
            {
                RecordUndo(null);
                Loop.Passes = passes;
            }
            ShowStored(nameof(Passes), typed);
        }
    }

    // —— Transposition (MIDI loops only, except played on the drums) ——

    /// <summary>The transposition in semitones, "-2", "3" or "+5" (empty on an audio loop).</summary>
    public string Transposition
    {
        get => _typed.GetValueOrDefault(nameof(Transposition))
               ?? (MidiLoop?.Transpose is { } t ? t <= 0 ? $"{t}" : $"+{t}" : "");
        set
        {
            if (MidiLoop is not { } loop) return;
            var typed = value?.Trim() ?? "";
            var transpose = typed == "" ? 0
                : int.TryParse(typed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
                    ? Math.Clamp(n, -24, 24) : loop.Transpose;
            if (transpose != loop.Transpose)
            {
                RecordUndo(null);
                loop.Transpose = transpose;
            }
            ShowStored(nameof(Transposition), typed);
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTranspose))] private bool drumKeys;

    /// <summary>Drum tracks end up on the drums: the loop is never transposed when it plays there.</summary>
    public bool CanTranspose => IsMidi && !DrumKeys;

    /// <summary>Shows the typed text once more, then the stored value, so that the box is rewritten with it.</summary>
    private void ShowStored(string property, string typed) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The typed text is raised first so the binding sees a changed value; raising only the
            // stored value could leave a rejected entry such as "abc" in the box.
            _typed[property] = typed;
            OnPropertyChanged(property);
            _typed.Remove(property);
            OnPropertyChanged(property);
        });

    // —— Color ——

    public ColorChoice? Color
    {
        get => Colors.FirstOrDefault(c => c.Index == Loop?.Color);
        set
        {
            if (Loop is null || value is null || Loop.Color == value.Index) return;
            RecordUndo("color");
            Loop.Color = value.Index;
            OnPropertyChanged();
            LoopVersion++;
        }
    }

    /// <summary>Repainted elsewhere (e.g. in the scene): the editor redisplays the color.</summary>
    public void ColorChanged()
    {
        OnPropertyChanged(nameof(Color));
        LoopVersion++;
    }

    // —— Audio loop ——

    public double OriginalBpm
    {
        get => AudioLoop?.OriginalBpm ?? 0;
        set
        {
            if (AudioLoop is not { } a || value < Timing.MinBpm || value > Timing.MaxBpm || value == a.OriginalBpm) return;
            RecordUndo("bpm");
            // Same musical length: the sample is one loop long, that is the rule of an audio loop.
            var beats = (double)a.LengthTicks / Timing.Ppq * value / a.OriginalBpm;
            a.OriginalBpm = value;
            if (a.Data is { } data) data.Stretched = null;    // the stretch depends on the rate and the original tempo
            a.LengthTicks = Math.Max(Timing.Ppq, (int)Math.Round(beats) * Timing.Ppq);
            OnPropertyChanged();
            OnPropertyChanged(nameof(LengthBeats));
            OnPropertyChanged(nameof(LengthBars));
        }
    }

    public bool IsWarp
    {
        get => AudioLoop?.Warp == WarpMode.Warp;
        set
        {
            if (AudioLoop is not { } a || IsWarp == value) return;
            RecordUndo(null);
            a.Warp = value ? WarpMode.Warp : WarpMode.Repitch;
            OnPropertyChanged();
        }
    }

    public double Gain
    {
        get => AudioLoop?.Gain ?? 1f;
        set
        {
            if (AudioLoop is not { } a || Math.Abs(a.Gain - value) < 0.000001) return;
            RecordUndo("gain");
            a.Gain = (float)value;
            OnPropertyChanged();
        }
    }

    // —— Selected loop ——

    /// <summary>Shows the loop of a cell (or none) in the editor.</summary>
    public void Show(int track, int scene, Loop? loop)
    {
        TrackIndex = track;
        Scene = scene;
        // The drum state is set before the loop so that CanTranspose is correct when the loop is
        // raised.
        DrumKeys = _main.Session.TrackAt(track)?.PlaysDrums ?? false;
        Loop = loop;
        OnPropertyChanged(nameof(Title));
    }

    // —— Note commands ——

    [RelayCommand] private void Quantize()
    {
        if (MidiLoop is not { } loop) return;
        RecordUndo(null);
        var settings = _main.Session.Project.RecordQuantize;
        // The loop length is passed so notes quantized near the end can wrap within the loop.
        loop.Update(notes => notes.Select(n => Quantizer.Apply(n, settings, loop.LengthTicks)));
    }

    [RelayCommand] private void Unquantize()
    {
        RecordUndo(null);
        MidiLoop?.Update(notes => notes.Select(n => n.Unquantized()));
    }

    [RelayCommand] private void Clear()
    {
        RecordUndo(null);
        // The final beat is cleared together with the notes and controls, all under one undo step.
        if (MidiLoop is { } loop) loop.Final = null;
        MidiLoop?.Update(_ => Array.Empty<MidiNote>());
        MidiLoop?.UpdateControls(_ => Array.Empty<MidiControl>());
    }

    [RelayCommand] private void DoubleLength()
    {
        if (MidiLoop is not { } loop) return;
        RecordUndo(null);
        loop.DoubleLength();
        OnPropertyChanged(nameof(LengthBeats));
        OnPropertyChanged(nameof(LengthBars));
    }

    // —— Undo / redo ——

    /// <summary>One history per cell (a clone shares its source's), bounded.</summary>
    private const int MaxHistory = 200;
    private readonly ConditionalWeakTable<object, History> _histories = new();
    /// <summary>
    /// The history is keyed on the shared content, so clones share one history; the weak table lets
    /// it go when that content is collected.
    /// </summary>
    private History? CurrentHistory => Loop is null ? null
        : _histories.GetValue(Loop.ContentKey, _ => new History());

    private sealed record Snapshot(Loop Cell, string? Name, int Color, int LengthTicks, int? Passes,
        int Transpose, MidiNote[]? Notes, MidiControl[]? Controls, FinalBeat? Final,
        double OriginalBpm, WarpMode Warp, float Gain)
    {
        /// <summary>Moment of the capture, in <see cref="Stopwatch"/> ticks.</summary>
        public long Time { get; } = Stopwatch.GetTimestamp();
    }

    private static Snapshot Capture(Loop loop) => loop switch
    {
        MidiLoop m => new(m, m.Name, m.Color, m.LengthTicks, m.Passes, m.Transpose,
            m.Notes, m.Controls, m.Final, 0, WarpMode.Warp, 1),
        AudioLoop a => new(a, a.Name, a.Color, a.LengthTicks, a.Passes, 0, null, null, null,
            a.OriginalBpm, a.Warp, a.Gain),
        _ => new(loop, loop.Name, loop.Color, loop.LengthTicks, loop.Passes, 0, null, null, null, 0, WarpMode.Warp, 1),
    };

    private static void Restore(Loop loop, Snapshot snapshot)
    {
        loop.Name = snapshot.Name;
        loop.Color = snapshot.Color;
        loop.LengthTicks = snapshot.LengthTicks;
        // Passes and transposition belong to the cell, not the shared content, so they are
        // restored only when the snapshot was taken from a cell with this same content.
        if (snapshot.Cell.ContentKey == loop.ContentKey)
        {
            snapshot.Cell.Passes = snapshot.Passes;
            if (snapshot.Cell is MidiLoop ms) ms.Transpose = snapshot.Transpose;
        }
        if (loop is MidiLoop m)
        {
            m.Final = snapshot.Final;
            if (snapshot.Notes is { } notes) m.Update(_ => notes);
        }
        if (loop is MidiLoop mc && snapshot.Controls is { } controls) mc.UpdateControls(_ => controls);
        if (loop is AudioLoop a)
        {
            // The stretched sample is dropped only when the original tempo actually changes, since
            // it depends on that tempo.
            if (a.OriginalBpm != snapshot.OriginalBpm && a.Data is { } data) data.Stretched = null;
            a.OriginalBpm = snapshot.OriginalBpm;
            a.Warp = snapshot.Warp;
            a.Gain = snapshot.Gain;
        }
    }

    /// <summary>Keeps the state of the selected loop before a change. <c>null</c> kind = never coalesced
    /// (a toolbar button); otherwise, one second of edits of the same kind share a single undo.</summary>
    public void RecordUndo(string? kind)
    {
        if (Loop is null || CurrentHistory is not { } history) return;
        var now = Stopwatch.GetTimestamp();
        // Edits of the same kind within one second reuse the snapshot already taken, so one drag
        // or burst of typing undoes in one step. The kind and time are still updated, so a steady
        // stream keeps coalescing.
        var coalesce = kind is not null && kind == history.LastKind
                       && Stopwatch.GetElapsedTime(history.LastTimestamp, now) < TimeSpan.FromSeconds(1);
        history.LastKind = kind;
        history.LastTimestamp = now;
        if (coalesce) return;

        history.Undo.Add(Capture(Loop));
        // The oldest step is dropped once the history holds more than 200 entries.
        if (history.Undo.Count > MaxHistory) history.Undo.RemoveAt(0);
        // A new edit makes the redo branch unreachable.
        history.Redo.Clear();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Capture time of the latest undo (or redo) step of the selected loop, 0 when there is none.</summary>
    public long UndoTime => CurrentHistory?.Undo is [.., { } last] ? last.Time : 0;
    public long RedoTime => CurrentHistory?.Redo is [.., { } last] ? last.Time : 0;

    /// <summary>Raised after an undo or a redo has restored the selected loop.</summary>
    public event Action? Restored;

    [RelayCommand(CanExecute = nameof(CanUndo))] private void Undo() => Step(h => h.Undo, h => h.Redo);
    private bool CanUndo() => CurrentHistory is { Undo.Count: > 0 };
    [RelayCommand(CanExecute = nameof(CanRedo))] private void Redo() => Step(h => h.Redo, h => h.Undo);
    private bool CanRedo() => CurrentHistory is { Redo.Count: > 0 };

    private void Step(Func<History, List<Snapshot>> from, Func<History, List<Snapshot>> to)
    {
        if (Loop is not { } loop || CurrentHistory is not { } history || from(history).Count == 0) return;
        var stack = from(history);
        // The current state is pushed on the opposite stack before restoring, so the step can be
        // reversed.
        to(history).Add(Capture(loop));
        Restore(loop, stack[^1]);
        stack.RemoveAt(stack.Count - 1);
        // This breaks coalescing, so the next edit after an undo or redo always records a fresh
        // snapshot.
        history.LastKind = null;
        LoopVersion++;
        foreach (var property in new[] { nameof(Name), nameof(LengthBars), nameof(LengthBeats),
                     nameof(Passes), nameof(Transposition), nameof(Color), nameof(OriginalBpm),
                     nameof(IsWarp), nameof(Gain) })
            OnPropertyChanged(property);
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        Restored?.Invoke();
    }

    private sealed class History
    {
        public string? LastKind;
        public long LastTimestamp;
        public readonly List<Snapshot> Undo = [];
        public readonly List<Snapshot> Redo = [];
    }

    // —— Preview of a typed key ——

    /// <summary>With the transposition, the keys played are shifted: the pitch of the instruments that
    /// play them must be shifted as much, or they do not sound. 0 while on the drums.</summary>
    private int SoundingShift => MidiLoop is { } m && !DrumKeys ? m.Transpose : 0;

    public void Preview(int pitch, bool on)
    {
        var track = _main.Session.TrackAt(TrackIndex);
        if (track is null) return;
        // The preview sounds at the same shifted pitch as playback, so it lands on instruments
        // mapped to the shifted keys.
        pitch += SoundingShift;
        // The unsigned cast rejects negative pitches and pitches above 127 in a single test.
        if ((uint)pitch > 127) return;
        var message = on ? MidiMessage.NoteOn(0, pitch, 100) : MidiMessage.NoteOff(0, pitch, 0);
        _main.Session.Engine.SendLive(track, message, Stopwatch.GetTimestamp());
    }

    /// <summary>Playhead of the loop and state of the pedal / keys, when the engine is playing.</summary>
    internal void Refresh(double position)
    {
        if (Loop is null || _main.Session.TrackAt(TrackIndex) is not { } t) return;
        var runtime = t.Runtime;
        DrumKeys = t.PlaysDrums;
        var playing = _main.Session.Engine.IsPlaying;
        Playhead = playing && runtime.PlayingSlot == Scene
            ? Quantizer.Mod((long)(position - runtime.LoopStartTick), Loop.LengthTicks) + (position - Math.Floor(position))
            : playing && runtime.FinalLoop == Loop
                ? Loop.LengthTicks + Math.Max(0, position - runtime.FinalStartTick)
                : -1;
        // The displayed version follows the loop's own version, so note changes made by the engine
        // are redrawn.
        if (Loop is MidiLoop ml && ml.Version != LoopVersion) LoopVersion = ml.Version;
        PedalHeld = runtime.PedalHeld;
        // Live keys are stored at sounding pitch; shifting right by a positive transposition
        // brings them back to written pitch, e.g. transpose +3 moves bit 63 to bit 60. A negative
        // shift shifts left instead.
        LiveKeys = SoundingShift >= 0 ? runtime.LiveKeys >> SoundingShift : runtime.LiveKeys << -SoundingShift;

        // The clone label appears only when more than one cell shares this content.
        var clones = _main.CellsSharing(Loop);
        CloneInfo = clones > 1 ? $"Clone ({clones} cases)" : "";
    }
}
