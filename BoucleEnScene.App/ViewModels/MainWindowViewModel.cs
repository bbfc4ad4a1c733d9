/*
 * Drives the main window from a LiveSession. It mirrors the project's tracks and scenes into
 * observable view models, exposes transport, tempo, signature, quantize and master settings as
 * bindable properties that write into the project or session, and turns commands and file dialogs
 * into session calls, reporting each outcome on one French status line. Session events raised on
 * other threads are either posted to the UI dispatcher or parked in pending fields. A 33 ms
 * DispatcherTimer runs Refresh, which drains those fields, polls the engine and spreads slower
 * checks over its frame counter. The constructor wires events and starts the timer;
 * InitializeAsync later loads the SoundFont and a project, and only then sets _started so the
 * background autosave and MIDI-port checks begin.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Threading;
using BoucleEnScene.Audio;
using BoucleEnScene.Core;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.ViewModels;

/// <summary>The whole screen: session plus everything around it.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
	/// <summary>
	/// The live session that every property and command forwards to; its Project is replaced on
	/// open or new, so the getters here read through Session each time.
	/// </summary>
	public LiveSession Session { get; }
	/// <summary>
	/// Read in Refresh for the underrun count and latency, and in the SoundFont status line for its
	/// description.
	/// </summary>
	public IAudioOutput Audio { get; }

	/// <summary>The dialogs and other window services — injected so this model stays testable.</summary>
	public IUiServices Ui { get; set; } = null!;
	/// <summary>
	/// Recreated wholesale by Rebuild; each TrackViewModel's Index is its position in
	/// Project.Tracks at that rebuild.
	/// </summary>
	public ObservableCollection<TrackViewModel> Tracks { get; } = [];
	/// <summary>
	/// Recreated wholesale by Rebuild like Tracks; a SceneViewModel's Index is its row in
	/// Project.Scenes.
	/// </summary>
	public ObservableCollection<SceneViewModel> Scenes { get; } = [];
	public LoopEditorViewModel Editor { get; }
	public LibraryViewModel Library { get; }
	/// <summary>
	/// Snapshots replaced by RefreshPortLists; no property change is raised for them here, and the
	/// tracks are told to reread their instrument lists instead.
	/// </summary>
	public IReadOnlyList<string> OutputPortNames { get; private set; } = [];
	public IReadOnlyList<string> PlayingInputNames { get; private set; } = [];

	/// <summary>
	/// These panel toggles store straight into Session.Settings, so they persist only when
	/// SaveSettings writes the settings; each setter raises a change even when the value is
	/// unchanged.
	/// </summary>
	public bool ShowBrowser
	{
		get => Session.Settings.ShowBrowser;
		set { Session.Settings.ShowBrowser = value; OnPropertyChanged(); }
	}
	public bool ShowEditor
	{
		get => Session.Settings.ShowEditor;
		set { Session.Settings.ShowEditor = value; OnPropertyChanged(); }
	}
	public bool ShowControls
	{
		get => Session.Settings.ShowControls;
		set { Session.Settings.ShowControls = value; OnPropertyChanged(); }
	}
	public bool ShowTrackSettings
	{
		get => Session.Settings.ShowTrackSettings;
		set { Session.Settings.ShowTrackSettings = value; OnPropertyChanged(); }
	}
	public bool ShowVelocity
	{
		get => Session.Settings.ShowVelocity;
		set { Session.Settings.ShowVelocity = value; OnPropertyChanged(); }
	}
	public bool ShowSustain
	{
		get => Session.Settings.ShowSustain;
		set { Session.Settings.ShowSustain = value; OnPropertyChanged(); }
	}
	public bool ShowBend
	{
		get => Session.Settings.ShowBend;
		set { Session.Settings.ShowBend = value; OnPropertyChanged(); }
	}
	public bool ShowModulation
	{
		get => Session.Settings.ShowModulation;
		set { Session.Settings.ShowModulation = value; OnPropertyChanged(); }
	}
	public bool UsedDrumsOnly
	{
		get => Session.Settings.UsedDrumsOnly;
		set { Session.Settings.UsedDrumsOnly = value; OnPropertyChanged(); }
	}

	/// <summary>
	/// Overwritten on every timer tick with engine.FormatPosition(); the initial text only shows
	/// until the first refresh.
	/// </summary>
	[ObservableProperty] private string _position = "1.1.1";
	/// <summary>
	/// The single feedback line. Commands, refresh checks and parked session messages all write
	/// here, and the last writer wins; within one Refresh the pending session message is applied
	/// after the audio and invalid-sample notices.
	/// </summary>
	[ObservableProperty] private string _status = $"{AppInfo.Name} 0.5 Bêta — Vos boucles, vos scènes, votre concert";
	/// <summary>
	/// Filled from _pendingMonitor in Refresh, so when many MIDI messages arrive between two ticks
	/// only the last one is displayed.
	/// </summary>
	[ObservableProperty] private string _midiMonitor = "Aucun message MIDI reçu";
	[ObservableProperty] private string _title = AppInfo.Name;

	/// <summary>
	/// Calls SafeRefresh about thirty times a second on the UI thread at Background priority; only
	/// Shutdown stops it.
	/// </summary>
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Turns the raw master peaks taken from the engine into the meter level and a held peak; it is
	/// fed once per refresh.
	/// </summary>
	private readonly MeterBallistics _masterBallistics = new(MeterScale.MasterTopDb);
	/// <summary>
	/// Counts refreshes and paces slower work: Session.Tick every sixth frame, the autosave check
	/// and the MIDI port check half a cycle apart every thirty, and flag re-announcement every
	/// fifteenth.
	/// </summary>
	private int _frame;
	/// <summary>
	/// The signature the transport bar shows; set by the user, by Rebuild, or by Refresh when the
	/// engine's chosen signature moves.
	/// </summary>
	private TimeSignature _signature;
	/// <summary>
	/// The engine's last seen ChosenSignature, kept apart from _signature so Refresh reacts only
	/// when the engine itself changes, not to every difference from the shown value.
	/// </summary>
	private TimeSignature _engineSignature;
	/// <summary>
	/// Written by session handlers on other threads and taken with Interlocked.Exchange in Refresh;
	/// only the latest value between two ticks survives.
	/// </summary>
	private string? _pendingMonitor;
	private string? _pendingMessage;
	/// <summary>
	/// Volatile because background checks read it; it turns true only when InitializeAsync ends,
	/// whether startup succeeded or failed.
	/// </summary>
	private volatile bool _started;
	/// <summary>
	/// 0 or 1: set with Interlocked.Exchange before an autosave comparison starts and reset in its
	/// finally, so at most one comparison runs at a time.
	/// </summary>
	private int _checking;
	/// <summary>
	/// The same one-at-a-time guard as _checking, kept separate for the MIDI port check.
	/// </summary>
	private int _checkingPorts;
	/// <summary>
	/// The modified flag the title was last built with; Refresh rebuilds the title only when
	/// Session.IsModified differs from it.
	/// </summary>
	private bool _shownModified;
	/// <summary>
	/// While on, learn mode is switched off (OnStageModeChanged), the full-screen toggle does
	/// nothing and the shortcuts window is not opened.
	/// </summary>
	[ObservableProperty] private bool _stageMode;
	[ObservableProperty] private bool _fullScreen;
	/// <summary>
	/// Updated only while StageMode is on; otherwise it keeps its last text.
	/// </summary>
	[ObservableProperty] private string _playingScenes = "";
	[ObservableProperty] private bool _isPlaying;
	/// <summary>
	/// True during the first quarter of each beat, and only while the transport plays.
	/// </summary>
	[ObservableProperty] private bool _beatFlash;
	[ObservableProperty] private double _masterMeter;
	[ObservableProperty] private double _masterMeterPeak;
	[ObservableProperty] private string _surfaceStatus = "";
	/// <summary>
	/// Cached tempo; Refresh compares it with engine.Bpm within 0.001 so tempo changes made by the
	/// engine reach the view.
	/// </summary>
	private double _bpm;
	/// <summary>
	/// The last counts reported on the status line; any change in the engine's or the output's
	/// counter produces one message.
	/// </summary>
	private long _shownInvalidSamples;
	private int _shownUnderruns;
	/// <summary>
	/// The last values the sliders were told about, in project units (fractions 0–1 for strength
	/// and swing); RefreshMoved compares them with the project to detect changes made elsewhere.
	/// </summary>
	private double _shownStrength, _shownSwing, _shownMaster, _shownMasterPan;
	/// <summary>
	/// The project instance the view was last built for, so ProjectShown fires only when the
	/// instance really changes.
	/// </summary>
	private Project? _shownProject;
	/// <summary>
	/// Exception type name plus stack trace of the last refresh failure, so a failure repeating on
	/// every tick is reported only once.
	/// </summary>
	private string? _lastRefreshError;

	private double _gridZoom = 1;

	public double GridZoom
	{
		get => _gridZoom;
		// The value is clamped by Workspace.ClampGridZoom, and SetProperty raises a change only
		// when the clamped value differs.
		set => SetProperty(ref _gridZoom, Workspace.ClampGridZoom(value));
	}

	/// <summary>
	/// Steps go through Workspace.StepGridZoom and the setter clamps the result again, so zooming
	/// past either end stops at the bound.
	/// </summary>
	[RelayCommand] private void GridZoomIn() => GridZoom = Workspace.StepGridZoom(GridZoom, 1);
	[RelayCommand] private void GridZoomOut() => GridZoom = Workspace.StepGridZoom(GridZoom, -1);
	[RelayCommand] private void GridZoomReset() => GridZoom = 1;

	/// <summary>
	/// Goes through the LearnMode setter, which also clears the learn target and rewrites the
	/// status.
	/// </summary>
	[RelayCommand] private void ToggleAssociation() => LearnMode = !LearnMode;
	[RelayCommand] private void ToggleStageMode() => StageMode = !StageMode;
	/// <summary>
	/// Does nothing while StageMode is on.
	/// </summary>
	[RelayCommand] private void ToggleFullScreen() { if (!StageMode) FullScreen = !FullScreen; }

	/// <summary>
	/// Hook generated for the StageMode property: entering stage mode switches learn mode off, with
	/// its status message; leaving stage mode leaves learn mode as it is.
	/// </summary>
	partial void OnStageModeChanged(bool value)
	{
		if (value) LearnMode = false;
	}

	/// <summary>
	/// Order matters here: Editor and Library exist before the first Rebuild, which calls
	/// Editor.RefreshTitle and Editor.Show, and the timer starts last so its first tick sees a
	/// built grid.
	/// </summary>
	public MainWindowViewModel(LiveSession session, IAudioOutput audio)
	{
		Session = session;
		Audio = audio;
		ColorChoices = LoopColors.Choices
			.Select(c => new ColorChoice(c.Index, c.Name)).ToList();
		Editor = new LoopEditorViewModel(this);
		Library = new LibraryViewModel(this);
		// Structure and selection changes may be raised off the UI thread, so they are posted to
		// the dispatcher rather than handled inline.
		session.StructureChanged += () => Dispatcher.UIThread.Post(Rebuild);
		session.SelectionChanged += () => Dispatcher.UIThread.Post(SyncSelection);
		// Everything that arrives from a thread is stored; the screen picks it up in Refresh.
		session.MidiReceived += (port, message) => _pendingMonitor = $"{port} · {message}";
		// Session messages and port errors share _pendingMessage; if both arrive between two
		// ticks, only the later one is shown.
		session.Message += text => _pendingMessage = text;
		session.Ports.Error += text => _pendingMessage = text;
		// A learned association ends the current target: the view is told to clear it, and the
		// status names the controller element and target and reminds that saving is needed.
		session.AssociationLearned += learned => Dispatcher.UIThread.Post(() =>
		{
			Status = $"Associé : {learned.Element} de « {learned.Controller} » → « {Describe(learned.Target)} »"
				+ (learned.Endless ? " (potentiomètre sans fin)" : "") + ". À enregistrer avec le projet (Ctrl+S).";
			LearnTargetCleared?.Invoke();
		});
		session.AssociationsChanged += () => Dispatcher.UIThread.Post(() => AssociationsChanged?.Invoke());
		// Controller actions aimed at the editor or the undo history run through RunEditorAction
		// on the UI thread.
		session.ActionRequested += action => Dispatcher.UIThread.Post(() => RunEditorAction(action));
		// Builds the grid from whatever project the session holds now; the startup project is
		// loaded later by InitializeAsync, which triggers another rebuild through
		// StructureChanged.
		Rebuild();
		RefreshPortLists();
		// 33 ms gives about thirty ticks a second, so the thirty-frame checks run roughly once a
		// second and Session.Tick about five times a second.
		_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, (_, _) => SafeRefresh());
		_timer.Start();
	}

	/// <summary>
	/// Built once in the constructor from LoopColors.Choices.
	/// </summary>
	public IReadOnlyList<ColorChoice> ColorChoices { get; }

	/// <summary>
	/// Read each time and never cached, because the session swaps in a new Project on open, new or
	/// recovery.
	/// </summary>
	private Project Project => Session.Project;

	// --- Transport choices ----------------------------------------------------

	public static IReadOnlyList<Option<LaunchQuantization>> LaunchQuantizations { get; } =
	[
		new(BoucleEnScene.Core.Model.LaunchQuantization.None, "Aucune"),
		new(BoucleEnScene.Core.Model.LaunchQuantization.Beat, "1 temps"),
		new(BoucleEnScene.Core.Model.LaunchQuantization.Bar, "1 mesure"),
		new(BoucleEnScene.Core.Model.LaunchQuantization.TwoBars, "2 mesures"),
		new(BoucleEnScene.Core.Model.LaunchQuantization.FourBars, "4 mesures"),
	];

	/// <summary>
	/// Bar counts offered for recording; a project value outside this list shows as the 2-bar entry
	/// in RecordLength.
	/// </summary>
	public static IReadOnlyList<Option<int>> RecordLengths { get; } =
	[
		new(1, "1 mesure"), new(2, "2 mesures"), new(4, "4 mesures"), new(8, "8 mesures"), new(16, "16 mesures"),
	];

	/// <summary>
	/// Count-in bars; a project value outside this list shows as "Aucun" (0) in CountIn.
	/// </summary>
	public static IReadOnlyList<Option<int>> CountIns { get; } =
	[
		new(0, "Aucun"), new(1, "1 mesure"), new(2, "2 mesures"),
	];

	/// <summary>The grid a recording is cleaned up to, without the "as the grid" choice (which is the editor's).</summary>
	public static IReadOnlyList<Option<int>> QuantizeGrids { get; } =
		[.. LoopEditorViewModel.SnapChoices.Take(6)];

	/// <summary>
	/// The setter clamps with Timing.ClampBpm, ignores changes under 0.001, pushes the tempo to the
	/// session and re-announces TempoText; the getter returns the cache that Rebuild and Refresh
	/// also keep in step with the engine.
	/// </summary>
	public double Bpm
	{
		get => _bpm;
		set
		{
			// Clamped before comparing, so an out-of-range value that clamps to the current tempo
			// is a no-op.
			value = Timing.ClampBpm(value);
			if (Math.Abs(value - _bpm) < 0.001) return;
			_bpm = value;
			Session.SetTempo(value);
			OnPropertyChanged();
			OnPropertyChanged(nameof(TempoText));
		}
	}

	/// <summary>The tempo as it is shown and typed.</summary>
	public string TempoText
	{
		// While Reannounce runs, _handedText overrides the formatted tempo; otherwise the tempo
		// shows with two decimals and a dot, so 120 reads "120.00".
		get => _handedText ?? Bpm.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
		set
		{
			// A comma is accepted as the decimal separator, so "98,5" sets 98.5; NaN and
			// infinities are refused, and unparsable text leaves the tempo unchanged.
			if (double.TryParse(value.Replace(',', '.'),
				System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var bpm)
				&& double.IsFinite(bpm))
				Bpm = bpm;
			// Runs even when parsing fails, so a typed "abc" is replaced in the box by the current
			// tempo text.
			Reannounce(nameof(TempoText), value);
		}
	}

	/// <summary>The text a box has just handed in, read back by one announcement only.</summary>
	private string? _handedText;

	/// <summary>
	/// Re-announces a text box's property so the box shows the value again: a binding passes on
	/// only a text that differs from the last one it saw, so the handed text is announced first.
	/// </summary>
	private void Reannounce(string property, string handed)
	{
		// Example: tempo 120 and the user types "120.0". The first announcement hands back
		// "120.0", the second "120.00", so the box is rewritten with the formatted value.
		_handedText = handed;
		OnPropertyChanged(property);
		// Cleared before the second announcement so every later read gets the real value.
		_handedText = null;
		OnPropertyChanged(property);
	}

	// tempo modifying buttons
	[RelayCommand] private void TempoUp() => Bpm = Math.Round(Bpm) + 1;
	/// <summary>
	/// Like TempoUp, it rounds to a whole tempo first: 120.4 becomes 120, then 119; the Bpm setter
	/// clamps the result.
	/// </summary>
	[RelayCommand] private void TempoDown() => Bpm = Math.Round(Bpm) - 1;
	/// <summary>
	/// Halving and doubling go through the clamped setter, so near the ends of the range the result
	/// stops at the bound.
	/// </summary>
	[RelayCommand] private void TempoHalf() => Bpm = Bpm / 2;
	[RelayCommand] private void TempoDouble() => Bpm = Bpm * 2;
	/// <summary>
	/// The session computes the tapped tempo; Refresh picks up the new engine Bpm.
	/// </summary>
	[RelayCommand] private void TapTempo() => Session.TapTempo();

	/// <summary>
	/// Read from the settings and re-announced only when the settings dialog closes.
	/// </summary>
	public bool ExternalClock => Session.Settings.ClockMode == ClockMode.External;

	[RelayCommand] private void TogglePlay() => Session.TogglePlay();
	[RelayCommand] private void Stop() => Session.Stop();
	[RelayCommand] private void StopAll() => Session.StopAll();
	[RelayCommand] private void Panic() => Session.Engine.Panic();
	[RelayCommand] private void ToggleRecord() => Session.ToggleRecord();

	/// <summary>
	/// Project-backed toggles like this one raise a change without comparing values; Refresh also
	/// re-announces Metronome, Overdub and the quantize flags every fifteenth frame, since they can
	/// change without passing through these setters.
	/// </summary>
	public bool Metronome
	{
		get => Project.Metronome;
		set
		{
			Project.Metronome = value;
			OnPropertyChanged();
		}
	}

	public bool MetronomeWhileRecording
	{
		get => Project.MetronomeWhileRecording;
		set
		{
			Project.MetronomeWhileRecording = value;
			OnPropertyChanged();
		}
	}

	public double MetronomeVolume
	{
		get => Project.MetronomeVolume;
		set
		{
			// Stored as float in the project; the binding hands in a double.
			Project.MetronomeVolume = (float)value;
			OnPropertyChanged();
		}
	}

	public bool Overdub
	{
		get => Project.Overdub;
		set
		{
			Project.Overdub = value;
			OnPropertyChanged();
		}
	}

	public Option<LaunchQuantization> LaunchQuantization
	{
		// Maps the project's enum value to its labelled option by equality.
		get => LaunchQuantizations.First(o => o.Value == Project.LaunchQuantization);
		set
		{
			// A null selection from the view is ignored, so the project keeps its value.
			if (value is null) return;
			Project.LaunchQuantization = value.Value;
			OnPropertyChanged();
		}
	}

	/// <summary>The signatures to pick from: the usual ones, plus the song's own if it has
	/// another — so a 7/8 (or 5/8, …) song still finds its signature in the list.</summary>
	public IReadOnlyList<TimeSignature> TimeSignatures =>
		TimeSignature.Usual.Contains(_signature)
			? TimeSignature.Usual
			: [.. TimeSignature.Usual, _signature];

	/// <summary>Picks a time signature for the bar — by choosing from the list or by
	/// writing, so a signature the list doesn't offer (7/8, 5/8…) still gets in.</summary>
	public TimeSignature TimeSignature
	{
		get => _signature;
		// Applies the signature to the session at once, then re-announces the text form and tells
		// the editor so its bar grid follows.
		set
		{
			_signature = value;
			Session.SetSignature(value);
			OnPropertyChanged();
			OnPropertyChanged(nameof(SignatureText));
			Editor.NotifySignatureChanged();
		}
	}

	/// <summary>The signature as it is shown and typed.</summary>
	public string SignatureText
	{
		get => _handedText ?? _signature.ToString();
		set
		{
			// TimeSignature.TryParse decides validity; the error message names denominators 1, 2,
			// 4, 8, 16 or 32.
			if (TimeSignature.TryParse(value, out var signature))
			{
				// Goes through the TimeSignature setter, so the session and the editor follow the
				// typed value.
				TimeSignature = signature;
				// If it wasn't in the list, TimeSignatures has just grown.
				OnPropertyChanged(nameof(TimeSignatures));
			}
			else
			{
				// The signature stays as it was, and Reannounce below puts it back into the box.
				Status = "Signature invalide : écrivez par exemple 7/8 (dénominateur 1, 2, 4, 8, 16 ou 32).";
			}
			Reannounce(nameof(SignatureText), value);
		}
	}

	public Option<int> RecordLength
	{
		// Falls back to the 2-bar entry when the project's bar count is not 1, 2, 4, 8 or 16; the
		// project value itself is left alone.
		get => RecordLengths.FirstOrDefault(o => o.Value == Project.RecordLengthBars) ?? RecordLengths[1];
		set
		{
			if (value is null) return;
			Project.RecordLengthBars = value.Value;
			OnPropertyChanged();
		}
	}

	public Option<int> CountIn
	{
		// Falls back to "Aucun" when the project's count-in is not 0, 1 or 2.
		get => CountIns.FirstOrDefault(o => o.Value == Project.CountInBars) ?? CountIns[0];
		set
		{
			if (value is null) return;
			Project.CountInBars = value.Value;
			OnPropertyChanged();
		}
	}

	public Option<int> QuantizeGrid
	{
		// Falls back to the third of the first six snap choices when the project's grid is not
		// among them.
		get => QuantizeGrids.FirstOrDefault(o => o.Value == Project.RecordQuantize.Grid) ?? QuantizeGrids[2];
		set
		{
			if (value is null) return;
			// Changes only the grid of the recording's quantize settings.
			Project.RecordQuantize.Grid = value.Value;
			OnPropertyChanged();
		}
	}

	public bool QuantizeOnRecord
	{
		get => Project.QuantizeOnRecord;
		set
		{
			Project.QuantizeOnRecord = value;
			OnPropertyChanged();
		}
	}

	public double QuantizeStrength
	{
		// Shown as a percentage: a stored 0.75 reads 75.
		get => Project.RecordQuantize.Strength * 100;
		set
		{
			// Percent in, fraction stored and clamped to 0–1: 150 stores 1, -10 stores 0.
			Project.RecordQuantize.Strength = Math.Clamp(value / 100, 0, 1);
			// Updating _shownStrength here stops the next Refresh from treating this user change
			// as a move from outside.
			_shownStrength = Project.RecordQuantize.Strength;
			OnPropertyChanged();
		}
	}

	public double Swing
	{
		get => Project.RecordQuantize.Swing * 100;
		set
		{
			// The same percent-to-fraction clamp as strength: 55 stores 0.55.
			Project.RecordQuantize.Swing = Math.Clamp(value / 100, 0, 1);
			_shownSwing = Project.RecordQuantize.Swing;
			OnPropertyChanged();
		}
	}

	public bool QuantizeEnds
	{
		get => Project.RecordQuantize.QuantizeEnds;
		set
		{
			Project.RecordQuantize.QuantizeEnds = value;
			OnPropertyChanged();
		}
	}

	public double MasterVolume
	{
		get => Project.MasterVolume;
		set
		{
			// Stored as float; _shownMaster tracks it for the same reason as _shownStrength.
			Project.MasterVolume = (float)value;
			_shownMaster = Project.MasterVolume;
			OnPropertyChanged();
		}
	}

	public double MasterPan
	{
		get => Project.MasterPan;
		set
		{
			// Stored as float; _shownMasterPan is updated so Refresh does not echo this change
			// back as an outside move.
			Project.MasterPan = (float)value;
			_shownMasterPan = Project.MasterPan;
			OnPropertyChanged();
		}
	}

	/// <summary>Fires when something outside the interface (a MIDI controller) changes a
	/// value the interface shows as a slider, so that slider can follow.</summary>
	public event Action<BindingAction, int>? MovedFromOutside;

	/// <summary>
	/// track defaults to -1 for global values; RefreshMoved always relies on that default.
	/// </summary>
	internal void OnMovedFromOutside(BindingAction action, int track = -1) => MovedFromOutside?.Invoke(action, track);

	/// <summary>
	/// Adopts a value changed elsewhere: if the project differs from the last shown value by more
	/// than 1e-4, it is taken, the property announced and MovedFromOutside raised. Example: a knob
	/// moves swing from 0.50 to 0.62, so Swing (62) is announced once; a move to 0.50005 is
	/// ignored.
	/// </summary>
	private void RefreshMoved(ref double shown, double value, string property, BindingAction action)
	{
		if (Math.Abs(shown - value) <= 1e-4) return;
		shown = value;
		OnPropertyChanged(property);
		OnMovedFromOutside(action);
	}

	/// <summary>The octave offset the controller's notes (and the computer keyboard) apply.</summary>
	public string OctaveText => Session.Octave == 0 ? "Oct 0" : $"Oct {Session.Octave:+0;-0}";

	/// <summary>
	/// The octave offset is kept between -4 and +4, so another press at +4 stays at +4; OctaveText
	/// is announced by hand here and again every fifteenth frame in Refresh.
	/// </summary>
	[RelayCommand] private void OctaveUp()
	{
		Session.Octave = Math.Min(4, Session.Octave + 1);
		OnPropertyChanged(nameof(OctaveText));
	}

	[RelayCommand] private void OctaveDown()
	{
		Session.Octave = Math.Max(-4, Session.Octave - 1);
		OnPropertyChanged(nameof(OctaveText));
	}

	// --- MIDI learning --------------------------------------------------------

	public bool LearnMode
	{
		get => Session.LearnMode;
		// Any switch, on or off, drops the current learn target and tells the view to clear it
		// before the status explains the mode.
		set
		{
			Session.LearnMode = value;
			Session.LearnTarget = null;
			LearnTargetCleared?.Invoke();
			// The OSC hint is added only when the session listens to OSC.
			Status = value
				? "Mode Association : cliquez un élément de la fenêtre (boucle, scène, bouton, curseur…), "
					+ "puis appuyez sur un pad, un bouton, une touche du clavier ou tournez un potentiomètre"
					+ (Session.ListensToOsc ? ", ou bougez un contrôle de votre application OSC." : ".")
				: "Mode Association désactivé.";
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Notifications for the view; those that come from session events are posted to the UI thread
	/// before they fire.
	/// </summary>
	public event Action? LearnTargetCleared;
	public event Action? AssociationsChanged;
	/// <summary>
	/// Raised by SyncSelection once every selected flag is updated.
	/// </summary>
	public event Action? SelectionShown;
	/// <summary>
	/// Posted by Rebuild when the shown project instance changes.
	/// </summary>
	public event Action? ProjectShown;

	/// <summary>
	/// Turns learn mode on if needed before setting the target; the order matters because the
	/// LearnMode setter resets LearnTarget to null.
	/// </summary>
	public void StartLearn(LearnTarget target)
	{
		if (!LearnMode) LearnMode = true;
		Session.LearnTarget = target;
		// Existing associations are listed so the status can say that Suppr removes them.
		var existing = Session.FindAssociations(target);
		var oscHint = Session.ListensToOsc ? ", ou un contrôle OSC" : "";
		Status = $"« {Describe(target)} » : "
			+ (target.IsContinuous ? "tournez un potentiomètre ou un fader MIDI" : "appuyez sur un pad, un bouton ou une touche du clavier") + oscHint
			+ (existing.Count > 0 ? $" (associé à {string.Join(", ", existing)} ; Suppr pour retirer)" : "")
			+ " · Échap : annuler.";
	}

	/// <summary>
	/// The session decides whether the key is learned; its answer is passed back unchanged.
	/// </summary>
	public bool LearnKey(string key) => Session.LearnKey(key);

	/// <summary>
	/// Keeps learn mode on and only drops the current target.
	/// </summary>
	public void CancelLearn()
	{
		Session.LearnTarget = null;
		LearnTargetCleared?.Invoke();
		Status = "Mode Association : cliquez un autre élément, ou désactivez le mode pour jouer.";
	}

	/// <summary>Removes every association of the element being learned.</summary>
	public void RemoveLearnTargetAssociations()
	{
		// Does nothing when no target is being learned.
		if (Session.LearnTarget is not { } target) return;
		Session.LearnTarget = null;
		LearnTargetCleared?.Invoke();
		RemoveAssociations(target);
	}

	public void RemoveAssociations(LearnTarget target)
	{
		// removed counts the associations taken out of this project; zero gives the message
		// pointing at preset associations.
		var removed = Session.RemoveAssociations(target);
		Status = removed > 0
			? $"Associations de « {Describe(target)} » retirées de ce projet (Ctrl+S pour l'enregistrer)."
			: $"« {Describe(target)} » n'a pas d'association à retirer (celles des presets se changent en associant un autre élément).";
	}

	[RelayCommand]
	private async Task OpenAssociations()
	{
		// The dialog model is disposed when the dialog closes, then the surface status line is
		// rebuilt.
		using var associations = new AssociationsViewModel(this);
		await Ui.ShowAssociations(associations);
		ShowSurfaceStatus();
	}

	[RelayCommand]
	private void SaveDefaultAssociations()
	{
		// Failures are logged and shown on the status line, never thrown out of the command.
		try
		{
			Session.SaveDefaultAssociations();
			Status = "Les associations de ce projet sont maintenant celles des nouveaux projets.";
		}
		catch (Exception ex)
		{
			ErrorLog.Write("Enregistrement des associations par défaut", ex);
			Status = $"Enregistrement des associations par défaut impossible : {ex.Message}";
		}
	}

	[RelayCommand]
	private async Task UseDefaultAssociations()
	{
		// Ui.Ask returns the index of the chosen button; anything other than 0 ("Remplacer")
		// leaves the associations as they are.
		if (await Ui.Ask(
			"Associations par défaut",
			"Remplacer les associations de ce projet par les associations par défaut ?",
			"Remplacer", "Annuler") != 0)
			return;
		Session.UseDefaultAssociations();
		ShowSurfaceStatus();
		Status = "Ce projet a repris les associations par défaut.";
	}

	/// <summary>
	/// French label of a learn target; track and scene indexes are zero-based and shown plus one,
	/// so track 0, scene 2 reads "piste 1, scène 3". Actions not listed fall back to the enum name.
	/// </summary>
	public static string Describe(LearnTarget t) => t.Action switch
	{
		BindingAction.LaunchSlot => $"boucle piste {t.Track + 1}, scène {t.Scene + 1}",
		BindingAction.LaunchScene => $"scène {t.Scene + 1}",
		BindingAction.StopTrack => $"arrêt de la piste {t.Track + 1}",
		BindingAction.TrackVolume => $"volume de la piste {t.Track + 1}",
		BindingAction.TrackPan => $"panoramique de la piste {t.Track + 1}",
		BindingAction.TrackArm => $"armement de la piste {t.Track + 1}",
		BindingAction.TrackMute => $"mute de la piste {t.Track + 1}",
		BindingAction.TrackSolo => $"solo de la piste {t.Track + 1}",
		BindingAction.SelectTrack => $"sélection de la piste {t.Track + 1}",
		BindingAction.StopAll => "tout arrêter",
		BindingAction.PlayStop => "lecture / arrêt",
		BindingAction.Stop => "stop",
		BindingAction.Record => "enregistrement",
		BindingAction.Overdub => "overdub",
		BindingAction.Metronome => "métronome",
		BindingAction.TapTempo => "tap tempo",
		BindingAction.Tempo => "tempo",
		BindingAction.TempoUp => "tempo +1",
		BindingAction.TempoDown => "tempo −1",
		BindingAction.TempoHalf => "tempo ÷ 2",
		BindingAction.TempoDouble => "tempo × 2",
		BindingAction.QuantizeOnRecord => "quantifier l'enregistrement",
		BindingAction.QuantizeEnds => "quantifier les fins de notes",
		BindingAction.QuantizeStrength => "force de quantification",
		BindingAction.Swing => "swing",
		BindingAction.OctaveDown => "octave −",
		BindingAction.OctaveUp => "octave +",
		BindingAction.MasterVolume => "volume général",
		BindingAction.MasterPan => "panoramique général",
		BindingAction.AddScene => "ajouter une scène",
		BindingAction.AddMidiTrack => "ajouter une piste MIDI",
		BindingAction.AddAudioTrack => "ajouter une piste audio",
		BindingAction.Panic => "panique",
		BindingAction.EditorQuantize => "quantifier la boucle",
		BindingAction.EditorUnquantize => "dé-quantifier la boucle",
		BindingAction.EditorDouble => "doubler la boucle",
		BindingAction.EditorClear => "effacer la boucle",
		BindingAction.EditorUndo => "annuler",
		BindingAction.EditorRedo => "rétablir",
		_ => t.Action.ToString(),
	};

	/// <summary>
	/// Maps controller actions onto the same commands as the buttons and runs one only when
	/// CanExecute allows it; other kinds are ignored.
	/// </summary>
	private void RunEditorAction(ControlActionKind action)
	{
		ICommand? command = action switch
		{
			ControlActionKind.EditorQuantize => Editor.QuantizeCommand,
			ControlActionKind.EditorUnquantize => Editor.UnquantizeCommand,
			ControlActionKind.EditorDouble => Editor.DoubleLengthCommand,
			ControlActionKind.EditorClear => Editor.ClearCommand,
			ControlActionKind.EditorUndo => UndoCommand,
			ControlActionKind.EditorRedo => RedoCommand,
			_ => null,
		};
		if (command?.CanExecute(null) == true) command.Execute(null);
	}

	/// <summary>
	/// Two histories are kept, and the one with the later time stamp is undone; on equal times the
	/// grid's history is used.
	/// </summary>
	[RelayCommand]
	private void Undo()
	{
		// The loop editor and the grid keep their own histories; the most recent action is undone.
		if (Editor.UndoTime > Session.GridUndoTime)
			Editor.UndoCommand.Execute(null);
		else
			Status = Session.UndoGrid() ? "Grille : dernière modification annulée (Ctrl+Y pour la rétablir)." : "Rien à annuler.";
	}

	[RelayCommand]
	private void Redo()
	{
		// The same choice made with the redo time stamps; the status says when the grid has
		// nothing to redo.
		if (Editor.RedoTime > Session.GridRedoTime)
			Editor.RedoCommand.Execute(null);
		else
			Status = Session.RedoGrid() ? "Grille : modification rétablie." : "Rien à rétablir.";
	}

	// --- Grid operations (selection, launching) -------------------------------

	public void OnSlotLaunch(SlotViewModel slot)
	{
		// Triggers first, then selects the slot so the editor shows what was launched.
		Session.TriggerSlot(slot.Track.Index, slot.Scene);
		SelectSlot(slot);
	}

	public void OnSceneLaunch(SceneViewModel scene) => Session.LaunchScene(scene.Index);

	public void OnTrackStop(TrackViewModel track) => Session.StopTrack(track.Index);

	/// <summary>
	/// Acts on the loop open in the editor, not on the grid selection.
	/// </summary>
	public void ToggleEditedLoop() => Session.ToggleLoop(Editor.TrackIndex, Editor.Scene);

	/// <summary>
	/// Writes the selection to the session and opens the slot's loop, which may be null, in the
	/// editor; SyncSelection then sees the editor already matching and does not reopen it.
	/// </summary>
	public void SelectSlot(SlotViewModel slot)
	{
		Session.SelectedTrack = slot.Track.Index;
		Session.SelectedScene = slot.Scene;
		Editor.Show(slot.Track.Index, slot.Scene, slot.Track.Model.GetLoop(slot.Scene));
		SyncSelection();
	}

	public void SelectScene(SceneViewModel scene)
	{
		// Keeps the selected track and moves to the clicked scene; nothing happens when that cell
		// does not exist.
		var slot = Tracks.ElementAtOrDefault(Session.SelectedTrack)?.Slots.ElementAtOrDefault(scene.Index);
		if (slot is not null) SelectSlot(slot);
	}

	/// <summary>
	/// Recomputes every IsSelected flag from the session's indexes; it also runs when the session
	/// raises SelectionChanged.
	/// </summary>
	private void SyncSelection()
	{
		foreach (var track in Tracks)
		{
			track.IsSelected = track.Index == Session.SelectedTrack;
			// A slot counts as selected only inside the selected track, so at most one cell is
			// highlighted.
			foreach (var slot in track.Slots) slot.IsSelected = track.IsSelected && slot.Scene == Session.SelectedScene;
		}
		foreach (var scene in Scenes) scene.IsSelected = scene.Index == Session.SelectedScene;
		SelectionShown?.Invoke();
		// The editor follows a selection set by the session only when the cell exists;
		// out-of-range indexes leave it as is.
		if (Session.SelectedTrack != Editor.TrackIndex || Session.SelectedScene != Editor.Scene)
		{
			var track = Tracks.ElementAtOrDefault(Session.SelectedTrack);
			if (track is not null && Session.SelectedScene < track.Slots.Count)
				Editor.Show(track.Index, Session.SelectedScene, track.Model.GetLoop(Session.SelectedScene));
		}
	}

	// --- Reporting ------------------------------------------------------------

	private void ReportRecording(TrackViewModel track)
	{
		// Edge-triggered: the status changes only when runtime.Recording differs from the track's
		// WasRecording, that is, when recording starts or stops.
		var runtime = track.Model.Runtime;
		var recording = runtime.Recording;
		if (recording == track.WasRecording) return;
		track.WasRecording = recording;
		// When recording stops, the loop in the playing slot is inspected: an empty MIDI loop gets
		// the hint about the keyboard and the monitor, a MIDI loop with notes gets its note count,
		// and any other loop leaves the status alone.
		if (recording)
			Status = $"Enregistrement sur « {track.Model.Name} » : jouez ({Project.RecordLengthBars} mesure(s)).";
		else if (track.Model.GetLoop(runtime.PlayingSlot) is MidiLoop { Notes.Length: 0 })
			Status = $"Enregistrement terminé sur « {track.Model.Name} » sans aucune note : le clavier joue-t-il cette piste ? Le moniteur MIDI (en bas à droite) montre ce qu'il envoie.";
		else if (track.Model.GetLoop(runtime.PlayingSlot) is MidiLoop recorded)
			Status = $"Boucle enregistrée sur « {track.Model.Name} » : {recorded.Notes.Length} note(s).";
	}

	public void MoveLoop(Loop loop, SlotViewModel target, bool copy, bool clone)
	{
		// The session returns an error text or null; on error nothing is selected and the text
		// becomes the status.
		var error = Session.MoveLoop(loop, target.Track.Model, target.Scene, copy, clone);
		if (error is not null) { Status = error; return; }
		SelectSlot(target);
		Status = clone ? "Boucle clonée : ce qui change dans l'une change dans l'autre, sauf les tours et la transposition."
			: copy ? "Boucle copiée." : "Boucle déplacée.";
	}

	public void CloneLoop(SlotViewModel slot)
	{
		Session.DuplicateLoop(slot.Track.Index, slot.Scene, clone: true);
		Status = "Boucle clonée dans le premier slot libre en dessous.";
	}

	public void DetachLoop(SlotViewModel slot)
	{
		Session.DetachLoop(slot.Track.Index, slot.Scene);
		Status = "Clone détaché : cette boucle a maintenant son propre contenu.";
	}

	// Counted once per refresh: counting the grid for every cell asked would be quadratic.
	private readonly Dictionary<object, int> _cellsByContent =
		new(ReferenceEqualityComparer.Instance);

	/// <summary>
	/// Content not counted in the latest refresh counts as 1, the loop's own cell.
	/// </summary>
	public int CellsSharing(Loop loop)
		=> _cellsByContent.TryGetValue(loop.ContentKey, out var count) ? count : 1;

	/// <summary>
	/// Rebuilt on every refresh; loops are grouped by ContentKey compared by reference. Example: a
	/// loop cloned into two other slots gives its key a count of 3.
	/// </summary>
	private void CountClones()
	{
		_cellsByContent.Clear();
		foreach (var track in Project.Tracks)
			foreach (var loop in track.Slots)
				if (loop is not null)
					_cellsByContent[loop.ContentKey] =
						_cellsByContent.GetValueOrDefault(loop.ContentKey) + 1;
	}

	public void MoveTrack(int from, int to) => Session.MoveTrack(from, to);
	public void MoveTrack(Track track, TrackViewModel target) => Session.MoveTrack(track, target.Model);
	public void MoveScene(int from, int to) => Session.MoveScene(from, to);

	/// <summary>
	/// The session refuses to remove the last scene and returns false, which gives the second
	/// message.
	/// </summary>
	public void RemoveScene(SceneViewModel scene) => Status = Session.RemoveScene(scene.Index)
		? $"Scène « {scene.Name} » supprimée, avec sa ligne de boucles (Ctrl+Z pour annuler)."
		: "Un projet garde au moins une scène.";

	public void MoveScene(Scene scene, SceneViewModel target)
		=> Session.MoveScene(scene, target.Model);

	/// <summary>Renames a track through the shell's dialog.</summary>
	public async Task RenameTrack(TrackViewModel track)
	{
		// The dialog returns one answer per field; a blank or all-space name keeps the old one.
		var answer = await Ui.AskFields("Renommer la piste",
			new FormField("Nom", track.Name));
		// A null or differently sized answer fails the list pattern and returns without change.
		if (answer is not [var name]) return;
		if (name.Trim().Length > 0) track.Name = name.Trim();
	}

	public async Task EditScene(SceneViewModel scene)
	{
		var answer = await Ui.AskFields($"Scène {scene.Index + 1}",
			new FormField("Nom", scene.Name),
			new FormField("Tempo", scene.Tempo, "En BPM, appliqué au lancement de la scène. Vide : tempo du projet."),
			new FormField("Signature", scene.Signature, "Par exemple 3/4 ou 7/8. Vide : signature du projet."),
			new FormField("Couleur", scene.ColorName, Choices: scene.ColorChoices));
		// Expects four answers in field order; anything else leaves the scene untouched.
		if (answer is not [var name, var tempo, var signature, var color]) return;
		scene.Name = name.Trim();
		scene.Tempo = tempo.Trim();
		scene.Signature = signature.Trim();
		scene.ColorName = color;
		// Say when something didn't stick, rather than swallowing the signature silently:
		// an unknown tempo or signature leaves the scene on the project's.
		List<string> problems = [];
		// A non-empty typed value that comes back empty from the scene was not accepted. Example:
		// typing "vite" as tempo leaves scene.Tempo empty and adds a problem to the status.
		if (tempo.Trim().Length > 0 && scene.Tempo.Length == 0) problems.Add($"tempo « {tempo.Trim()} » illisible");
		if (signature.Trim().Length > 0 && scene.Signature.Length == 0)
			problems.Add($"signature « {signature.Trim()} » illisible (dénominateur 1, 2, 4, 8, 16 ou 32)");
		Status = problems.Count == 0
			? $"Scène {scene.Index + 1} modifiée."
			: "Scène modifiée, sauf : " + string.Join(", ", problems) + ".";
	}

	// --- Audio files and MIDI files -------------------------------------------

	/// <summary>Plays a file to listen to it before using it.</summary>
	public async Task Preview(string path, int bank, int program, bool loop)
	{
		try
		{
			// A non-null note from the session replaces the default listening message.
			var note = await Session.PreviewAsync(path, bank, program, loop);
			Status = note ?? $"Écoute : {Path.GetFileName(path)}";
		}
		catch (Exception ex)
		{
			Status = $"Écoute impossible : {ex.Message}";
		}
	}

	[RelayCommand] private void AddMidiTrack() => Session.AddTrack(TrackKind.Midi);
	[RelayCommand] private void AddAudioTrack() => Session.AddTrack(TrackKind.Audio);
	[RelayCommand] private void AddScene() => Session.AddScene();

	public async Task LoadIntoSelectedSlot(string path)
	{
		// Loads into the selected cell only if it exists; ImportAudioFile then routes MIDI files
		// to MIDI tracks.
		var slot = Tracks.ElementAtOrDefault(Session.SelectedTrack)?.Slots.ElementAtOrDefault(Session.SelectedScene);
		if (slot is not null) await ImportAudioFile(slot, path);
	}

	public void SaveSettings()
	{
		// A failed save only reports on the status line; the settings stay in memory.
		try { Session.Settings.Save(); }
		catch (Exception ex) { Status = "Préférences non enregistrées : " + ex.Message; }
	}

	public void CreateLoop(SlotViewModel slot)
	{
		// Only MIDI tracks get a new empty loop of the project's record length; on audio tracks
		// the slot is only selected.
		if (slot.Track.IsMidi) Session.CreateMidiLoop(slot.Track.Index, slot.Scene, Project.RecordLengthBars);
		SelectSlot(slot);
	}

	public async Task ImportAudio(SlotViewModel slot)
	{
		var path = await Ui.PickFileToOpen("Importer un fichier audio", "Audio", ["*.wav", "*.ogg", "*.mp3", "*.flac"]);
		if (path is not null) await ImportAudioFile(slot, path);
	}

	/// <summary>
	/// Routes by track kind and extension, case-insensitively: MIDI tracks accept only .mid and
	/// .midi, audio tracks refuse them, and any other file on an audio track goes to the session's
	/// audio importer.
	/// </summary>
	public async Task ImportAudioFile(SlotViewModel slot, string path)
	{
		if (slot.Track.IsMidi)
		{
			if (Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi")
				await ImportMidiFile(slot, path);
			else
				Status = "Les fichiers audio vont sur une piste audio (menu Pistes › Ajouter une piste audio).";
			return;
		}
		if (Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi")
		{
			Status = "Les fichiers MIDI vont sur une piste MIDI.";
			return;
		}
		try
		{
			// This status shows while the import is awaited.
			Status = "Chargement de " + Path.GetFileName(path) + "…";
			var loop = await Session.ImportAudioAsync(slot.Track.Index, slot.Scene, path);
			Status = $"{loop.Name} : {loop.Data.DurationSeconds:0.00} s, tempo d'origine estimé {loop.OriginalBpm:0.##} BPM ({loop.LengthTicks / Timing.Ppq} temps)";
			SelectSlot(slot);
		}
		catch (Exception ex) { Status = "Import impossible : " + ex.Message; }
	}

	public async Task ImportMidi(SlotViewModel slot)
	{
		var path = await Ui.PickFileToOpen("Importer un fichier MIDI", "MIDI", ["*.mid", "*.midi"]);
		if (path is not null) await ImportMidiFile(slot, path);
	}

	/// <summary>
	/// Runs synchronously and returns a completed task so it fits the awaiting callers; the import
	/// uses the current transport signature.
	/// </summary>
	private Task ImportMidiFile(SlotViewModel slot, string path)
	{
		try
		{
			var loop = MidiFileIO.Import(path, TimeSignature);
			loop.Color = slot.Track.Model.Color;
			Session.SetLoop(slot.Track.Index, slot.Scene, loop);
			SelectSlot(slot);
			// Bars are ticks divided by TicksPerBar as a double, so with a 960-tick bar a
			// 1920-tick loop reads 2.
			Status = $"{loop.Name} : {loop.Notes.Length} notes, {(double)loop.LengthTicks / TimeSignature.TicksPerBar:0.##} mesure(s)";
		}
		catch (Exception ex) { Status = "Import MIDI impossible : " + ex.Message; }
		return Task.CompletedTask;
	}

	public async Task ExportMidi(SlotViewModel slot)
	{
		// Only MIDI loops are exported, other slots return silently; the export uses the engine's
		// current tempo.
		var loop = slot.Track.Model.GetLoop(slot.Scene);
		if (loop is not MidiLoop midi) return;
		var path = await Ui.PickFileToSave("Exporter la boucle en MIDI", midi.Name, ".mid", "MIDI");
		if (path is null) return;
		try
		{
			MidiFileIO.Export(path, Session.Engine.Bpm, [(midi.Name, midi, slot.Track.Model.EffectiveChannel)], TimeSignature);
			Status = "Exporté : " + path;
		}
		catch (Exception ex) { Status = "Export MIDI impossible : " + ex.Message; }
	}

	[RelayCommand]
	private async Task ExportScene()
	{
		// Takes every track's MIDI loop in the selected scene, in track order, with the track name
		// and effective channel, into one file.
		var scene = Session.SelectedScene;
		List<(string, MidiLoop, int)> loops = [.. Project.Tracks
			.Select(t => (track: t, loop: t.GetLoop(scene) as MidiLoop))
			.Where(x => x.loop is not null)
			.Select(x => (x.track.Name, x.loop!, x.track.EffectiveChannel))];
		if (loops.Count == 0)
		{
			Status = "La scène sélectionnée ne contient aucune boucle MIDI.";
			return;
		}
		var path = await Ui.PickFileToSave("Exporter la scène en MIDI", $"Scène {scene + 1}", ".mid", "MIDI");
		if (path is null) return;
		try
		{
			MidiFileIO.Export(path, Session.Engine.Bpm, loops, TimeSignature);
			Status = "Scène exportée : " + path;
		}
		catch (Exception ex) { Status = "Export de la scène impossible : " + ex.Message; }
	}

	/// <summary>
	/// Unsaved changes are offered for saving first; cancelling stops here.
	/// </summary>
	[RelayCommand] private async Task NewProject()
	{
		if (!await ConfirmDiscardChangesAsync()) return;
		Session.NewProject();
		// The old project's leftovers are collected later at Background priority.
		CollectLoadingGarbageLater();
	}

	[RelayCommand] private async Task DemoProject(DemoStyle style)
	{
		if (!await ConfirmDiscardChangesAsync()) return;
		Session.NewProject(style);
		CollectLoadingGarbageLater();
	}

	/// <summary>Whether the project differs from its saved file; when the comparison fails, it is taken as changed.</summary>
	public bool HasUnsavedChanges()
	{
		// autosave: false makes this a plain comparison; any failure counts as changed, so the
		// user is asked rather than losing work.
		try { return Session.CheckModified(autosave: false); }
		catch (Exception ex)
		{
			ErrorLog.Write("Comparaison avec le projet enregistré", ex);
			return true;
		}
	}

	/// <summary>Asks whether to save modified work before it is closed or replaced.</summary>
	public async Task<bool> ConfirmDiscardChangesAsync()
	{
		// Returns true when it is fine to go on: nothing changed, the save succeeded (button 0) or
		// discarding was chosen (button 1); any other answer, or a failed or cancelled save,
		// returns false.
		if (!HasUnsavedChanges()) return true;
		var answer = await Ui.Ask(
			"Modifications non enregistrées",
			$"Enregistrer les modifications de « {Project.Name} » ?",
			"Enregistrer", "Ne pas enregistrer", "Annuler");
		return answer switch
		{
			0 => await SaveAsync(chooseFile: false),
			1 => true,
			_ => false,
		};
	}

	/// <summary>Compares without blocking the interface; a check asked while one runs is skipped.</summary>
	private void CheckModifiedInBackground()
	{
		// Skipped until startup ends and while a previous check runs; the exchange tests and sets
		// the flag in one atomic step.
		if (!_started || Interlocked.Exchange(ref _checking, 1) == 1) return;
		// Runs off the UI thread; errors are logged and parked in _pendingMessage for Refresh to
		// show.
		_ = Task.Run(() =>
		{
			try { Session.CheckModified(autosave: true); }
			catch (Exception ex)
			{
				ErrorLog.Write("Sauvegarde automatique", ex);
				_pendingMessage = "Sauvegarde automatique impossible : " + ex.Message;
			}
			finally { Volatile.Write(ref _checking, 0); }
		});
	}

	[RelayCommand] private async Task OpenProject()
	{
		var path = await Ui.PickFileToOpen("Ouvrir un projet", "Projet Boucle en Scène", ["*.bes"]);
		// The file is picked before asking about unsaved changes, so cancelling the picker never
		// prompts.
		if (path is null || !await ConfirmDiscardChangesAsync()) return;
		try
		{
			await Session.OpenProjectAsync(path);
			CollectLoadingGarbageLater();
			Status = "Projet ouvert : " + path;
		}
		catch (Exception ex) { Status = "Ouverture impossible : " + ex.Message; }
	}

	[RelayCommand] private Task SaveProject() => SaveAsync(chooseFile: false);
	[RelayCommand] private Task SaveProjectAs() => SaveAsync(chooseFile: true);
	[RelayCommand] private Task About() => Ui.ShowAbout();
	/// <summary>
	/// The shortcuts window is not opened in stage mode.
	/// </summary>
	[RelayCommand] private Task Shortcuts() => StageMode ? Task.CompletedTask : Ui.ShowShortcuts();
	[RelayCommand] private void Close() => Ui.Close();

	[RelayCommand]
	private async Task OpenDocumentation()
	{
		// The documentation file is looked for next to the executable.
		var path = Path.Combine(AppContext.BaseDirectory, "LISEZMOI.txt");
		if (!File.Exists(path))
		{
			Status = "Documentation introuvable : " + path;
			return;
		}
		await Ui.OpenFile(path);
	}

	[RelayCommand]
	private async Task OpenSettings()
	{
		using var settings = new SettingsViewModel(this);
		await Ui.ShowSettings(settings);
		// ExternalClock is re-announced because the clock mode lives in the settings this dialog
		// edits.
		OnPropertyChanged(nameof(ExternalClock));
	}

	/// <summary>Startup work that waits for input windows and file dialogs.</summary>
	public async Task InitializeAsync()
	{
		// Any startup failure is reported, and _started is still set in finally, so the background
		// checks run even after a failed startup.
		try { await StartupAsync(); }
		catch (Exception ex) { ReportError("Initialisation", ex); }
		finally
		{
			_started = true;
			CollectLoadingGarbageLater();
		}
	}

	/// <summary>
	/// Order of startup: controller surfaces, then the SoundFont (the chosen file if it still
	/// exists, else the default finder), then autosave recovery, and only without a recovery the
	/// last project or an Electro demo.
	/// </summary>
	private async Task StartupAsync()
	{
		var settings = Session.Settings;
		SetupSurfaces();
		var soundFont = settings.SoundFontPath is { } chosen && File.Exists(chosen)
			? chosen : BoucleEnScene.Core.Audio.SoundFontBank.FindDefault();
		if (soundFont is not null) await LoadSoundFont(soundFont);
		else Status = "Aucune SoundFont trouvée : choisissez un fichier .sf2 dans Affichage › Préférences pour le synthé intégré.";
		var autosave = Session.Autosave?.Find();
		// A recovered autosave ends startup; declining or failing falls through to the last
		// project.
		if (autosave is not null && await RecoverAsync(autosave)) return;
		if (settings.LastProject is { } last && File.Exists(last))
		{
			try
			{
				await Session.OpenProjectAsync(last);
			}
			catch (Exception ex)
			{
				// A last project that can't be read leaves the current project in place and says
				// so.
				Status = "Dernier projet illisible : " + ex.Message;
			}
		}
		else
		{
			// No last project, or its file is gone: the session starts on a demo.
			Session.NewProject(DemoStyle.Electro);
		}
	}

	/// <summary>Asks whether to take back a changed copy the autosave kept.</summary>
	private async Task<bool> RecoverAsync(ProjectAutosave.Info autosave)
	{
		// Anything other than button 0 ("Récupérer") declines, and startup goes on as if there
		// were no autosave.
		if (await Ui.Ask("Récupération",
			$"{AppInfo.Name} ne s'est pas fermé correctement. Récupérer « {autosave.ProjectName} » " +
			$"tel qu'il était le {autosave.SavedAt:g} (sauvegarde automatique) ?",
			"Récupérer", "Ignorer") != 0)
			return false;
		try
		{
			await Session.RecoverAutosaveAsync(autosave);
			Status = autosave.ProjectPath is null
				? "Projet récupéré : enregistrez-le pour garder les modifications."
				: $"Projet récupéré : enregistrez-le pour garder les modifications ({autosave.ProjectPath}).";
			return true;
		}
		catch (Exception ex)
		{
			Status = "Récupération impossible : " + ex.Message;
			return false;
		}
	}

	public async Task LoadSoundFont(string path)
	{
		try
		{
			Status = "Chargement de la SoundFont " + Path.GetFileName(path) + "…";
			// Once the bank is loaded, every track and the library reread their instrument lists.
			await Session.LoadSoundFontAsync(path);
			foreach (var track in Tracks) track.NotifyInstrumentListsChanged();
			Library.RefreshInstruments();
			CollectLoadingGarbageLater();
			Status = $"SoundFont : {Path.GetFileName(path)} ({Session.SoundFont.Presets.Count} instruments) · Audio : {Audio.Description}";
		}
		catch (Exception ex) { Status = "SoundFont illisible : " + ex.Message; }
	}

	/// <summary>
	/// reload chooses between reloading the controller files and setting up those already known;
	/// both return statuses whose invalid controllers are named on the status line.
	/// </summary>
	public void SetupSurfaces(bool reload = true)
	{
		// A failure to create the user folder is reported but does not stop the setup.
		try { ControllerLibrary.EnsureUserDirectory(); }
		catch (Exception ex) { Status = "Dossier des contrôleurs inaccessible : " + ex.Message; }
		var statuses = reload ? Session.ReloadControllers() : Session.SetupControllers();
		ShowSurfaceStatus();
		RefreshPortLists();
		var invalid = statuses.Where(s => !s.Controller.IsValid).Select(s => s.Controller.Name).ToList();
		if (invalid.Count > 0)
			Status = $"Fichier(s) contrôleur invalide(s) : {string.Join(", ", invalid)} (détails dans Affichage › Préférences)";
	}

	/// <summary>
	/// Lists only mapped surfaces that use MIDI and have an input port, separated by three spaces.
	/// </summary>
	private void ShowSurfaceStatus()
		=> SurfaceStatus = string.Join("   ", Session.Surfaces.OfType<MappedSurface>()
			.Where(s => s.Controller.UsesMidi && s.InputPort != null)
			.Select(DescribeSurface));

	private string DescribeSurface(MappedSurface surface)
	{
		// One-based range clipped to count. Example: offset 8, size 8, count 12 gives "9–12";
		// offset 11, size 8, count 12 gives "12".
		static string Range(int offset, int size, int count)
		{
			var last = Math.Min(count, offset + size);
			return last <= offset + 1 ? $"{offset + 1}" : $"{offset + 1}–{last}";
		}

		List<string> parts = [surface.Name];
		// The grid range is shown only when the controller definition has a grid and the project
		// has tracks and scenes.
		if (surface.Controller.Definition.Grid is { } grid && Tracks.Count > 0 && Scenes.Count > 0)
			parts.Add($"pistes {Range(surface.TrackOffset, grid.Columns, Tracks.Count)}, scènes {Range(surface.SceneOffset, grid.Rows, Scenes.Count)}");
		// The knob page is shown only when there is more than one page and the current page
		// exists.
		if (surface.Controller.KnobPages.Count > 1 && surface.Controller.KnobPages.TryGetValue(surface.KnobPage, out var knobs))
			parts.Add("potentiomètres : " + KnobPageText(knobs));
		return string.Join(" · ", parts);
	}

	/// <summary>
	/// A page whose linked knobs all send control changes collapses to one label; otherwise each
	/// action kind is named once, so eight volume knobs read "volume". A page with no linked knob
	/// gives an empty text.
	/// </summary>
	private static string KnobPageText(ControlAction[] page)
	{
		var linked = page.Where(a => a.Kind != ControlActionKind.None).ToList();
		if (linked.Count > 0 && linked.All(a => a.Kind == ControlActionKind.ControlChange))
			return "CC de l'instrument";
		return string.Join(", ", linked.Select(a => a.Kind switch
		{
			ControlActionKind.TrackVolume => "volume",
			ControlActionKind.TrackPan => "panoramique",
			ControlActionKind.Tempo => "tempo",
			ControlActionKind.MasterVolume => "Master",
			ControlActionKind.MasterPan => "panoramique Master",
			ControlActionKind.QuantizeStrength => "force",
			ControlActionKind.Swing => "swing",
			ControlActionKind.ControlChange => "CC " + a.Number,
			_ => a.Kind.ToString(),
		}).Distinct());
	}

	private void CheckMidiPortsInBackground()
	{
		// The same one-at-a-time guard as the autosave check, with its own flag; results go to the
		// UI thread only when a port changed.
		if (!_started || Interlocked.Exchange(ref _checkingPorts, 1) == 1) return;
		_ = Task.Run(() =>
		{
			try
			{
				var changes = Session.CheckMidiPorts();
				if (changes.Any) Dispatcher.UIThread.Post(() => OnMidiPortsChanged(changes));
			}
			catch (Exception ex)
			{
				ErrorLog.Write("Reconnexion MIDI", ex);
				_pendingMessage = "Reconnexion MIDI impossible : " + ex.Message;
			}
			finally { Volatile.Write(ref _checkingPorts, 0); }
		});
	}

	private void OnMidiPortsChanged(PortChanges changes)
	{
		ShowSurfaceStatus();
		RefreshPortLists();
		List<string> parts = [];
		if (changes.Connected.Count > 0) parts.Add("branché : " + string.Join(", ", changes.Connected));
		if (changes.Disconnected.Count > 0) parts.Add("débranché : " + string.Join(", ", changes.Disconnected));
		// Example: "MIDI branché : A · débranché : B", with either part left out when empty.
		Status = "MIDI " + string.Join(" · ", parts);
	}

	/// <summary>Reports a clear message and keeps details where support can find them.</summary>
	public void ReportError(string context, Exception exception)
	{
		// The full exception goes to the log file, while the status keeps only its message and the
		// log path.
		ErrorLog.Write(context, exception);
		Status = $"{context} : {exception.Message} (détails dans {ErrorLog.FilePath})";
	}

	/// <summary>Computer keyboard → MIDI note → the same path as the controller's pads.</summary>
	public bool HandleKey(string key, bool pressed) => Session.HandleKey(key, pressed);

	public void RefreshPortLists()
	{
		// Replaced lists rather than updated ones; the tracks are then told to reread their
		// instrument choices.
		OutputPortNames = Session.Ports.OutputPorts().Select(p => p.Name).ToList();
		PlayingInputNames = Session.PlayingInputs();
		// New MIDI outputs refresh each track's choices
		foreach (var track in Tracks) track.NotifyInstrumentListsChanged();
	}

	private void CollectLoadingGarbageLater()
	{
		// Collected once the interface is idle again, after the load.
		Dispatcher.UIThread.Post(Session.CollectLoadingGarbage,
			DispatcherPriority.Background);
	}

	// --- View rebuild ---------------------------------------------------------

	private void Rebuild()
	{
		// A different project is announced once, so the view can reset itself for it.
		if (!ReferenceEquals(_shownProject, Project))
		{
			_shownProject = Project;
			// Posted, so the view resets only after this rebuild has created the new track and
			// scene models.
			Dispatcher.UIThread.Post(() => ProjectShown?.Invoke());
		}
		// Old track and scene view models are dropped, not reused.
		Tracks.Clear();
		var tracks = Project.Tracks;
		for (var t = 0; t < tracks.Count; t++) Tracks.Add(new TrackViewModel(this, tracks[t], t));
		Scenes.Clear();
		var scenes = Project.Scenes;
		for (var s = 0; s < scenes.Count; s++) Scenes.Add(new SceneViewModel(this, scenes[s], s));
		Editor.RefreshTitle();
		// If the engine already runs this project, its live tempo and signature win over the
		// stored ones.
		var running = ReferenceEquals(Session.Engine.Project, Project);
		_bpm = running ? Session.Engine.Bpm : Project.Bpm;
		_engineSignature = Session.Engine.ChosenSignature;
		_signature = running ? _engineSignature : Project.TimeSignature;
		// Start the sliders where each value is: they would otherwise draw themselves at zero
		// while reporting a value that was never chosen, which a following change compounds.
		_shownStrength = Project.RecordQuantize.Strength;
		_shownSwing = Project.RecordQuantize.Swing;
		_shownMaster = Project.MasterVolume;
		_shownMasterPan = Project.MasterPan;
		// Every control bound to the project follows the new state.
		foreach (var property in new[]
		{
			nameof(Bpm), nameof(TempoText), nameof(Metronome), nameof(MetronomeWhileRecording), nameof(MetronomeVolume), nameof(Overdub), nameof(LaunchQuantization),
			nameof(RecordLength), nameof(CountIn), nameof(QuantizeGrid), nameof(QuantizeOnRecord), nameof(QuantizeStrength), nameof(Swing), nameof(QuantizeEnds),
			nameof(MasterVolume), nameof(MasterPan),
			nameof(TimeSignatures), nameof(TimeSignature), nameof(SignatureText),
		}) OnPropertyChanged(property);
		// Keep the selection inside the grid.
		var selectedTrack = Math.Clamp(Session.SelectedTrack, 0, Math.Max(0, Tracks.Count - 1));
		// Math.Max keeps the upper bound at 0 for an empty grid, so Clamp always gets valid
		// bounds.
		var selectedScene = Math.Clamp(Session.SelectedScene, 0, Math.Max(0, Scenes.Count - 1));
		// An empty grid or a missing cell empties the editor with -1 indexes.
		if (Tracks.Count > 0 && Tracks[selectedTrack].Slots.Count > selectedScene)
			SelectSlot(Tracks[selectedTrack].Slots[selectedScene]);
		else
			Editor.Show(-1, -1, null);
		UpdateTitle();
		// Raised directly: Rebuild already runs on the UI thread.
		AssociationsChanged?.Invoke();
		// Also re-reads the shown slider values set just above, so the view matches at once (after
		// Ctrl+Z or Ctrl+Y too).
		SafeRefresh();
	}

	private void UpdateTitle()
	{
		_shownModified = Session.IsModified;
		// An asterisk before the name marks unsaved changes; the path in parentheses appears only
		// once the project has a file.
		Title = $"{AppInfo.Name} — {(_shownModified ? "*" : "")}{Project.Name}{(Session.ProjectPath is null ? "" : " (" + Session.ProjectPath + ")")}";
	}

	private void SafeRefresh()
	{
		try { Refresh(); }
		catch (Exception ex)
		{
			// Failures are told apart by type and stack trace, so the same one reported on every
			// tick shows once.
			var signature = ex.GetType().Name + ex.StackTrace;
			if (signature == _lastRefreshError) return;
			_lastRefreshError = signature;
			ReportError("Erreur d'affichage", ex);
		}
	}

	private void Refresh()
	{
		// Runs on every tick; it should stay cheap, because it also runs at the end of each
		// Rebuild.
		var engine = Session.Engine;
		var position = engine.Position;
		// The blinking follows the wall clock, so it goes on while the transport is stopped.
		var blink = Stopwatch.GetTimestamp() * 4 / Stopwatch.Frequency % 2 == 0;
		IsPlaying = engine.IsPlaying;
		Position = engine.FormatPosition();
		var engineSignature = engine.Signature;   // ticks per beat of the bar now sounding
		// Example with 480 ticks per beat: 130 ticks into the bar, 130 % 480 = 130, which is not
		// below 120, so no flash; at 100 ticks it flashes.
		BeatFlash = IsPlaying && (position - engine.BarStart) % engineSignature.TicksPerBeat < engineSignature.TicksPerBeat / 4.0;
		// The signature the transport will sound at — so a signature picked in the scene
		// editor or by a scene change shows in the transport bar, with no rebuild needed.
		var chosen = engine.ChosenSignature;
		// Compared with the last engine value, not the shown one, so a signature the user just
		// picked is not overwritten on every frame before the engine adopts it.
		if (chosen != _engineSignature)
		{
			_engineSignature = chosen;
			if (chosen != _signature)
			{
				_signature = chosen;
				OnPropertyChanged(nameof(TimeSignatures));
				OnPropertyChanged(nameof(TimeSignature));
				OnPropertyChanged(nameof(SignatureText));
				Editor.NotifySignatureChanged();
			}
		}
		// The engine may change the tempo on its own.
		if (Math.Abs(engine.Bpm - _bpm) > 0.001)
		{
			_bpm = engine.Bpm;
			OnPropertyChanged(nameof(Bpm));
			OnPropertyChanged(nameof(TempoText));
		}
		// Values that may change without telling this model are checked from time to time.
		if (Overdub != Project.Overdub || _frame % 15 == 0)
		{
			// Re-announced every fifteenth frame, together with the surface status.
			foreach (var property in new[] { nameof(Overdub), nameof(Metronome), nameof(QuantizeOnRecord), nameof(QuantizeEnds), nameof(OctaveText) })
				OnPropertyChanged(property);
			ShowSurfaceStatus();
		}
		// Sliders set by the user already match their shown fields, so only changes made elsewhere
		// pass.
		RefreshMoved(ref _shownStrength, Project.RecordQuantize.Strength, nameof(QuantizeStrength), BindingAction.QuantizeStrength);
		RefreshMoved(ref _shownSwing, Project.RecordQuantize.Swing, nameof(Swing), BindingAction.Swing);
		RefreshMoved(ref _shownMaster, Project.MasterVolume, nameof(MasterVolume), BindingAction.MasterVolume);
		RefreshMoved(ref _shownMasterPan, Project.MasterPan, nameof(MasterPan), BindingAction.MasterPan);
		// Counted before the tracks refresh, so their cells read current clone counts.
		CountClones();
		foreach (var track in Tracks)
		{
			track.Refresh(position, blink);
			ReportRecording(track);
			// If the editor's cell now holds a different loop object (recorded, replaced or
			// removed), the editor reopens on it.
			if (track.Index == Editor.TrackIndex && !ReferenceEquals(track.Model.GetLoop(Editor.Scene), Editor.Loop))
				Editor.Show(Editor.TrackIndex, Editor.Scene, track.Model.GetLoop(Editor.Scene));
		}
		// A scene is playing if any track plays its slot, and pending if any track waits to launch
		// it or to stop it.
		foreach (var scene in Scenes)
			scene.Refresh(
				Project.Tracks.Any(t => t.Runtime.PlayingSlot == scene.Index),
				Project.Tracks.Any(t => t.Runtime.PendingSlot == scene.Index || (t.Runtime.PlayingSlot == scene.Index && t.Runtime.PendingStop)),
				blink);
		if (StageMode)
			PlayingScenes = string.Join(" · ", Scenes.Where(s => s.IsPlaying).Select(s => s.Name));
		Editor.Refresh(position);
		// Audio that cannot be played safely is replaced with silence, but never silently.
		if (Audio.Underruns != _shownUnderruns)
		{
			_shownUnderruns = Audio.Underruns;
			// The scheduler follows the output's new latency.
			Session.Scheduler.AudioLatency = Audio.Latency;
			// The status reports the underrun count and the output's new latency in milliseconds.
			Status = $"Décrochage audio ({_shownUnderruns}) : la réserve passe à {Audio.Latency.TotalMilliseconds:0} ms.";
		}
		if (engine.InvalidSamples != _shownInvalidSamples)
		{
			_shownInvalidSamples = engine.InvalidSamples;
			Status = engine.LastInvalidTrack is { } blamed
				? $"Son invalide (NaN ou infini) sur la piste « {blamed.Name} » : remplacé par du silence."
				: "Son invalide (NaN ou infini) sur la sortie : remplacé par du silence.";
		}
		// The master meter falls back continuously, whether or not the transport is playing.
		_masterBallistics.Update(engine.TakeMasterPeak());
		MasterMeter = _masterBallistics.Level;
		MasterMeterPeak = _masterBallistics.Peak;
		// Taken with Interlocked.Exchange so a value written by another thread between read and
		// clear is not lost.
		var monitorText = Interlocked.Exchange(ref _pendingMonitor, null);
		if (monitorText is not null) MidiMonitor = monitorText;
		var msgText = Interlocked.Exchange(ref _pendingMessage, null);
		if (msgText is not null) Status = msgText;
		// The increment happens here, so the tests below see the new frame count while the
		// fifteen-frame test above saw the old one.
		if (++_frame % 6 == 0) Session.Tick();
		if (_frame % 30 == 0) CheckModifiedInBackground();
		if (_frame % 30 == 15) CheckMidiPortsInBackground();
		// Title rebuilt only when the modified flag differs from the one it was built with.
		if (Session.IsModified != _shownModified) UpdateTitle();
	}

	/// <summary>Computer keyboard playing live: note on/off through the same path as everything else.</summary>
	public void PlayComputerNote(int note, bool on) => Session.PlayLive(
		on ? MidiMessage.NoteOn(0, note, 100) : MidiMessage.NoteOff(0, note, 0), Stopwatch.GetTimestamp(), "Clavier de l'ordinateur");

	/// <summary>
	/// Only the refresh timer stops; background checks already started finish on their own.
	/// </summary>
	public void Shutdown() => _timer.Stop();

	// --- File operations ------------------------------------------------------

	private async Task<bool> SaveAsync(bool chooseFile)
	{
		// A file dialog opens for Save As or when the project has never been saved; cancelling it
		// returns false.
		var path = chooseFile || Session.ProjectPath is null
			? await Ui.PickFileToSave("Enregistrer le projet", Project.Name, ".bes", "Projet Boucle en Scène")
			: Session.ProjectPath;
		return path is not null && Save(path);
	}

	private bool Save(string path)
	{
		try
		{
			// On failure the title and path stay as they were, and the status shows the reason.
			Session.SaveProject(path);
			Status = "Enregistré : " + path;
			UpdateTitle();
			return true;
		}
		catch (Exception ex)
		{
			Status = "Enregistrement impossible : " + ex.Message;
			return false;
		}
	}
}
