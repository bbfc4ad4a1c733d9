/*
 * Backs the preferences window. The constructor copies the session's settings into editable
 * properties, and Apply is the only place that writes them back, then reloads surfaces and saves.
 * LoadChoices rebuilds the controller and MIDI clock option lists from the session and reselects
 * the stored values. It runs at construction and again after every controller reload or preset
 * restore. The constructor subscribes to the session's refused-OSC-sender event, and Dispose
 * removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Session;
using BoucleEnScene.Midi;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoucleEnScene.App.ViewModels;

/// <summary>Préférences : contrôleurs, connexions MIDI, OSC et son.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>Valeur de « Aucun », réservée dans le projet.</summary>
    private const string None = "";

    private readonly MainWindowViewModel _main;
    /// <summary>
    /// A null Value means automatic, None means no controller, and any other value is a controller
    /// name. A change re-notifies the four derived properties, so the status text and buttons
    /// follow the selection.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ControllerState), nameof(ControllerDescription),
        nameof(CanEditFile), nameof(CanRestorePreset))]
    private Option<string>? _controller;
    /// <summary>Texte affiché si le retour au preset livré a échoué : on ne ferme pas la fenêtre pour l'annoncer.</summary>
    [ObservableProperty] private string _restoreError = "";
    [ObservableProperty] private bool _oscEnabled;
    /// <summary>
    /// Kept as a double and only clamped to 1–65535 and cast to int in Apply; OscTarget shows it
    /// with no decimals.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OscTarget))]
    private double _oscPort;
    /// <summary>
    /// Value true means listening on every interface, false means loopback only.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OscOnNetwork), nameof(OscTarget))]
    private Option<bool>? _oscListen;
    [ObservableProperty] private string _soundFontPath;
    [ObservableProperty] private int _bufferFrames;
    [ObservableProperty] private Option<string>? _clockSource;
    [ObservableProperty] private Option<string>? _clockTarget;
    [ObservableProperty] private double _midiOffset;

    public SettingsViewModel(MainWindowViewModel main)
    {
        _main = main;
        var settings = main.Session.Settings;
        SoundFontPath = settings.SoundFontPath ?? "";
        MidiOffset = settings.MidiOutputOffsetMs;
        // Picks the smallest choice at least as large as the stored size, so BufferChoices must
        // stay ascending. Stored 1000 gives 1024, 512 stays 512, and 4096 falls back to 2048.
        BufferFrames = BufferChoices.FirstOrDefault(c => c >= settings.AudioBufferFrames,
            BufferChoices[^1]);
        OscEnabled = settings.OscEnabled;
        OscPort = settings.Osc.Port;
        OscListen = OscListenChoices[
            IPAddress.TryParse(settings.Osc.Bind, out var bind) && !IPAddress.IsLoopback(bind) ? 1 : 0];
        // A copy, so adding or removing senders touches settings only in Apply; a null list starts
        // empty.
        OscAllowed = new ObservableCollection<string>(settings.Osc.Allow ?? new());
        // Fills the refused list with senders already known before listening for new ones.
        RefreshOscRefused();
        Session.OscSenderRefused += OnOscSenderRefused;
        LoadChoices();
    }

    public IReadOnlyList<Option<string>> Controllers { get; private set; } = Array.Empty<Option<string>>();
    public IReadOnlyList<Option<bool>> OscListenChoices { get; } = new[]
    {
        new Option<bool>(false, "Cet ordinateur seulement"),
        new Option<bool>(true, "Le réseau (téléphone, tablette, autre ordinateur)")
    };
    [ObservableProperty] private string _oscNewAllowed = "";
    [ObservableProperty] private string _oscAllowError = "";
    /// <summary>Expéditeurs de paquets refusés : à un clic, on les autorise.</summary>
    public ObservableCollection<string> OscRefused { get; } = new();
    public IReadOnlyList<int> BufferChoices { get; } = new[] { 512, 768, 1024, 1536, 2048 };
    public IReadOnlyList<Option<string>> ClockSources { get; private set; } = Array.Empty<Option<string>>();
    public IReadOnlyList<Option<string>> ClockTargets { get; private set; } = Array.Empty<Option<string>>();

    public void Dispose() => Session.OscSenderRefused -= OnOscSenderRefused;

    private LiveSession Session => _main.Session;

    public string ControllerState
    {
        get
        {
            // Only MIDI-using controllers count for every message below.
            var active = Session.ControllerStatuses.Where(st => st.Controller.UsesMidi).ToList();
            // Automatic mode lists the names of every active MIDI controller.
            if (Controller?.Value is not string name)
            {
                var on = active.Where(st => st.Active).Select(st => st.Controller.Name).ToList();
                return on.Count > 0 ? "Branché : " + string.Join(", ", on) + "."
                    : "Aucun appareil branché ne correspond à un fichier contrôleur.";
            }
            if (name == None)
                return "Aucun contrôleur : les claviers MIDI jouent quand même la piste armée ou sélectionnée.";
            var status = active.FirstOrDefault(st => st.Controller.Name == Controller.Value);
            // A chosen name with no status shows nothing.
            if (status is null) return "";
            if (status.Active)
                return $"Branché : pads et boutons sur « {status.InputPort} »"
                    + (status.OutputPort is not null ? $", LEDs sur « {status.OutputPort} »" : "") + ".";
            // Not active but enabled shows the session's own message; not enabled means the choice
            // is still pending until Apply.
            return status.Enabled ? status.Message
                : "Sera branché à l'application des préférences s'il est présent.";
        }
    }

    public string ControllerDescription => SelectedFile?.Definition.Description ?? "";

    /// <summary>
    /// One line per invalid controller file: the file name, then its errors joined by " · ".
    /// HasProblems rebuilds this string on each read.
    /// </summary>
    public string Problems => string.Join("\n",
        Session.Controllers.Where(c => !c.IsValid)
            .Select(c => Path.GetFileName(c.FilePath) + " : " + string.Join(" · ", c.Errors)));
    public bool HasProblems => Problems.Length > 0;

    /// <summary>Le fichier que le bouton d'édition ouvrira : le choisi, ou celui de l'appareil branché.</summary>
    private CompiledController? SelectedFile => Controller?.Value switch
    {
        null => Session.ControllerStatuses.FirstOrDefault(st => st.Active && st.Controller.UsesMidi)?.Controller,
        "" => null,
        var name => Session.Controllers.FirstOrDefault(c => c.Name == name)
    };
    /// <summary>
    /// Automatic picks the first active MIDI controller, "Aucun" yields nothing, and a name missing
    /// from Session.Controllers also yields nothing.
    /// </summary>
    public bool CanEditFile => SelectedFile is not null;

    /// <summary>Offre le retour au preset livré : c'est le fichier que Boucle en Scène sait remplacer sans risque.</summary>
    public bool CanRestorePreset => SelectedFile is { } f && ControllerLibrary.ReplacedPreset(f) is not null;

    /// <summary>Ce que la case demande de confirmer : le fichier repart de zéro, avec tous ses ajouts.</summary>
    public string RestorePresetQuestion
    {
        get
        {
            // Empty when no shipped preset can replace the selected file.
            if (SelectedFile is not { } chosen || ControllerLibrary.ReplacedPreset(chosen) is not { } preset)
                return "";
            var text = $"« {preset.Name} » reprendra le preset livré, avec ses mises à jour. Votre copie n'est pas perdue : "
                + "elle reste dans le dossier de vos contrôleurs, sous-dossier « sauvegarde ».";
            // When the copy's name differs from the preset's, associations saved under the copy's
            // name will not follow, hence the extra hint.
            return preset.Name == chosen.Name ? text
                : text + " Votre copie s'appelle « " + chosen.Name + " » : les associations faites sous ce nom attendront. "
                    + "Pour les retrouver : MIDI › Associations du projet, « Rattacher à… ».";
        }
    }

    /// <summary>Retour à une description livrée : fichier posé, liste relue, associations cherchées sous le nom du livré.</summary>
    public void RestorePreset()
    {
        // Same guard as CanRestorePreset, so a call with nothing restorable does nothing.
        if (SelectedFile is not { } chosen || ControllerLibrary.ReplacedPreset(chosen) is not { } preset) return;
        try
        {
            // The returned value describes where the user's copy was kept and is shown in the
            // status bar.
            var kept = ControllerLibrary.RestorePreset(chosen);
            RestoreError = "";
            // An explicit choice of the replaced file switches to the preset's name; automatic or
            // another controller stays as it was. Example: "Pad (copie)" chosen, preset "Pad"
            // gives "Pad".
            Session.Settings.Controller = Controller?.Value == chosen.Name ? preset.Name : Controller?.Value;
            // Reload before LoadChoices so the rebuilt list contains the restored preset and
            // reselects the updated setting.
            _main.SetupSurfaces(reload: true);
            _main.SaveSettings();
            LoadChoices();
            _main.Status = $"« {preset.Name} » : retour au preset livré. Votre copie est gardée : {kept}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors land here and stay visible in the window; other exceptions
            // propagate.
            RestoreError = "Retour au preset impossible : " + exception.Message;
        }
    }

    private void LoadChoices()
    {
        // Automatic (null) and "Aucun" always come first. Only valid, MIDI-using controllers that
        // are not associations-only are offered.
        Controllers = new[] { new Option<string>(null, "Automatique (selon l'appareil branché)"),
            new Option<string>(None, "Aucun") }
            .Concat(Session.Controllers
                .Where(c => c.IsValid && c.UsesMidi && !c.AssociationsOnly)
                .Select(c => new Option<string>(c.Name, c.Name))).ToList();
        OnPropertyChanged(nameof(Controllers));
        var chosen = Session.Settings.Controller;
        // A stored name missing from the list, such as an invalid file, falls back to automatic.
        Controller = Controllers.FirstOrDefault(o => o.Value == chosen) ?? Controllers[0];

        var inputs = Session.Ports.InputPorts().Select(p => p.Name).ToList();
        var outputs = Session.Ports.OutputPorts().Select(p => p.Name).ToList();
        ClockSources = new[] { new Option<string>(null, "Interne : Boucle en Scène donne le tempo") }
            .Concat(inputs.Select(n => new Option<string>(n, "Suivre l'horloge de « " + n + " »"))).ToList();
        ClockTargets = new[] { new Option<string>(null, "Aucune") }
            .Concat(outputs.Select(n => new Option<string>(n, n))).ToList();
        OnPropertyChanged(nameof(ClockSources));
        OnPropertyChanged(nameof(ClockTargets));
        var settings = Session.Settings;
        // External mode whose input port is absent shows the internal option; Apply would then
        // store internal mode.
        ClockSource = settings.ClockMode == ClockMode.External
            ? ClockSources.FirstOrDefault(o => o.Value == settings.ClockInput) ?? ClockSources[0] : ClockSources[0];
        // Shows only the first stored output that is present. Apply keeps one output, so any
        // others are dropped then.
        ClockTarget = ClockTargets.FirstOrDefault(
            o => o.Value is { } p && settings.ClockOutputs.Contains(p)) ?? ClockTargets[0];

        // These are computed, not stored, so they are re-announced after each reload.
        OnPropertyChanged(nameof(Problems));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(CanRestorePreset));
    }

    [RelayCommand]
    private async Task EditFile()
    {
        if (SelectedFile is not { } chosen) return;
        try
        {
            // Any failure, from resolving the path or opening it, is reported in the status bar
            // rather than thrown.
            var file = ControllerLibrary.EditableFile(chosen);
            await _main.Ui.OpenFile(file);
            _main.Status = "Fichier ouvert : " + file
                + ". Après modification : Préférences › Recharger les fichiers.";
        }
        catch (Exception exception)
        {
            _main.Status = "Impossible d'ouvrir le fichier : " + exception.Message;
        }
    }
    public Task OpenControllersFolder() => _main.Ui.OpenFolder(ControllerLibrary.UserDirectory);
    [RelayCommand]
    private void ReloadControllers()
    {
        // Stores the current selection first so LoadChoices reselects it after the reload. This
        // method does not call SaveSettings.
        Session.Settings.Controller = Controller?.Value;
        _main.SetupSurfaces(reload: true);
        LoadChoices();
    }

    /// <summary>
    /// No selection counts as this computer only.
    /// </summary>
    public bool OscOnNetwork => OscListen?.Value ?? false;
    public ObservableCollection<string> OscAllowed { get; }
    public string OscState => Session.OscOfPreferencesState ?? "Prendra effet à l'application des préférences.";
    public string OscTarget
    {
        get
        {
            if (!OscOnNetwork)
                return $"Dans l'application OSC de cet ordinateur, envoyez vers 127.0.0.1, port {OscPort:0}.";
            var addresses = OscServer.LocalAddresses();
            return addresses.Count > 0
                ? $"Dans l'application OSC, envoyez vers {string.Join(" ou ", addresses)}, port {OscPort:0}."
                : $"Cet ordinateur n'est sur aucun réseau pour l'instant. Port {OscPort:0}.";
        }
    }
    [RelayCommand]
    private void AddOscAllowed()
    {
        // Blank input is ignored silently. Invalid input keeps the text and shows an error. Valid
        // input clears both and goes through AllowOscSender, which avoids duplicates.
        var value = OscNewAllowed.Trim();
        if (value.Length == 0) return;
        if (!CompiledController.TryParseNetwork(value, out _))
        {
            OscAllowError = "« " + value + " » n'est ni une adresse IP (192.168.1.20) ni une plage (192.168.1.0/24).";
            return;
        }
        OscAllowError = "";
        OscNewAllowed = "";
        AllowOscSender(value);
    }
    /// <summary>Autorise un expéditeur : ses prochains paquets sont relayés au lieu d'être refusés.</summary>
    [RelayCommand]
    private void AllowOscSender(string sender)
    {
        // Exact string match; the new permission reaches the session only when Apply copies
        // OscAllowed into settings.
        OscRefused.Remove(sender);
        if (!OscAllowed.Contains(sender)) OscAllowed.Add(sender);
    }
    [RelayCommand] private void RemoveOscAllowed(string sender) => OscAllowed.Remove(sender);

    /// <summary>
    /// Posting to the UI dispatcher keeps changes to the bound collection on the UI thread,
    /// whatever thread raises the event.
    /// </summary>
    private void OnOscSenderRefused() => Dispatcher.UIThread.Post(RefreshOscRefused);

    private void RefreshOscRefused()
    {
        // Adds only senders that are neither allowed nor already listed. Removing an allowed
        // sender lets it reappear at the next refresh if the session still reports it refused.
        foreach (var sender in Session.RefusedOscSenders
                     .Where(s => !OscAllowed.Contains(s) && !OscRefused.Contains(s)))
            OscRefused.Add(sender);
    }
    public string AudioDescription
        => $"{_main.Audio.Description} · latence ≈ {_main.Audio.Latency.TotalMilliseconds:0} ms";

    public async Task BrowseSoundFont()
    {
        var path = await _main.Ui.PickFileToOpen(
            "Choisir une SoundFont", "SoundFont", new[] { "*.sf2" });
        // A cancelled picker leaves the current path unchanged.
        if (path is not null) SoundFontPath = path;
    }

    public async Task Apply()
    {
        var settings = Session.Settings;
        settings.Controller = Controller?.Value;
        // Per-controller port choices are cleared on every Apply.
        settings.ControllerPorts.Clear();
        // A source with a port means external clock from that input; null means internal.
        settings.ClockMode = ClockSource?.Value is not null ? ClockMode.External : ClockMode.Internal;
        settings.ClockInput = ClockSource?.Value;
        settings.ClockOutputs = ClockTarget?.Value is { } target ? new() { target } : new();
        settings.MidiOutputOffsetMs = MidiOffset;
        settings.AudioBufferFrames = BufferFrames;
        // Port 70000 becomes 65535 and 0 becomes 1; Bind is every interface or loopback.
        var osc = new OscSettings
        {
            Port = (int)Math.Clamp(OscPort, 1, 65535),
            Bind = OscOnNetwork ? "0.0.0.0" : "127.0.0.1",
            Allow = OscAllowed.ToList()
        };
        // Computed before settings are overwritten. The allow list is compared in order, so a
        // reordering counts as a change.
        var oscChanged = OscEnabled != settings.OscEnabled || osc.Port != settings.Osc.Port
                         || osc.Bind != settings.Osc.Bind
                         || !osc.Allow.SequenceEqual(settings.Osc.Allow ?? new());
        settings.OscEnabled = OscEnabled;
        settings.Osc = osc;
        Session.ApplySettings();
        _main.SetupSurfaces(reload: true);
        // The OSC state is shown only when OSC is enabled and something about it changed.
        if (oscChanged && OscEnabled) _main.Status = Session.OscOfPreferencesState ?? "";
        _main.RefreshPortLists();
        // Loads only a non-blank path that differs from the loaded font; a blank path does not
        // unload the current font.
        if (!string.IsNullOrWhiteSpace(SoundFontPath)
            && SoundFontPath != Session.SoundFont?.Path)
            await _main.LoadSoundFont(SoundFontPath);
        // Saves last, after the session, surfaces and SoundFont have taken the new values.
        _main.SaveSettings();
    }
}
