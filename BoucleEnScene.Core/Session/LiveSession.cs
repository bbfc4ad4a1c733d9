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
/// Coordonne le MIDI, les contrôleurs, le transport, les projets et la grille.
/// </summary>
public sealed partial class LiveSession : IDisposable
{
    /// <summary>Nom fixe de l'appareil virtuel associé au clavier de l'ordinateur.</summary>
    private const string KeyboardName = "Clavier de l'ordinateur";

    private const int MaxGridHistory = 100;

    /// <summary>
    /// Lock order: ReloadControllers takes _setupLock, then _hardwareLock, then _saveLock, and
    /// ReplaceProject takes _saveLock before _modelLock.
    /// </summary>
    private readonly object _hardwareLock = new();
    private List<CompiledController> _controllerFiles = [];
    private string? _builtInDirectory;
    private string? _userDirectory;
    private string? _defaultAssociationsFile;
    private bool _controllersLoaded;
    private readonly object _modelLock = new();
    private readonly object _setupLock = new();
    private readonly object _saveLock = new();
    private byte[] _savedFingerprint;
    private byte[] _autosavedFingerprint = [];
    private long _lastAutosave;
    private volatile bool _modified;
    private readonly TapTempo _tapTempo = new();
    private readonly WarpService _warp = new();
    private readonly List<IControlSurface> _surfaces = [];
    private readonly Dictionary<int, OscServer> _oscServers = [];
    /// <summary>
    /// Replaced whole and never modified, so readers go through a snapshot without locking.
    /// </summary>
    private volatile OscRoute[] _oscRoutes = [];
    private readonly Dictionary<System.Net.IPAddress, int> _refusedOscSenders = [];
    private readonly System.Threading.Timer _surfaceTimer;
    /// <summary>
    /// One shift per MIDI channel (16) and note (128).
    /// </summary>
    private readonly int[,] _liveTranspose = new int[16, 128];
    private volatile int _selectedTrack;
    private volatile int _selectedScene;
    private SoundFontInstrument? _previewInstrument;

    /// <summary>Délai minimal entre deux copies automatiques du projet ouvert.</summary>
    public TimeSpan AutosaveInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Contrôleurs reconnus depuis le dossier des fichiers de contrôle.</summary>
    public IReadOnlyList<CompiledController> Controllers { get; private set; } = [];

    /// <summary>Résultat du branchement des contrôleurs aux ports actuels.</summary>
    public IReadOnlyList<ControllerStatus> ControllerStatuses { get; private set; } = [];

    private string UserDirectory => _userDirectory ?? ControllerLibrary.UserDirectory;

    /// <summary>L'OSC des Préférences est actif et aucun fichier contrôleur ne porte son nom.</summary>
    private bool UsesOscOfPreferences
        => Settings.OscEnabled && _controllerFiles.All(f => f.Name != OscDeviceName);

    /// <summary>Fichier des associations par défaut, ou <c>null</c> avec un dossier utilisateur imposé sans lui.</summary>
    private string? DefaultAssociationsFile
        => _defaultAssociationsFile
           ?? (_userDirectory is null ? Path.Combine(AppInfo.DataDirectory, "associations-par-defaut.json") : null);

    public LiveSession(AppSettings settings, IMidiBackend backend, int sampleRate,
                       TimeSpan audioLatency)
    {
        Settings = settings;
        SampleRate = sampleRate;
        Ports = new MidiPortManager(backend);
        Scheduler = new MidiOutScheduler(Ports, audioLatency) { ExtraOffsetMs = settings.MidiOutputOffsetMs };
        Project = Project.CreateDefault();
        // Fingerprinted at once, so the default project starts unmodified.
        _savedFingerprint = ProjectSerializer.Fingerprint(Project);
        Engine = new LiveEngine(Project, sampleRate, Scheduler);
        Clock = new MidiClockReceiver(Engine);
        Ports.MessageReceived += OnMidi;
        ApplySettings();
        // First update after 100 ms, then every 50 ms, on a pool thread.
        _surfaceTimer = new System.Threading.Timer(_ =>
        {
            UpdateSurfaces();
        }, null, 100, 50);
    }

    public AppSettings Settings { get; }
    public int SampleRate { get; }
    public MidiPortManager Ports { get; }
    public MidiOutScheduler Scheduler { get; }
    public LiveEngine Engine { get; }
    public MidiClockReceiver Clock { get; }

    /// <summary>Projet actuellement édité.</summary>
    public Project Project { get; private set; }

    /// <summary>Fichier du projet, ou <c>null</c> s'il n'a jamais été enregistré.</summary>
    public string? ProjectPath { get; private set; }

    public bool IsModified
    {
        get => _modified;
        private set => _modified = value;
    }

    public ProjectAutosave? Autosave { get; set; }
    public SoundFontBank? SoundFont { get; private set; }
    public IReadOnlyList<IControlSurface> Surfaces
    {
        // Returns a copy, so callers can iterate while surfaces are added or removed.
        get { lock (_surfaces) return [.. _surfaces]; }
    }

    /// <summary>Transposition en octaves des notes jouées en direct.</summary>
    public int Octave { get; set; }

    public int SelectedTrack
    {
        get => _selectedTrack;
        set
        {
            // The event is raised even when the value does not change.
            _selectedTrack = value;
            SelectionChanged?.Invoke();
        }
    }

    public int SelectedScene
    {
        get => _selectedScene;
        set
        {
            _selectedScene = value;
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>Port UDP, contrôleur et surface qui reçoivent les messages OSC.</summary>
    private sealed record OscRoute(int Port, CompiledController Controller, IControlSurface Surface);

    /// <summary>État réversible de la grille, sans toucher au transport ni à l'interface.</summary>
    private sealed record GridState(Track[] Tracks, Loop?[][] Slots, Scene[] Scenes, long Time);
    private readonly List<GridState> _gridUndo = [];
    private readonly List<GridState> _gridRedo = [];

    public event Action<string, MidiMessage>? MidiReceived;
    public event Action? StructureChanged;
    public event Action? SelectionChanged;
    public event Action<ControlActionKind>? ActionRequested;
    public event Action<string>? Message;

    // ----------------------------------------------------------- Branchement

    /// <summary>Applique ports écoutés, sorties d'horloge et décalage des réglages.</summary>
    public void ApplySettings()
    {
        Ports.ListenToAll(IsListened);
        Scheduler.ClockOutputs = Settings.ClockOutputs;
        Scheduler.ExtraOffsetMs = Settings.MidiOutputOffsetMs;
    }

    /// <summary>
    /// Ports whose name contains "Through", in any case, are never listened to.
    /// </summary>
    private static bool IsListened(string port)
        => !port.Contains("Through", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ports d'entrée dont les messages sont relayés dans le projet.</summary>
    public IReadOnlyList<string> PlayingInputs()
    {
        // Les ports tenus par une surface à grille, ou qui ne laisse pas passer les notes, ne jouent pas.
        var controlled = Surfaces.OfType<MappedSurface>()
            .Where(s => s.Controller.Definition is not null && (s.Controller.Definition.Grid is not null || !s.Controller.Definition.PassThrough))
            .ToList();
        var inputs = Ports.InputPorts().Select(p => p.Name)
            .Where(name => IsListened(name) &&
                           !controlled.Any(s => s.OwnsInput(name)));
        // Le clavier de l'ordinateur vient en tête.
        var result = new List<string> { KeyboardName };
        result.AddRange(inputs);
        return result;
    }

    /// <summary>Ajoute une surface de contrôle.</summary>
    public void AddSurface(IControlSurface surface)
    {
        lock (_surfaces)
            _surfaces.Add(surface);
    }

    /// <summary>Ferme les surfaces et les serveurs OSC, sans toucher à l'horloge, à l'audio ni au clavier.</summary>
    public void ClearSurfaces()
    {
        lock (_setupLock)
        {
            lock (_surfaces)
            {
                // Each dispose failure is logged, so one faulty surface does not keep the others
                // open.
                foreach (var surface in _surfaces)
                    try { surface.Dispose(); } catch (Exception e) { ErrorLog.Write("Fermeture du contrôleur « " + surface.Name + " »", e); }
                _surfaces.Clear();
            }
            foreach (var server in _oscServers.Values)
                server.Dispose();
            _oscServers.Clear();
            // Routes are emptied together with their servers, so no message is routed to a closed
            // surface.
            _oscRoutes = [];
            lock (_refusedOscSenders)
                _refusedOscSenders.Clear();
        }
    }

    private void RemoveSurface(IControlSurface surface)
    {
        lock (_surfaces)
            _surfaces.Remove(surface);
        try { surface.Dispose(); }
        catch (Exception e) { ErrorLog.Write("Fermeture du contrôleur « " + surface.Name + " »", e); }
    }

    /// <summary>
    /// Relit les fichiers contrôleurs, reprend leurs anciennes associations, puis rebranche les
    /// contrôleurs.
    /// </summary>
    public IReadOnlyList<ControllerStatus> ReloadControllers(string? builtInDirectory = null,
                                                              string? userDirectory = null,
                                                              string? defaultAssociationsFile = null)
    {
        lock (_setupLock)
        {
            // Null arguments keep the previous directories and file.
            _builtInDirectory = builtInDirectory ?? _builtInDirectory;
            _userDirectory = userDirectory ?? _userDirectory;
            _defaultAssociationsFile = defaultAssociationsFile ?? _defaultAssociationsFile;
            lock (_hardwareLock)
            {
                _controllerFiles = ControllerLibrary.LoadAll(_builtInDirectory, _userDirectory);
                // Les associations des fichiers contrôleurs migrent dans le fichier par défaut,
                // puis les fichiers sont relus.
                if (MoveFileAssociations(_controllerFiles))
                    _controllerFiles = ControllerLibrary.LoadAll(_builtInDirectory, _userDirectory);
                // Set before TakeDefaultAssociations, so later project replacements also get the
                // defaults.
                _controllersLoaded = true;
                TakeDefaultAssociations();
            }
            var statuses = SetupControllersUnlocked();
            // Bindings are moved after the surfaces are built, since that placement looks up the
            // surface owning each port.
            MoveProjectBindings();
            return statuses;
        }
    }

    /// <summary>Scrute les ports ; rebranche les contrôleurs seulement s'ils sont concernés.</summary>
    public PortChanges CheckMidiPorts()
    {
        var changes = Ports.Refresh();
        if (!changes.Any)
            return changes;
        lock (_setupLock)
        {
            // Controllers are rebuilt only when a changed port is used or matched by one of them.
            if (changes.All.Any(ConcernsControllers))
                SetupControllersUnlocked();
        }
        // Un synthétiseur externe rebranché a perdu son programme et son mixage : on les renvoie.
        foreach (var track in Project.Tracks)
        {
            if (track.Instrument == InstrumentKind.External
                && track.OutputPort is { } output
                && changes.Connected.Contains(output))
            {
                // Sent again only to ports that just connected.
                ApplyProgram(track);
                track.Runtime.ResendMixer();
            }
        }
        return changes;
    }

    private bool ConcernsControllers(string port)
        => ControllerStatuses.Any(s => s.InputPort == port || s.OutputPort == port)
           || Controllers.Any(c => (c.InputPattern?.IsMatch(port) ?? false)
                                   || (c.OutputPattern?.IsMatch(port) ?? false));

    /// <summary>Un contrôleur est-il activé ?</summary>
    public bool IsControllerEnabled(CompiledController controller)
    {
        // Un fichier d'associations seules est toujours actif ; un contrôleur MIDI choisi dans
        // les Préférences exclut les autres contrôleurs MIDI.
        if (controller.AssociationsOnly)
            return true;
        // A MIDI controller chosen in the Preferences leaves every other MIDI controller disabled.
        if (controller.UsesMidi && Settings.Controller is { } selected)
            return selected == controller.Name;
        // A user setting overrides the enabled flag of the file.
        return Settings.ControllerEnabled.TryGetValue(controller.Name, out bool enabled) ? enabled : controller.Definition.Enabled;
    }

    /// <summary>Rebranche les interfaces reconnues aux ports disponibles, sans double revendication.</summary>
    public IReadOnlyList<ControllerStatus> SetupControllers()
    {
        lock (_setupLock)
            return SetupControllersUnlocked();
    }

    private IReadOnlyList<ControllerStatus> SetupControllersUnlocked()
    {
        lock (_hardwareLock)
        {
            Controllers = WithProjectAssociations(_controllerFiles);
            ControllerStatuses = BuildSurfaces();
        }
        ApplySettings();
        return ControllerStatuses;
    }

    private List<ControllerStatus> BuildSurfaces()
    {
        // Everything is closed and rebuilt from scratch, OSC servers included.
        ClearSurfaces();
        var inputs = Ports.InputPorts().Select(p => p.Name).ToList();
        var outputs = Ports.OutputPorts().Select(p => p.Name).ToList();
        var claimedInputs = new HashSet<string>();
        var claimedOutputs = new HashSet<string>();
        var result = new List<ControllerStatus>();

        foreach (var controller in Controllers)
        {
            bool enabled = IsControllerEnabled(controller);
            if (!controller.IsValid)
            {
                result.Add(new ControllerStatus(controller, enabled, false, null, null,
                    "Fichier invalide : " + string.Join(" · ", controller.Errors)));
                continue;
            }
            if (!enabled)
            {
                result.Add(new ControllerStatus(controller, false, false, null, null, "Désactivé"));
                continue;
            }

            string? input = null, output = null;
            if (controller.UsesMidi)
            {
                // Each port goes to the first controller whose pattern matches, so the order of
                // Controllers decides which one gets it.
                input = inputs.FirstOrDefault(p => !claimedInputs.Contains(p)
                                                   && (controller.InputPattern?.IsMatch(p) ?? false));
                output = outputs.FirstOrDefault(p => !claimedOutputs.Contains(p)
                                                    && (controller.OutputPattern?.IsMatch(p) ?? false));
            }

            // A MIDI-only controller with no input is reported as unbranched; one with keys or OSC
            // still gets a surface.
            if (controller.UsesMidi && input is null && !controller.UsesKeys && !controller.UsesOsc)
            {
                result.Add(new ControllerStatus(controller, true, false, null, null,
                    "Non branché (aucun port ne correspond à « " + controller.Definition.Match?.Input + " »)"));
                continue;
            }

            if (input is not null)
                claimedInputs.Add(input);
            if (output is not null)
                claimedOutputs.Add(output);
            var surface = new MappedSurface(this, controller, input, Ports.GetOutput(output));
            AddSurface(surface);
            var details = new List<string>();
            if (input is not null) details.Add("entrée " + input);
            if (output is not null) details.Add("LEDs → " + output);
            else if (input is not null && controller.Definition.Grid?.Leds is not null) details.Add("pas de sortie pour les LEDs");
            if (controller.UsesKeys) details.Add($"{controller.Keys.Count} touche(s) du clavier");
            if (controller.UsesOsc)
                details.Add(StartOsc(controller, surface));
            result.Add(new ControllerStatus(controller, true, true, input, output,
                "Actif : " + string.Join(", ", details)));
        }
        return result;
    }

    /// <summary>Messages <c>/ping</c> et <c>/accxyz</c>, envoyés d'eux-mêmes par les télécommandes : ignorés par l'apprentissage.</summary>
    private static bool IgnoredWhileLearning(string address)
        => address is "/ping" or "/accxyz";

    // ------------------------------------------------------------------ OSC

    /// <summary>Au moins un contrôleur écoute en OSC.</summary>
    public bool ListensToOsc => _oscRoutes.Length > 0;

    /// <summary>
    /// Ouvre l'écoute UDP du contrôleur s'il déclare "osc", ou rejoint celle déjà ouverte sur
    /// son port, et décrit l'écoute.
    /// </summary>
    private string StartOsc(CompiledController controller, IControlSurface surface)
    {
        int port = controller.OscPort;
        var bind = controller.OscBind;
        // A shared port is joined only if it is bound to the same address.
        if (_oscServers.TryGetValue(port, out var server))
        {
            if (!server.Endpoint.Address.Equals(bind))
                return $"OSC : port UDP {port} déjà ouvert sur {server.Endpoint.Address} par un autre contrôleur";
        }
        else
        {
            // A bind failure is reported in the status, and the controller still gets its surface.
            try { _oscServers[port] = new OscServer(new System.Net.IPEndPoint(bind, port),
                    (sender, address, value) => HandleOsc(port, sender, address, value)); }
            catch (Exception e) { return $"OSC : port {port} indisponible sur {bind} ({e.Message})"; }
        }
        // A new array is published, keeping reads lock-free.
        _oscRoutes = [.. _oscRoutes, new OscRoute(port, controller, surface)];
        string source = System.Net.IPAddress.IsLoopback(bind) ? "cet ordinateur seulement"
                        : controller.OscAllow.Length > 0 ? "depuis " + string.Join(", ", controller.Definition.Osc!.Allow!)
                        : controller.OscAllowsOnlyItsList ? "aucun appareil autorisé pour l'instant"
                        : "ouvert à tout le réseau, ajoutez « allow » au fichier";
        return $"OSC sur {bind}:{port} ({source})";
    }

    /// <summary>Distribue un message entrant aux contrôleurs OSC à l'écoute du port et de l'émetteur.</summary>
    public void HandleOsc(int port, System.Net.IPAddress sender, string address, double value)
    {
        // Pendant l'apprentissage, un message d'un émetteur accepté devient l'association.
        if (LearnMode && LearnTarget is not null && !IgnoredWhileLearning(address)
            && _oscRoutes.FirstOrDefault(r => r.Port == port && r.Controller.AcceptsOscFrom(sender)) is { } learning)
        {
            // The surface's current controller is preferred over the one recorded in the route.
            LearnOsc((learning.Surface as MappedSurface)?.Controller ?? learning.Controller, address, LearnTarget);
            return;
        }

        bool accepted = false;
        foreach (var route in _oscRoutes)
        {
            if (route.Port != port || !route.Controller.AcceptsOscFrom(sender))
                continue;
            // An accepted sender is never reported as refused, even if no surface handles the
            // address.
            accepted = true;
            if (route.Surface.HandleOsc(address, value))
                return;
        }

        if (accepted)
            return;

        bool announce;
        // Each sender is announced once until ClearSurfaces empties the list.
        lock (_refusedOscSenders)
            announce = _refusedOscSenders.TryAdd(sender, port);
        if (!announce)
            return;
        if (IsOscOfPreferences(port))
        {
            Message?.Invoke($"OSC : messages de {sender} refusés. Pour autoriser cet appareil : Affichage › Préférences, section OSC.");
            OscSenderRefused?.Invoke();
        }
        else
        {
            Message?.Invoke($"OSC : messages de {sender} refusés sur le port {port} (adresse absente de « allow » dans le fichier contrôleur)");
        }
    }

    /// <summary>Le port appartient-il à un contrôleur qui n'accepte que sa liste d'appareils, celui des Préférences ?</summary>
    private bool IsOscOfPreferences(int port)
        => _oscRoutes.Any(r => r.Port == port && r.Controller.OscAllowsOnlyItsList);

    /// <summary>Arrête le rafraîchissement des surfaces, les ferme, puis ferme les ports.</summary>
    public void Dispose()
    {
        // The timer is disposed first, so no new update is started on closing surfaces.
        _surfaceTimer.Dispose();
        ClearSurfaces();
        Scheduler.Dispose();
        Ports.Dispose();
    }
}
