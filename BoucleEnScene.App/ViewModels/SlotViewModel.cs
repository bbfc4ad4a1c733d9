/*
 * View-model for one clip cell at a given track and scene. Its commands hand the cell, or its
 * track index and scene, to MainWindowViewModel or its Session. Refresh takes the cell's loop (or
 * null), the track runtime, the current tick position and a blink phase. From these it recomputes
 * every displayed property: state, icon, background, progress and badges. The blink flag switches
 * queued and overdub cells between two looks.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.ViewModels;

/// <summary>A clip cell — empty, stopped loop, playing or recording.</summary>
public sealed partial class SlotViewModel : ObservableObject
{
    private readonly MainWindowViewModel main;

    public SlotViewModel(MainWindowViewModel main, TrackViewModel track, int scene)
    {
        this.main = main;
        Track = track;
        Scene = scene;
    }

    public TrackViewModel Track { get; }
    public int Scene { get; }

    public bool IsMidiTrack => Track.IsMidi;
    public bool IsAudioTrack => !Track.IsMidi;
    /// <summary>
    /// The same track and scene target is what Unbind passes to RemoveAssociations.
    /// </summary>
    public Core.Mapping.LearnTarget LearnTarget =>
        new(Core.Mapping.BindingAction.LaunchSlot, Track.Index, Scene);

    [ObservableProperty] private string name = "";
    [ObservableProperty] private IBrush background = Palette.EmptySlot;
    [ObservableProperty] private string icon = "▶";
    [ObservableProperty] private double progress;
    [ObservableProperty] private string badges = "";
    [ObservableProperty] private bool isClone;
    [ObservableProperty] private bool hasLoop;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private string binding = "";
    [ObservableProperty] private SlotState state;

    [RelayCommand]
    private void Launch()
    {
        main.OnSlotLaunch(this);
    }

    [RelayCommand]
    private void Select() => main.SelectSlot(this);

    [RelayCommand]
    private void CreateLoop() => main.CreateLoop(this);

    [RelayCommand]
    private void Delete() => main.Session.DeleteLoop(Track.Index, Scene);

    /// <summary>
    /// clone: false asks Session for a copy of the loop rather than a clone.
    /// </summary>
    [RelayCommand]
    private void Duplicate() => main.Session.DuplicateLoop(Track.Index, Scene, clone: false);

    [RelayCommand]
    private void Clone() => main.CloneLoop(this);

    [RelayCommand]
    private void Detach() => main.DetachLoop(this);

    [RelayCommand]
    private Task ImportAudio() => main.ImportAudio(this);

    [RelayCommand]
    private Task ImportMidi() => main.ImportMidi(this);

    [RelayCommand]
    private Task ExportMidi() => main.ExportMidi(this);

    [RelayCommand]
    private void Unbind() => main.RemoveAssociations(LearnTarget);

    /// <summary>Refreshes display state from the engine runtime.</summary>
    internal void Refresh(Loop? loop, TrackRuntime runtime, double position, bool blink)
    {
        // The runtime decides the state, told only whether this cell holds a loop.
        var state = runtime.GetSlotState(Scene, loop != null);
        State = state;
        HasLoop = loop != null;
        Name = loop?.Name ?? "";
        // A stopped empty cell shows a hollow circle only on an armed MIDI track, otherwise no
        // icon.
        Icon = state switch
        {
            SlotState.Recording or SlotState.OverdubRecording => "●",
            SlotState.Playing => "▶",
            SlotState.Queued or SlotState.QueuedStop => blink ? "▶" : "▷",
            _ => loop == null ? (Track.Armed && Track.IsMidi ? "○" : "") : "▷",
        };
        // Playing dereferences loop directly, so that state is expected only when a loop exists; a
        // queued empty cell falls back to colour 1.
        Background = state switch
        {
            SlotState.Recording => Palette.Recording,
            SlotState.OverdubRecording => blink ? Palette.Recording : Palette.EmptySlot,
            SlotState.Playing => Palette.Brush(loop!.Color, 255),
            SlotState.Queued or SlotState.QueuedStop => Palette.Brush(loop?.Color ?? 1, blink ? (byte)255 : Palette.Waiting),
            _ => loop == null ? Palette.EmptySlot : Palette.Brush(loop.Color, Palette.Rest),
        };
        // Elapsed ticks wrapped by loop length, as a fraction: position 1000, start 200, length
        // 384 gives 800 mod 384 = 32, so 32/384 ≈ 0.083.
        Progress = runtime.PlayingSlot == Scene && loop != null
            ? (double)Quantizer.Mod((long)(position - runtime.LoopStartTick), loop.LengthTicks) / loop.LengthTicks
            : 0;
        // With 800 elapsed ticks, length 384 and 4 passes, 800/384 = 2, plus 1 gives "3/4"; a
        // non-playing cell shows "×4".
        var passes = loop?.Passes is { } p
            ? runtime.PlayingSlot == Scene
                ? $"{Math.Clamp((long)(position - runtime.LoopStartTick) / loop.LengthTicks + 1, 1, p)}/{p}"
                : $"×{p}"
            : "";
        // Transpose goes first with its sign, e.g. "+3 3/4", and is left off on drum tracks.
        if (loop is MidiLoop m && m.Transpose != 0 && !Track.Model.PlaysDrums)
            Badges = (m.Transpose > 0 ? $"+{m.Transpose}" : $"{m.Transpose}") + (passes.Length > 0 ? " " + passes : "");
        else Badges = passes;
        // A loop shared by more than one cell marks each of those cells as a clone.
        IsClone = loop != null && main.CellsSharing(loop) > 1;
    }
}
