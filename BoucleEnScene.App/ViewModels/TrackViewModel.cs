/*
 * Wraps one track model for the session grid and its editor. It builds one slot view model per
 * scene and exposes mixer, instrument and input settings as bindable properties that write
 * straight into the model. Instrument and input changes are pushed to the session engine, several
 * of them after a panic. Private copies of mute, solo, arm, volume and pan let the periodic
 * Refresh spot values changed elsewhere, raise notifications for them and report volume or pan
 * moves to the main view model. Refresh also passes runtime state to each slot and feeds the
 * runtime peak into the meter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;

namespace BoucleEnScene.App.ViewModels;

public sealed partial class TrackViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Last values Refresh has seen. The setters update them as well, so a change made in the UI is
    /// not taken for an outside move.
    /// </summary>
    private bool _mute, _solo, _armed;
    private float _volume, _pan;

    internal bool WasRecording;

    public TrackViewModel(MainWindowViewModel main, Track model, int index)
    {
        _main = main;
        Model = model;
        Index = index;
        // Slots are created once here, one per scene in the project at that moment. Refresh pairs
        // them with Model.Slots by index.
        int sceneCount = main.Session.Project.Scenes.Count;
        for (var s = 0; s < sceneCount; s++)
            Slots.Add(new SlotViewModel(main, this, s));
        // The copies start from the model, so the first Refresh raises no notifications for
        // unchanged values.
        _mute = model.Mute;
        _solo = model.Solo;
        _armed = model.Armed;
        _volume = model.Volume;
        _pan = model.Pan;
    }

    public Track Model { get; }
    public int Index { get; }
    public ObservableCollection<SlotViewModel> Slots { get; } = [];
    public bool IsMidi => Model.Kind == TrackKind.Midi;
    public IBrush HeaderBrush => Palette.Brush(Model.Color);

    // --- éditeur de palette ---
    public IReadOnlyList<ColorChoice> Colors => _main.ColorChoices;

    public string Name
    {
        get => Model.Name;
        set
        {
            Model.Name = value;
            OnPropertyChanged();
            _main.Editor.RefreshTitle();
        }
    }

    public ColorChoice? Color
    {
        // Null when no palette choice carries the model's color index.
        get => Colors.FirstOrDefault(c => c.Index == Model.Color);
        set
        {
            // A null selection is ignored and the current color is kept.
            if (value == null)
                return;
            Model.Recolor(value.Index);
            _main.Editor.ColorChanged();
            OnPropertyChanged();
            // HeaderBrush is derived from Model.Color, so its binding must be told as well.
            OnPropertyChanged(nameof(HeaderBrush));
        }
    }

    // --- mixeur ---
    public double Volume
    {
        get => Model.Volume;
        // The copy is read back from Model.Volume after the write, so it holds whatever the model
        // stored. That stored value is what Refresh later compares against.
        set { Model.Volume = (float)value; _volume = Model.Volume; OnPropertyChanged(); }
    }

    public double Pan
    {
        get => Model.Pan;
        set { Model.Pan = (float)value; _pan = Model.Pan; OnPropertyChanged(); }
    }

    public bool Mute
    {
        get => Model.Mute;
        set { Model.Mute = _mute = value; OnPropertyChanged(); }
    }

    public bool Solo
    {
        get => Model.Solo;
        set { Model.Solo = _solo = value; OnPropertyChanged(); }
    }

    public bool Armed
    {
        get => Model.Armed;
        set { Model.Armed = _armed = value; OnPropertyChanged(); }
    }

    // --- instrument de la piste ---
    public bool IsExternal
    {
        get => Model.Instrument == InstrumentKind.External;
        set
        {
            Model.Instrument = value ? InstrumentKind.External : InstrumentKind.Internal;
            // The panic comes before the program is applied, so no note is left held on the
            // previous instrument.
            _main.Session.Engine.Panic();
            _main.Session.ApplyProgram(Model);
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsInternal));
        }
    }

    public bool IsInternal => !IsExternal;

    /// <summary>Liste nommée par la fonte : la piste n'a pas à connaître les numéros de banques.</summary>
    public IReadOnlyList<Core.Audio.PresetInfo> Presets =>
        _main.Session.SoundFont?.Presets ?? Array.Empty<Core.Audio.PresetInfo>();

    public Core.Audio.PresetInfo? Preset
    {
        // Bank 128 is the drum bank: drum tracks match on program alone in bank 128, other tracks
        // on bank and program. The fallback matches program with the same drum/non-drum kind,
        // ignoring the bank. Compatibilité : un ancien projet avec batterie en banque 0 est repris.
        get =>
            Presets.FirstOrDefault(p => Model.Drums ? p.Bank == 128 && p.Program == Model.Program : p.Bank == Model.Bank && p.Program == Model.Program)
            ?? Presets.FirstOrDefault(p => p.Program == Model.Program && p.Bank == 128 == Model.Drums);
        set
        {
            if (value == null)
                return;
            // Bank 128 becomes the Drums flag, with Bank stored as 0. For example, a preset with
            // bank 128 and program 0 gives Drums true, Bank 0 and Program 0, while bank 8 and
            // program 4 gives Drums false and Bank 8.
            Model.Drums = value.Bank == 128;
            Model.Bank = Model.Drums ? 0 : value.Bank;
            Model.Program = value.Program;
            // Couper avant : pas de notes tenues de l'ancienne sonorité.
            _main.Session.Engine.Panic();
            _main.Session.ApplyProgram(Model);
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<string> OutputPorts => _main.OutputPortNames;

    public string? OutputPort
    {
        get => Model.OutputPort;
        set
        {
            Model.OutputPort = value;
            _main.Session.ApplyProgram(Model);
            OnPropertyChanged();
        }
    }

    /// <summary>1–16, comme partout dans l'appli.</summary>
    public IReadOnlyList<int> Channels { get; } = Enumerable.Range(1, 16).ToList();

    // --- entrée ---
    private const string AnyInput = "Tous";

    /// <summary>« Tous » en tête : toutes les entrées déjà branchées, puis celle du projet si elle a disparu.</summary>
    public IReadOnlyList<string> InputPorts
    {
        get
        {
            var ports = _main.PlayingInputNames;
            // A port saved in the project but not among the playing inputs is appended at the end,
            // so the current selection can still be shown. With inputs A and B and a saved port C,
            // the list is Tous, A, B, C. With no saved port, it is Tous, A, B.
            var missing = Model.InputPort is { } name && !_main.PlayingInputNames.Contains(name)
                ? new[] { name } : Array.Empty<string>();
            var all = new string[1 + ports.Count + missing.Length];
            var i = 0;
            all[i++] = AnyInput;
            foreach (var p in ports)
                all[i++] = p;
            missing.CopyTo(all.AsSpan(i));
            return all;
        }
    }

    public string? InputPort
    {
        // A null model port means any input and is shown as Tous. Choosing Tous stores null again.
        get => Model.InputPort ?? AnyInput;
        set
        {
            // Choosing the value that is already current returns early, so no panic is sent.
            if (value == null || value == InputPort)
                return;
            Model.InputPort = value == AnyInput ? null : value;
            OnInputChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>« Tous » ou 1–16, comme le port.</summary>
    public IReadOnlyList<string> InputChannels { get; } =
        [AnyInput, .. Enumerable.Range(1, 16).Select(c => c.ToString())];

    public string InputChannel
    {
        // The model channel is zero-based: 0 is shown as "1", and null is shown as Tous.
        get => Model.InputChannel is { } c ? (c + 1).ToString() : AnyInput;
        set
        {
            if (value == null || value == InputChannel)
                return;
            // Tous and any other non-numeric text fail to parse and store null. "16" stores 15.
            Model.InputChannel = int.TryParse(value, out var n) ? n - 1 : null;
            OnInputChanged();
            OnPropertyChanged();
        }
    }

    private void OnInputChanged()
    {
        // Un bouton déjà tenu resterait collé : couper avant, comme pour la sonorité.
        _main.Session.Engine.Panic();
    }

    public int Channel
    {
        get => Model.Channel + 1;
        // Values are clamped into the model's 0–15 range. For example, 0 stores 0 (shown as 1) and
        // 20 stores 15 (shown as 16).
        set { Model.Channel = Math.Clamp(value - 1, 0, 15); OnPropertyChanged(); }
    }

    public int Program
    {
        get => Model.Program + 1;
        set
        {
            // The UI shows 1–128 and the model stores 0–127. This setter applies the program
            // without a panic.
            Model.Program = Math.Clamp(value - 1, 0, 127);
            _main.Session.ApplyProgram(Model);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Re-raises notifications for the lists and for the selections picked from them. The bindings
    /// then read Preset, OutputPort and InputPort again against the current lists.
    /// </summary>
    public void NotifyInstrumentListsChanged()
    {
        OnPropertyChanged(nameof(Presets));
        OnPropertyChanged(nameof(Preset));
        OnPropertyChanged(nameof(OutputPorts));
        OnPropertyChanged(nameof(OutputPort));
        OnPropertyChanged(nameof(InputPorts));
        OnPropertyChanged(nameof(InputPort));
    }

    // --- commandes ---
    [RelayCommand]
    private void Stop() => _main.OnTrackStop(this);

    [RelayCommand]
    private void SelectTrack()
    {
        // ElementAtOrDefault gives null when the selected scene index has no slot, and then
        // nothing is selected.
        if (Slots.ElementAtOrDefault(_main.Session.SelectedScene) is { } slot)
            _main.SelectSlot(slot);
    }

    [RelayCommand]
    private void Remove() => _main.Session.RemoveTrack(Index);

    [RelayCommand]
    private Task Rename() => _main.RenameTrack(this);

    [RelayCommand]
    private void MoveLeft() => _main.MoveTrack(Index, Index - 1);

    [RelayCommand]
    private void MoveRight() => _main.MoveTrack(Index, Index + 1);

    /// <summary>Rafraîchit les cases et les potentiomètres jugés modifiés de l'extérieur.</summary>
    internal void Refresh(double position, bool blink)
    {
        var runtime = Model.Runtime;
        var models = Model.Slots;
        // A slot with no matching entry in Model.Slots gets null.
        for (var s = 0; s < Slots.Count; s++)
            Slots[s].Refresh(s < models.Length ? models[s] : null, runtime, position, blink);

        if (_mute != Model.Mute)
        {
            _mute = Model.Mute;
            OnPropertyChanged(nameof(Mute));
        }

        if (_solo != Model.Solo)
        {
            _solo = Model.Solo;
            OnPropertyChanged(nameof(Solo));
        }

        if (_armed != Model.Armed)
        {
            _armed = Model.Armed;
            OnPropertyChanged(nameof(Armed));
        }

        // The 0.0001 tolerance ignores tiny float differences. A real change is notified and
        // reported with the track index and its binding action.
        if (Math.Abs(_volume - Model.Volume) > 0.0001)
        {
            _volume = Model.Volume;
            OnPropertyChanged(nameof(Volume));
            _main.OnMovedFromOutside(BindingAction.TrackVolume, Index);
        }

        if (Math.Abs(_pan - Model.Pan) > 0.0001)
        {
            _pan = Model.Pan;
            OnPropertyChanged(nameof(Pan));
            _main.OnMovedFromOutside(BindingAction.TrackPan, Index);
        }

        // The runtime peak is fed into the ballistics on each refresh. Meter and MeterPeak are
        // then set from the smoothed level and the held peak.
        _meterBallistics.Update(runtime.TakePeak());
        Meter = _meterBallistics.Level;
        MeterPeak = _meterBallistics.Peak;
    }

    [ObservableProperty]
    private double _meter;

    [ObservableProperty]
    private double _meterPeak;

    private readonly MeterBallistics _meterBallistics = new(MeterScale.TrackTopDb);

    [ObservableProperty]
    private bool _isSelected;
}
